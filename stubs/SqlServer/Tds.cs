// Stand-in for SQL Server: the TDS side, one thread per connection on 127.0.0.1:1433 (PRELOGIN without
// encryption, LOGIN7 with its SSPI token taken unchecked, SQL batches, RPC sp_executesql, ATTENTION).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static void Main(string[] args)
		{
			Engine engine = new Engine();
			if (args.Length == 2 && args[0] == "--seed")
			{
				Session seed = new Session(engine, null);
				string text = Regex.Replace(File.ReadAllText(args[1]), @"^\s*--.*$", "", RegexOptions.Multiline);
				foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
				{
					if (batch.Trim().Length > 0)
						seed.Run(batch, null);
				}
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
			listener.Start();
			Log("listening on 127.0.0.1:1433");
			while (true)
			{
				Session session = new Session(engine, listener.AcceptSocket());
				new Thread(session.Serve) { IsBackground = true }.Start();
			}
		}

		public static void Log(string line)
		{
			lock (Console.Out)
			{
				Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + line);
				Console.Out.Flush();
			}
		}
	}

	class Session
	{
		static readonly byte[] m_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// SQL_Latin1_General_CP1_CI_AS
		public int Spid;
		public string Db = "master", LoginDb = "master";
		Engine m_engine;
		Socket m_socket;
		Stream m_stream;
		int m_packetSize = 4096;
		volatile bool m_killed;

		public Session(Engine engine, Socket socket)
		{
			m_engine = engine;
			m_socket = socket;
		}

		public void Kill()
		{
			m_killed = true;
			m_socket.Close();
		}

		public void Serve()
		{
			Spid = m_engine.Connect(this);
			bool seen = false;
			try
			{
				m_stream = new NetworkStream(m_socket);
				byte type, status;
				byte[] msg;
				while ((msg = Read(out type, out status)) != null)
				{
					seen = true;
					// On a reset-connection flag only the current database goes back to the login
					// database; a real server also clears temporary objects, SET options and open
					// transactions.
					if ((status & 0x08) != 0 && Db != LoginDb)
					{
						Program.Log("spid " + Spid + ": connection reset, database " + Db + " -> " + LoginDb);
						Db = LoginDb;
					}
					if (type == 18)
						Send(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 14, 0, 0x0C, 0xA6, 0, 0, 2, 0, 0 });
					else if (type == 16)
					{
						if (!Login(msg))
							break;
					}
					else if (type == 1)
						Respond(Run(Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), null), 0xFD);
					else if (type == 3)
						Rpc(msg);
					else if (type == 6)
					{
						Program.Log("spid " + Spid + ": attention");
						// The attention is acknowledged, but nothing is cancelled: batches run to
						// completion before the next message is read.
						Send(Done(new MemoryStream(), 0xFD, 0x20, 0, 0));
					}
					else
						Respond(new SqlError(156, "The SQL Server stand-in does not take TDS messages of type " + type + "."), 0xFD);
				}
			}
			catch (Exception e)
			{
				if (!m_killed)
					Program.Log("spid " + Spid + ": " + e.GetType().Name + ": " + e.Message);
			}
			m_socket.Close();
			m_engine.Disconnect(this);
			if (seen)
				Program.Log("spid " + Spid + ": disconnected" + (m_killed ? " (killed)" : ""));
		}

		// Runs one statement and logs it with its effect; returns its result or its error.
		public object Run(string sql, Dictionary<string, object> prms)
		{
			string line = "spid " + Spid + " [" + Db + "] " + Engine.Short(sql, 200);
			if (prms != null)
			{
				foreach (KeyValuePair<string, object> p in prms)
					line += " " + p.Key + "=" + (p.Value is string ? "N'" + Engine.Short((string)p.Value, 40) + "'" : p.Value ?? "NULL");
			}
			try
			{
				Result r = m_engine.Execute(this, sql, prms);
				Program.Log(line + " => " + r.Effect + (r.Count >= 0 ? ", " + r.Count + " row(s)" : ""));
				return r;
			}
			catch (SqlError e)
			{
				Program.Log(line + " => error " + e.Number + ": " + e.Message);
				return e;
			}
		}

		bool Login(byte[] m)
		{
			Func<int, string> text = pos => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, pos), BitConverter.ToUInt16(m, pos + 2) * 2);
			int sspi = BitConverter.ToUInt16(m, 80) == 0xFFFF ? BitConverter.ToInt32(m, 90) : BitConverter.ToUInt16(m, 80);
			string db = text(68).Length > 0 ? text(68) : "master";
			// The login's password field is never read and no credentials are checked; any client
			// gets in when the requested database exists.
			string line = "spid " + Spid + ": login from " + text(36) + " (" + text(48) + "), user '" + text(40) + "', SSPI token " + sspi + " bytes, database " + db;
			MemoryStream w = new MemoryStream();
			if (!m_engine.HasDatabase(db))
			{
				Program.Log(line + " => error 4060");
				Error(w, new SqlError(4060, "Cannot open database \"" + db + "\" requested by the login. The login failed."), 11);
				Send(Done(w, 0xFD, 2, 0, 0));
				return false;
			}
			Program.Log(line);
			Db = LoginDb = db;
			EnvChange(w, 1, db, "master");
			w.WriteByte(0xE3);
			Write(w, (ushort)8, (byte)7, (byte)5, m_collation, (byte)0);
			EnvChange(w, 2, "us_english", "");
			byte[] prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
			w.WriteByte(0xAD);
			Write(w, (ushort)(10 + prog.Length), (byte)1, new byte[] { 0x74, 0, 0, 4 }, (byte)20, prog, new byte[] { 14, 0, 0x0C, 0xA6 });
			int size = BitConverter.ToInt32(m, 8);
			EnvChange(w, 4, size.ToString(), m_packetSize.ToString());
			Send(Done(w, 0xFD, 0, 0, 0));
			m_packetSize = size;
			return true;
		}

		void Rpc(byte[] m)
		{
			int p = BitConverter.ToInt32(m, 0), n = BitConverter.ToUInt16(m, p);
			string proc = n == 0xFFFF ? "procid " + BitConverter.ToUInt16(m, p + 2) : Encoding.Unicode.GetString(m, p + 2, n * 2);
			p += (n == 0xFFFF ? 4 : 2 + n * 2) + 2;
			List<object> values = new List<object>();
			Dictionary<string, object> prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			while (p < m.Length && m[p] < 0x80)
			{
				string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
				p += 1 + m[p] * 2 + 1;
				byte type = m[p++];
				object value = null;
				if (type == 0x26 || type == 0x68)	// INTN, BITN
				{
					n = m[p + 1];
					value = n == 0 ? null : n == 8 ? BitConverter.ToInt64(m, p + 2) : (object)(n == 4 ? BitConverter.ToInt32(m, p + 2) : n == 2 ? BitConverter.ToInt16(m, p + 2) : m[p + 2]);
					p += 2 + n;
				}
				else if (type == 0xE7 && BitConverter.ToUInt16(m, p) == 0xFFFF)	// NVARCHAR(MAX): PLP chunks
				{
					p += 7;
					bool isNull = BitConverter.ToInt64(m, p) == -1;
					MemoryStream chunks = new MemoryStream();
					for (p += 8; !isNull && (n = BitConverter.ToInt32(m, p)) > 0; p += n)
						chunks.Write(m, p += 4, n);
					p += isNull ? 0 : 4;
					value = isNull ? null : Encoding.Unicode.GetString(chunks.ToArray());
				}
				else if (type == 0xE7 || type == 0xEF)	// NVARCHAR, NCHAR
				{
					n = BitConverter.ToUInt16(m, p + 7);
					value = n == 0xFFFF ? null : Encoding.Unicode.GetString(m, p + 9, n);
					p += 9 + (n == 0xFFFF ? 0 : n);
				}
				else if (type == 0x63)	// NTEXT
				{
					n = BitConverter.ToInt32(m, p + 9);
					value = n == -1 ? null : Encoding.Unicode.GetString(m, p + 13, n);
					p += 13 + Math.Max(n, 0);
				}
				else
					throw new NotSupportedException("RPC parameter type 0x" + type.ToString("X2"));
				values.Add(value);
				// The statement text and the parameter declaration string are the first two values
				// and are not treated as parameters; the declared types are ignored, and values
				// keep the type they were sent with.
				if (name.Length > 0 && values.Count > 2)
					prms[name] = value;
			}
			// Only sp_executesql, whether called by name or as procedure id 10, is executed; an
			// RPC to any other procedure gets error 2812, even one that would run as a batch.
			object r = proc == "procid 10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) ? Run((string)values[0], prms)
				: new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
			MemoryStream w = Respond(r, 0xFF);
			w.WriteByte(0x79);
			Write(w, 0);
			Send(Done(w, 0xFE, r is SqlError ? 2 : 0, 0, 0));
		}

		// Result or error as tokens; a batch ends with DONE, a statement in a procedure with DONEINPROC.
		MemoryStream Respond(object r, byte done)
		{
			MemoryStream w = new MemoryStream();
			Result result = r as Result;
			if (result == null)
				Error(w, (SqlError)r, 16);
			else if (result.Columns != null)
			{
				w.WriteByte(0x81);
				Write(w, (ushort)result.Columns.Count);
				for (int i = 0; i < result.Columns.Count; i++)
				{
					Write(w, 0, (ushort)1);
					if (result.IsInt[i])
						Write(w, (byte)0x26, (byte)4);
					else
						Write(w, (byte)0xE7, (ushort)0xFFFF, m_collation);
					Write(w, (byte)result.Columns[i].Length, Encoding.Unicode.GetBytes(result.Columns[i]));
				}
				foreach (object[] row in result.Rows)
				{
					w.WriteByte(0xD1);
					for (int i = 0; i < row.Length; i++)
					{
						if (result.IsInt[i])
							Write(w, row[i] == null ? (object)(byte)0 : new byte[] { 4 }, row[i] ?? new byte[0]);
						else if (row[i] == null)
							Write(w, -1L);
						else
						{
							byte[] b = Encoding.Unicode.GetBytes((string)row[i]);
							Write(w, (long)b.Length);
							if (b.Length > 0)
								Write(w, b.Length, b);
							Write(w, 0);
						}
					}
				}
			}
			if (result != null && result.OldDb != null)
				EnvChange(w, 1, Db, result.OldDb);
			if (done == 0xFF && result == null)
				return w;
			Done(w, done, (result == null ? 2 : result.Count >= 0 ? 0x10 : 0) | (done == 0xFF ? 1 : 0), result != null && result.Columns != null ? 0xC1 : 0, Math.Max(result == null ? 0 : result.Count, 0));
			if (done == 0xFD)
				Send(w.ToArray());
			return w;
		}

		static byte[] Done(MemoryStream w, byte token, int status, int command, long count)
		{
			w.WriteByte(token);
			Write(w, (ushort)status, (ushort)command, count);
			return w.ToArray();
		}

		static void Error(MemoryStream w, SqlError e, byte severity)
		{
			byte[] text = Encoding.Unicode.GetBytes(e.Message), server = Encoding.Unicode.GetBytes("STANDIN");
			w.WriteByte(0xAA);
			// The server name in every error is fixed and the line number is always 1.
			Write(w, (ushort)(14 + text.Length + server.Length), e.Number, (byte)1, severity, (ushort)e.Message.Length, text, (byte)7, server, (byte)0, 1);
		}

		static void EnvChange(MemoryStream w, byte type, string value, string old)
		{
			w.WriteByte(0xE3);
			Write(w, (ushort)(3 + 2 * (value.Length + old.Length)), type, (byte)value.Length, Encoding.Unicode.GetBytes(value), (byte)old.Length, Encoding.Unicode.GetBytes(old));
		}

		static void Write(MemoryStream w, params object[] values)
		{
			foreach (object v in values)
			{
				byte[] b = v is byte[] ? (byte[])v : v is byte ? new[] { (byte)v } : v is ushort ? BitConverter.GetBytes((ushort)v)
					: v is int ? BitConverter.GetBytes((int)v) : BitConverter.GetBytes((long)v);
				w.Write(b, 0, b.Length);
			}
		}

		byte[] Read(out byte type, out byte status)
		{
			MemoryStream msg = new MemoryStream();
			byte[] header = new byte[8];
			type = status = 0;
			for (bool first = true; ; first = false)
			{
				if (!ReadFully(header))
					return null;
				if (first)
				{
					type = header[0];
					status = header[1];
				}
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFully(body))
					return null;
				msg.Write(body, 0, body.Length);
				if ((header[1] & 1) != 0)
					return msg.ToArray();
			}
		}

		bool ReadFully(byte[] buffer)
		{
			for (int n, done = 0; done < buffer.Length; done += n)
			{
				if ((n = m_stream.Read(buffer, done, buffer.Length - done)) <= 0)
					return false;
			}
			return true;
		}

		void Send(byte[] data)
		{
			byte id = 1;
			for (int pos = 0, n; pos < data.Length || pos == 0; pos += Math.Max(n, 1))
			{
				n = Math.Min(m_packetSize - 8, data.Length - pos);
				byte[] packet = new byte[n + 8];
				packet[0] = 4;
				packet[1] = (byte)(pos + n >= data.Length ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[4] = (byte)(Spid >> 8);
				packet[5] = (byte)Spid;
				packet[6] = id++;
				Buffer.BlockCopy(data, pos, packet, 8, n);
				m_stream.Write(packet, 0, packet.Length);
			}
		}
	}
}
