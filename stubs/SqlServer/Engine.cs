// Stand-in for SQL Server: databases, logins, jobs and plain tables in memory, and the few statements the
// callers send (parsed simply, case-insensitive), answered with real SQL Server error numbers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	class SqlError : Exception
	{
		public readonly int Number;

		public SqlError(int number, string message) : base(message)
		{
			Number = number;
		}
	}

	[Serializable]
	class Table
	{
		public List<string> Columns = new List<string>();
		public List<bool> IsInt = new List<bool>();
		public List<object[]> Rows = new List<object[]>();
	}

	[Serializable]
	class Database
	{
		public string Name, File;
		public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);	// user -> "", "GRANT ALL" or "DENY ALL"
	}

	class Result
	{
		public List<string> Columns;
		public List<bool> IsInt;
		public List<object[]> Rows;
		public long Count = -1;
		public string Effect, OldDb;
	}

	class Job
	{
		public string Command;
		public int DeleteLevel;
	}

	struct Token
	{
		public char Kind;	// w word, i [identifier], s string, n number, p punctuation
		public string Text;
	}

	class Engine
	{
		Dictionary<string, Database> m_databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> m_logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);	// SQL logins -> password
		Dictionary<string, bool> m_windowsLogins = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);	// -> granted (false: denied)
		Dictionary<string, Job> m_jobs = new Dictionary<string, Job>(StringComparer.OrdinalIgnoreCase);
		List<Session> m_sessions = new List<Session>();
		int m_nextSpid = 51;
		Session m_session;
		Dictionary<string, object> m_params;
		List<Token> m_tokens;
		int m_pos;

		public Engine()
		{
			m_databases["master"] = new Database { Name = "master" };
			m_databases["msdb"] = new Database { Name = "msdb" };
		}

		public int Connect(Session s)
		{
			lock (this)
			{
				m_sessions.Add(s);
				return m_nextSpid++;
			}
		}

		public void Disconnect(Session s)
		{
			lock (this)
				m_sessions.Remove(s);
		}

		public bool HasDatabase(string name)
		{
			lock (this)
				return m_databases.ContainsKey(name);
		}

		public static string Short(string s, int max)
		{
			s = Regex.Replace(s, @"\s+", " ").Trim();
			return s.Length <= max ? s : s.Substring(0, max) + "...(" + s.Length + " chars)";
		}

		public Result Execute(Session s, string sql, Dictionary<string, object> prms)
		{
			lock (this)
			{
				var saved = (m_session, m_params, m_tokens, m_pos);
				try
				{
					m_session = s;
					m_params = prms;
					m_tokens = Tokenize(sql);
					m_pos = 0;
					return Statement(sql);
				}
				catch (Exception e) when (!(e is SqlError))
				{
					throw new SqlError(102, "Incorrect syntax near '" + (m_pos < m_tokens.Count ? m_tokens[m_pos].Text : "end of statement") + "' (" + e.Message + ").");
				}
				finally
				{
					(m_session, m_params, m_tokens, m_pos) = saved;
				}
			}
		}

		Result Statement(string sql)
		{
			string w = Word(), name;
			if (w == "EXEC" || w == "EXECUTE" || w.StartsWith("SP_"))
				return Procedure();
			m_pos++;
			switch (w)
			{
				case "CREATE":
					if (Accept("DATABASE"))
						return CreateDatabase(Name());
					if (Accept("TABLE"))
						return CreateTable(Name());
					break;
				case "DROP":
					if (Accept("DATABASE"))
						return DropDatabase(Name());
					break;
				case "USE":
					return Use(Name());
				case "GRANT":
				case "DENY":
					Expect("ALL", "TO");
					name = Name();
					if (!CurrentDb.Users.ContainsKey(name))
						throw new SqlError(15151, "Cannot find the user '" + name + "', because it does not exist or you do not have permission.");
					CurrentDb.Users[name] = w + " ALL";
					return Done(w + " ALL to user " + name + " in " + CurrentDb.Name);
				case "KILL":
					return Kill(System.Convert.ToInt32(Value()));
				case "BACKUP":
				case "RESTORE":
					Expect("DATABASE");
					name = Name();
					Expect(w == "BACKUP" ? "TO" : "FROM", "DISK", "=");
					string path = FilePath((string)Value());
					Database db = w == "BACKUP" ? Image(Db(name), path) : Restore(name, path);
					return Done(w.ToLowerInvariant() + " " + path + ": " + db.Name + ", tables " + string.Join(" ", db.Tables.Keys) + ", users " + string.Join(" ", db.Users.Keys));
				case "SELECT":
					// Any SELECT that contains the word sysprocesses, anywhere in it, is answered
					// with the spids of the sessions whose database equals the statement's last
					// string literal. Real SQL Server evaluates the query itself against
					// sysprocesses.
					return Find("sysprocesses") >= 0 ? Processes() : Select();
				case "INSERT":
					Accept("INTO");
					return Insert(Table(Name()));
				case "UPDATE":
					return Update(Table(Name()));
			}
			throw new SqlError(156, "Incorrect syntax near the keyword '" + (w.Length > 0 ? w : m_tokens.Count > 0 ? m_tokens[0].Text : "") + "': the SQL Server stand-in does not know the statement \"" + Short(sql, 80) + "\".");
		}

		// ---- databases

		Database CurrentDb
		{
			get
			{
				return Db(m_session.Db);
			}
		}

		Database Db(string name)
		{
			if (!m_databases.ContainsKey(name))
				throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
			return m_databases[name];
		}

		void NotInUse(string name, int error)
		{
			if (Spids(name).Count > 0)
				throw new SqlError(error, error == 3101 ? "Exclusive access could not be obtained because the database is in use."
					: "Cannot drop database \"" + name + "\" because it is currently in use.");
		}

		static string FilePath(string path)
		{
			return path.Replace('\\', '/');
		}

		Result CreateDatabase(string name)
		{
			if (m_databases.ContainsKey(name))
				throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
			int f = Find("FILENAME");
			// Only the value two tokens after the first FILENAME is taken, as the one data file,
			// and all other CREATE DATABASE options are ignored; real SQL Server creates and sizes
			// real data and log files.
			Database db = new Database { Name = name, File = f > 0 && f + 2 < m_tokens.Count ? FilePath(m_tokens[f + 2].Text) : null };
			WriteFile(db);
			m_databases[name] = db;
			return Done("database " + name + " created" + (db.File != null ? ", file " + db.File : ""));
		}

		static void WriteFile(Database db)
		{
			if (db.File == null)
				return;
			if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(db.File))))
				throw new SqlError(5133, "Directory lookup for the file \"" + db.File + "\" failed with the operating system error 3(The system cannot find the path specified.).");
			// The data file gets one line of text, not a SQL Server data file; it only marks that
			// the database exists on disk.
			File.WriteAllText(db.File, "stand-in data file of database " + db.Name + "\n");
		}

		Result DropDatabase(string name, int error = 3701)
		{
			if (name == null || !m_databases.ContainsKey(name))
				throw new SqlError(error, error == 15010 ? "The database '" + name + "' does not exist. Supply a valid database name."
					: "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
			NotInUse(name, 3702);
			Database db = m_databases[name];
			m_databases.Remove(name);
			if (db.File != null && File.Exists(db.File))
				File.Delete(db.File);
			return Done("database " + name + " dropped" + (db.File != null ? ", file " + db.File + " removed" : ""));
		}

		Result Use(string name)
		{
			Result r = new Result { Effect = "current database " + Db(name).Name, OldDb = m_session.Db };
			m_session.Db = Db(name).Name;
			return r;
		}

		// BACKUP: the database's state (tables, rows, users) to the file; RESTORE (db null): from it
		static Database Image(Database db, string path)
		{
			try
			{
				// BACKUP writes the in-memory database with .NET BinaryFormatter and RESTORE reads
				// only such files, so these files are not in SQL Server's backup format and cannot
				// be used with a real server.
				using (FileStream f = db != null ? File.Create(path) : File.OpenRead(path))
				{
					if (db == null)
						return (Database)new BinaryFormatter().Deserialize(f);
					new BinaryFormatter().Serialize(f, db);
					return db;
				}
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Runtime.Serialization.SerializationException)
			{
				// Every I/O, access or deserialization failure becomes error 3201 with operating
				// system error 2, whatever the actual cause.
				throw new SqlError(3201, "Cannot open backup device '" + path + "'. Operating system error 2(" + e.Message + ").");
			}
		}

		Database Restore(string name, string path)
		{
			Database db = Image(null, path);
			// A restore is refused only while a session uses the target name; otherwise any
			// existing database of that name is replaced without a WITH REPLACE check.
			NotInUse(name, 3101);
			db.Name = name;
			WriteFile(db);
			return m_databases[name] = db;
		}

		List<object[]> Spids(string db)
		{
			return m_sessions.Where(s => s.Db.Equals(db, StringComparison.OrdinalIgnoreCase)).Select(s => new object[] { s.Spid }).ToList();
		}

		Result Processes()
		{
			List<object[]> rows = Spids(m_tokens.Last(t => t.Kind == 's').Text);
			return new Result { Columns = new List<string> { "spid" }, IsInt = new List<bool> { true }, Rows = rows, Count = rows.Count, Effect = "spids " + string.Join(", ", rows.Select(r => r[0])) };
		}

		Result Kill(int spid)
		{
			if (spid == m_session.Spid)
				throw new SqlError(6104, "Cannot use KILL to kill your own process.");
			Session s = m_sessions.FirstOrDefault(x => x.Spid == spid);
			if (s == null)
				throw new SqlError(6106, "Process ID " + spid + " is not an active process ID.");
			m_sessions.Remove(s);
			s.Kill();
			return Done("connection " + spid + " (in " + s.Db + ") closed");
		}

		// ---- stored procedures: EXEC name args, each a value or @name = value

		Result Procedure()
		{
			if (Word() == "EXEC" || Word() == "EXECUTE")
				m_pos++;
			string proc = Name().ToLowerInvariant();
			List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
			while (m_pos < m_tokens.Count)
			{
				string key = m_tokens[m_pos].Kind == 'w' && m_tokens[m_pos].Text.StartsWith("@") && m_pos + 1 < m_tokens.Count && m_tokens[m_pos + 1].Text == "=" ? m_tokens[m_pos].Text : null;
				m_pos += key != null ? 2 : 0;
				args.Add(new KeyValuePair<string, object>(key, Value()));
				Accept(",");
			}
			Func<int, string, string> arg = (index, key) => (string)(args.Any(a => a.Key != null)
				? args.FirstOrDefault(a => key.Equals(a.Key, StringComparison.OrdinalIgnoreCase)).Value
				: index < args.Count ? args[index].Value : null)?.ToString();
			string name = arg(0, "@loginame"), job = arg(0, "@job_name");
			switch (proc)
			{
				case "sp_addlogin":
					if (m_logins.ContainsKey(name) || m_windowsLogins.ContainsKey(name))
						throw new SqlError(15025, "The server principal '" + name + "' already exists.");
					m_logins[name] = arg(1, "@passwd");
					return Done("SQL login " + name + " added");
				case "sp_droplogin":
					Login(name, true);
					m_logins.Remove(name);
					return Done("SQL login " + name + " dropped");
				case "sp_password":
					name = arg(2, "@loginame");
					Login(name, true);
					m_logins[name] = arg(1, "@new");
					return Done("password of " + name + " changed");
				case "sp_grantlogin":
				case "sp_denylogin":
					if (name == null || !name.Contains("\\"))
						throw new SqlError(15407, "'" + name + "' is not a valid Windows NT name. Give the complete name: <domain\\username>.");
					m_windowsLogins[name] = proc == "sp_grantlogin";
					return Done("Windows login " + name + (proc == "sp_grantlogin" ? " granted" : " denied"));
				case "sp_revokelogin":
					return Done("Windows login " + name + (name != null && m_windowsLogins.Remove(name) ? " revoked" : " was not a login: nothing to revoke"));
				case "sp_grantdbaccess":
					Login(name, false);
					string user = arg(1, "@name_in_db") ?? name;
					if (CurrentDb.Users.ContainsKey(user))
						throw new SqlError(15023, "User, group, or role '" + user + "' already exists in the current database.");
					CurrentDb.Users[user] = "";
					return Done("user " + user + " added to " + CurrentDb.Name);
				case "sp_revokedbaccess":
					name = arg(0, "@name_in_db");
					if (!CurrentDb.Users.Remove(name))
						throw new SqlError(15008, "User '" + name + "' does not exist in the current database.");
					return Done("user " + name + " removed from " + CurrentDb.Name);
				case "sp_dbremove":
					return DropDatabase(arg(0, "@dbname"), 15010);
				case "sp_add_job":
					if (m_jobs.ContainsKey(job))
						throw new SqlError(14261, "The specified @job_name ('" + job + "') already exists.");
					m_jobs[job] = new Job { DeleteLevel = System.Convert.ToInt32(arg(9, "@delete_level") ?? "0") };
					return Done("job " + job + " added");
				case "sp_add_jobstep":
					Job(job).Command = arg(5, "@command");
					return Done("job " + job + " step: " + Job(job).Command);
				case "sp_add_jobschedule":
				case "sp_add_jobserver":
					Job(job);
					return Done("job " + job + ": " + proc.Substring(3));
				case "sp_start_job":
					return StartJob(job, Job(job));
			}
			throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
		}

		void Login(string name, bool sqlLogin)
		{
			if (name == null || !m_logins.ContainsKey(name) && (sqlLogin || !m_windowsLogins.ContainsKey(name)))
				throw new SqlError(15007, "'" + name + "' is not a valid login or you do not have permission.");
		}

		Job Job(string name)
		{
			if (name == null || !m_jobs.ContainsKey(name))
				throw new SqlError(14262, "The specified @job_name ('" + name + "') does not exist.");
			return m_jobs[name];
		}

		Result StartJob(string name, Job job)
		{
			// Unlike SQL Server Agent, which starts the job and returns at once, the job step runs
			// here synchronously, in a session with no socket that takes the caller's spid and
			// starts in master. A DeleteLevel of 1 removes the job after success, 2 after failure
			// and 3 always; for example, with level 2 and a Result from Run, the job is kept.
			object r = new Session(this, null) { Spid = m_session.Spid }.Run(job.Command ?? "", null);
			if (job.DeleteLevel == 3 || job.DeleteLevel == (r is Result ? 1 : 2))
				m_jobs.Remove(name);
			return Done("job " + name + " ran: " + (r is Result ? "succeeded" : "failed") + (m_jobs.ContainsKey(name) ? "" : ", job deleted"));
		}

		// ---- plain tables

		Table Table(string name)
		{
			if (!CurrentDb.Tables.ContainsKey(name))
				throw new SqlError(208, "Invalid object name '" + name + "'.");
			return CurrentDb.Tables[name];
		}

		static int Column(Table t, string name)
		{
			int i = t.Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
				throw new SqlError(207, "Invalid column name '" + name + "'.");
			return i;
		}

		static object Cast(Table t, int column, object value)
		{
			int n;
			if (value == null || !t.IsInt[column])
				return value?.ToString();
			if (value is string && !int.TryParse(((string)value).Trim(), out n))
				throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + value + "' to data type int.");
			return System.Convert.ToInt32(value);
		}

		Result CreateTable(string name)
		{
			if (CurrentDb.Tables.ContainsKey(name))
				throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
			Table t = new Table();
			Expect("(");
			for (int depth = 1; depth > 0 && m_pos < m_tokens.Count; )
			{
				t.Columns.Add(Name());
				// Only these type names make an integer column; every other type, including
				// decimal, date or binary types, is stored and returned as text.
				t.IsInt.Add(new[] { "INT", "BIGINT", "SMALLINT", "TINYINT", "BIT" }.Contains(Word()));
				for (; m_pos < m_tokens.Count && !(depth == 1 && m_tokens[m_pos].Text == ","); m_pos++)
				{
					depth += m_tokens[m_pos].Text == "(" ? 1 : m_tokens[m_pos].Text == ")" ? -1 : 0;
					if (depth == 0)
						break;
				}
				m_pos++;
			}
			CurrentDb.Tables[name] = t;
			return Done("table " + name + " (" + string.Join(", ", t.Columns) + ") created in " + CurrentDb.Name);
		}

		Result Insert(Table t)
		{
			List<string> names = new List<string>(t.Columns);
			if (Accept("("))
				names = List();
			Expect("VALUES");
			Expect("(");
			object[] row = new object[t.Columns.Count];
			for (int i = 0; !Accept(")"); i++)
			{
				if (i >= names.Count)
					throw new SqlError(213, "Column name or number of supplied values does not match table definition.");
				int c = Column(t, names[i]);
				row[c] = Cast(t, c, Value());
				Accept(",");
			}
			t.Rows.Add(row);
			return Done("row inserted", 1);
		}

		Result Select()
		{
			List<string> names = Accept("*") ? null : List();
			Expect("FROM");
			Table t = Table(Name());
			names = names ?? t.Columns;
			int[] columns = names.Select(n => Column(t, n)).ToArray();
			List<object[]> rows = Where(t).Select(r => columns.Select(c => r[c]).ToArray()).ToList();
			return new Result { Columns = columns.Select(c => t.Columns[c]).ToList(), IsInt = columns.Select(c => t.IsInt[c]).ToList(), Rows = rows, Count = rows.Count, Effect = "rows selected" };
		}

		Result Update(Table t)
		{
			Expect("SET");
			List<KeyValuePair<int, object>> sets = new List<KeyValuePair<int, object>>();
			do
			{
				int c = Column(t, Name());
				Expect("=");
				sets.Add(new KeyValuePair<int, object>(c, Cast(t, c, Value())));
			}
			while (Accept(","));
			List<object[]> rows = Where(t);
			foreach (object[] row in rows)
			{
				foreach (KeyValuePair<int, object> set in sets)
					row[set.Key] = set.Value;
			}
			return Done("rows updated" + (t.IsInt[0] ? " (" + t.Columns[0] + " " + string.Join(", ", rows.Select(r => r[0])) + ")" : ""), rows.Count);
		}

		// WHERE column = value, or all rows
		List<object[]> Where(Table t)
		{
			if (!Accept("WHERE"))
				return t.Rows;
			int c = Column(t, Name());
			Expect("=");
			object v = Cast(t, c, Value());
			// Only a single column = value test is supported, without AND, OR or other operators;
			// rows or values that are NULL never match, and text compares case-insensitively.
			return t.Rows.Where(r => r[c] != null && v != null && (t.IsInt[c] ? r[c].Equals(v) : string.Equals((string)r[c], (string)v, StringComparison.OrdinalIgnoreCase))).ToList();
		}

		// ---- tokens

		static List<Token> Tokenize(string sql)
		{
			List<Token> tokens = new List<Token>();
			for (int i = 0; i < sql.Length; )
			{
				char c = sql[i];
				int start = i;
				if (char.IsWhiteSpace(c) || c == ';')
					i++;
				else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
					i = sql.IndexOf('\n', i) < 0 ? sql.Length : sql.IndexOf('\n', i);
				else if (c == '[' || c == '\'' || (c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'')
				{
					char close = c == '[' ? ']' : '\'';
					StringBuilder text = new StringBuilder();
					for (i = sql.IndexOf(c == '[' ? '[' : '\'', i) + 1; i < sql.Length; i++)
					{
						if (sql[i] == close && (i + 1 >= sql.Length || sql[++i] != close))
							break;
						text.Append(sql[i]);
					}
					i += i < sql.Length && sql[i] == close ? 1 : 0;
					tokens.Add(new Token { Kind = c == '[' ? 'i' : 's', Text = text.ToString() });
				}
				else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '-' && i + 1 < sql.Length && char.IsDigit(sql[i + 1]))
				{
					for (i++; i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0); i++)
						;
					tokens.Add(new Token { Kind = char.IsDigit(c) || c == '-' ? 'n' : 'w', Text = sql.Substring(start, i - start) });
				}
				else
					tokens.Add(new Token { Kind = 'p', Text = sql[i++].ToString() });
			}
			return tokens;
		}

		string Word()
		{
			return m_pos < m_tokens.Count && m_tokens[m_pos].Kind == 'w' ? m_tokens[m_pos].Text.ToUpperInvariant() : "";
		}

		bool Accept(string text)
		{
			if (m_pos >= m_tokens.Count || m_tokens[m_pos].Kind == 's' || m_tokens[m_pos].Kind == 'i' || !m_tokens[m_pos].Text.Equals(text, StringComparison.OrdinalIgnoreCase))
				return false;
			m_pos++;
			return true;
		}

		void Expect(params string[] words)
		{
			foreach (string word in words)
			{
				if (!Accept(word))
					throw SyntaxError();
			}
		}

		int Find(string word)
		{
			return m_tokens.FindIndex(t => t.Kind == 'w' && t.Text.Equals(word, StringComparison.OrdinalIgnoreCase));
		}

		SqlError SyntaxError()
		{
			return new SqlError(102, "Incorrect syntax near '" + (m_pos < m_tokens.Count ? m_tokens[m_pos].Text : "end of statement") + "'.");
		}

		// identifier, [identifier] or 'name'; of a.b.c the last part
		string Name()
		{
			do
			{
				if (m_pos >= m_tokens.Count || m_tokens[m_pos].Kind == 'p' || m_tokens[m_pos].Kind == 'n')
					throw SyntaxError();
				m_pos++;
			}
			while (Accept("."));
			return m_tokens[m_pos - 1].Text;
		}

		List<string> List()
		{
			List<string> names = new List<string>();
			do
				names.Add(Name());
			while (Accept(","));
			Accept(")");
			return names;
		}

		// literal, NULL, @parameter, [identifier] or word
		object Value()
		{
			if (m_pos >= m_tokens.Count || m_tokens[m_pos].Kind == 'p')
				throw SyntaxError();
			Token t = m_tokens[m_pos++];
			if (t.Kind == 'n')
				return long.Parse(t.Text);
			if (t.Kind != 'w')
				return t.Text;
			if (t.Text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
				return null;
			if (!t.Text.StartsWith("@"))
				return t.Text;
			if (m_params == null || !m_params.ContainsKey(t.Text))
				throw new SqlError(137, "Must declare the scalar variable \"" + t.Text + "\".");
			return m_params[t.Text];
		}

		static Result Done(string effect, long count = -1)
		{
			return new Result { Effect = effect, Count = count };
		}
	}
}
