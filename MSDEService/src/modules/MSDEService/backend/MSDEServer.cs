/*
 * Creates, removes, enables, disables and re-permissions one SQL Server database per site on the
 * local server, working from a Hashtable of site settings (SiteName, homedir, AdminUserName,
 * AdminUserPassword, AnonymousUserName). The class derives from MarshalByRefObject so it can be
 * published through .NET Remoting as well as called in-process. Each public method opens its own
 * trusted connection, runs its statements one at a time through ExecuteQuery and closes the
 * connection in finally, so calls share no state. The database name is the site name with dots
 * turned into underscores, and values placed into SQL text pass through SqlLiteral or
 * SqlIdentifier first.
 */
using System;
using System.Resources;
using Minonex.Lib.Backend;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections;


namespace Minonex.Services.MSDE.backend
{
	public class MSDEServer : MarshalByRefObject, MSDERemoteInterface
	{
		public MSDEServer()
		{
		}
		

		public  void Provision(ref Hashtable ht)
		{
			string siteName 				= (string)ht["SiteName"];
			// Dots are replaced so the name works as a database name, e.g. "shop.example.com"
			// becomes "shop_example_com"; Destroy, Start and Stop derive the name the same way.
			string databaseName 			= siteName.Replace(".", "_");
			string homedir	 				= (string)ht["homedir"];
			string adminUserName 			= (string)ht["AdminUserName"];
			string adminUserPassword 		= (string)ht["AdminUserPassword"];
			string anonymousUserName 		= (string)ht["AnonymousUserName"];
			SqlConnection conn 				= null;
			
			try
			{
		
				// The folder must exist before CREATE DATABASE runs, because the data file is
				// placed at homedir\mssql\data.mdf.
				if (!Directory.Exists(homedir+"\\mssql"))
				{ 
					Directory.CreateDirectory(homedir+"\\mssql");
				}
							         
			conn = new SqlConnection("Initial Catalog=master;Data Source=(local);Trusted_Connection=Yes");
			conn.Open();

			string queryString = "CREATE DATABASE [" + SqlIdentifier(databaseName) + "] ON (NAME = '" + SqlLiteral(databaseName) + "_db', FILENAME = '" + SqlLiteral(homedir)+"\\mssql\\data.mdf')";
			ExecuteQuery(queryString, conn);
			// Now change the database
			conn.ChangeDatabase(databaseName);
			
			// sp_addlogin creates a server-wide SQL login, so it works from any database, but
			// sp_grantdbaccess and GRANT act on the current database, which is why the switch to
			// the new database comes first.
			ExecuteQuery("EXEC sp_addlogin '" + SqlLiteral(adminUserName) + "', '" + SqlLiteral(adminUserPassword) + "'", conn);

			ExecuteQuery("EXEC sp_grantdbaccess '" + SqlLiteral(adminUserName) + "'", conn);
			ExecuteQuery("GRANT ALL TO [" + SqlIdentifier(adminUserName) + "]", conn);	
			
			// The anonymous account is a Windows account that FillHashTable prefixes with a
			// machine or domain name, so it gets a Windows login through sp_grantlogin instead of
			// sp_addlogin.
			ExecuteQuery("EXEC sp_grantlogin [" + SqlIdentifier(anonymousUserName) + "]", conn);
			ExecuteQuery("EXEC sp_grantdbaccess '" + SqlLiteral(anonymousUserName) + "'", conn);	
			ExecuteQuery("GRANT ALL TO [" + SqlIdentifier(anonymousUserName) + "]", conn);	
			
			}			
			catch (Exception e) 
			{
				ActionLog.Info(e.Message);	
				try
				{
					// Rollback: the drop runs from master because a database cannot be dropped
					// while this connection is using it, and it is skipped when the connection
					// never opened, since CREATE DATABASE cannot have run then.
					if (conn != null && conn.State == ConnectionState.Open)
					{
						conn.ChangeDatabase("master");
						ExecuteQuery("DROP DATABASE [" + SqlIdentifier(databaseName) + "]", conn);
					}

					// Without the recursive flag the folder is removed only when it is empty; any
					// failure in this cleanup is swallowed so that the original exception is the
					// one rethrown.
					if (Directory.Exists(homedir + "\\mssql"))
						Directory.Delete(homedir + "\\mssql");
				}
				catch { }
				throw e;
									
			}
			finally
			{
				if (conn != null && conn.State == ConnectionState.Open)
					conn.Close();
			}


		}

		/// <summary>
		/// Removes the site database, the admin SQL login and the anonymous Windows login, then the
		/// data folder. A SqlException anywhere in that sequence is logged and handed to
		/// AddDeleteJob, which retries the database removal from SQL Server Agent; other
		/// exceptions, such as a failing Directory.Delete, reach the caller.
		/// </summary>
		public void Destroy(ref Hashtable ht)
		{	
			string siteName 					= ((string)ht["SiteName"]).Replace(".", "_");
			string homedir	 					= (string)ht["homedir"];
			string adminUserName 				= (string)ht["AdminUserName"];
			string anonymousUserName 			= (string)ht["AnonymousUserName"];
			SqlConnection conn 					= null;

			try
			{
			conn = new SqlConnection("Initial Catalog=master;Data Source=(local);Trusted_Connection=Yes");
			conn.Open();

			DataSet ds = new DataSet();
			// Failures while finding or killing sessions are ignored so that sp_dbremove is still
			// attempted.
			try
			{
				SqlDataAdapter da = new SqlDataAdapter( "select spid from sysprocesses sproc, sysdatabases sdb where " +
				" sproc.dbid = sdb.dbid and sdb.name = '" + SqlLiteral(siteName) +"'", conn);
				da.Fill(ds);
				
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					// These connections must be killed so that DBRemove will pass
					int spid = Convert.ToInt32(row["spid"]);
					ExecuteQuery("KILL " + spid, conn);
				}
			}catch{}
		
			ExecuteQuery("EXEC sp_dbremove '" + SqlLiteral(siteName) + "'", conn);
			ExecuteQuery("EXEC sp_droplogin '" + SqlLiteral(adminUserName) + "'", conn);
			ExecuteQuery("EXEC sp_revokelogin '" + SqlLiteral(anonymousUserName) + "'", conn);
	
			// The recursive delete runs last, after sp_dbremove has released the database files.
			Directory.Delete(homedir+"\\mssql",true);
			}
			catch (SqlException e)
			{
				Minonex.Lib.Backend.ActionLog.Err("MSDE destroy failed: " + e.Message);
				AddDeleteJob(siteName);
			}
			finally
			{
				if (conn != null && conn.State == ConnectionState.Open)
					conn.Close();
			}

		}	
		
		/// <summary>
		/// Re-enables a stopped site: the anonymous Windows login is granted again at server level,
		/// then, inside the site database, the admin user gets GRANT ALL, which replaces the DENY
		/// ALL issued by Stop.
		/// </summary>
		public void Start(ref Hashtable ht)
		{
			string siteName 			= ((string)ht["SiteName"]).Replace(".", "_");
			string adminUserName 		= (string)ht["AdminUserName"];
			string anonymousUserName 	= (string)ht["AnonymousUserName"];
			string adminUserPassword	= (string)ht["AdminUserPassword"];
			SqlConnection conn 			= null;
			
			try
			{
				conn = new SqlConnection("Initial Catalog=master;Data Source=(local);Trusted_Connection=Yes");
				conn.Open();
			
				ExecuteQuery("EXEC sp_grantlogin [" + SqlIdentifier(anonymousUserName) +"]", conn);
				conn.ChangeDatabase(siteName);
				ExecuteQuery("GRANT ALL TO [" + SqlIdentifier(adminUserName) + "]", conn);	
			
			}

			catch (Exception e)
			{	
				Minonex.Lib.Backend.ActionLog.Info(e.Message);
				throw e;			
			}		
			finally
			{
				if (conn != null && conn.State == ConnectionState.Open)
					conn.Close();
			}
		
		}

		/// <summary>
		/// Mirror image of Start: sp_denylogin blocks the anonymous Windows login server-wide and
		/// DENY ALL withdraws the admin user's statement permissions in the site database, while
		/// the logins and the database itself stay in place.
		/// </summary>
		public void Stop(ref Hashtable ht)
		{
			string siteName 			= ((string)ht["SiteName"]).Replace(".", "_");
			string adminUserName 		= (string)ht["AdminUserName"];
			string anonymousUserName 	= (string)ht["AnonymousUserName"];
			SqlConnection conn 			= null;

			try
			{
				conn = new SqlConnection("Initial Catalog=master;Data Source=(local);Trusted_Connection=Yes");
				conn.Open();
			
				ExecuteQuery("EXEC sp_denylogin [" + SqlIdentifier(anonymousUserName) +"]", conn);
				conn.ChangeDatabase(siteName);
				ExecuteQuery("DENY ALL TO [" + SqlIdentifier(adminUserName) + "]", conn);					
			}				
			catch (Exception e)
			{	
				Minonex.Lib.Backend.ActionLog.Info(e.Message);
				throw e;
			}		
			finally
			{
				if (conn != null && conn.State == ConnectionState.Open)
					conn.Close();
			}
		
		}


		public  void SetPassword(ref Hashtable ht)
		{
			string	siteName 		= (string)ht["SiteName"];
			string  adminUserName 	= (string)ht["AdminUserName"];
			string  adminUserPassword= (string)ht["AdminUserPassword"];
			SqlConnection conn = null;

			try
			{
				conn = new SqlConnection("Initial Catalog=master;Data Source=(local);Trusted_Connection=Yes");
				conn.Open();

				// sp_password takes the old password, the new password and the login name; the old
				// password is passed as NULL, so the current one is not needed here.
				ExecuteQuery("EXEC sp_password NULL,'" + SqlLiteral(adminUserPassword) + "', '" + SqlLiteral(adminUserName) + "'" , conn);	
			}
			catch (Exception e)
			{
				Minonex.Lib.Backend.ActionLog.Warn(e.Message); 
				throw e;
			}				
			finally
			{
				if (conn != null && conn.State == ConnectionState.Open)
					conn.Close();
			}
		}

		private void AddDeleteJob(string dbname)
		{
			SqlConnection conn = null;
			try
			{
				conn = new SqlConnection("Initial Catalog=msdb;Data Source=(local);Trusted_Connection=Yes");
				conn.Open();

				ExecuteQuery("EXEC sp_add_job @job_name = '" + SqlLiteral(dbname) + "',@enabled = 1,@description = '" + SqlLiteral(dbname) + "',@delete_level = 1", conn);
				// The name is escaped twice, first for the brackets inside the step command and
				// then as a literal because that command is itself a quoted string, e.g. a]b'c
				// becomes a]]b'c and then a]]b''c.
				ExecuteQuery("EXEC sp_add_jobstep @job_name = '" + SqlLiteral(dbname) + "',@step_name = '1',@subsystem = 'TSQL',@command = 'exec sp_dbremove [" + SqlLiteral(SqlIdentifier(dbname)) + "]',@retry_attempts = 1", conn);
				ExecuteQuery("EXEC sp_add_jobschedule @job_name = '" + SqlLiteral(dbname) + "',@name = '" + SqlLiteral(dbname) + "',@freq_type = 4,@freq_interval = 1,@freq_subday_type = 8,@freq_subday_interval = 1", conn);
				ExecuteQuery("EXEC sp_add_jobserver @job_name = '" + SqlLiteral(dbname) + "',@server_name = '(local)'", conn);
				ExecuteQuery("EXEC sp_start_job @job_name = '" + SqlLiteral(dbname) + "'", conn);
			}
			catch(Exception e)
			{
				Minonex.Lib.Backend.ActionLog.Err("AddDeleteJob failed : " + e.Message);
			}
			finally
			{
				if (conn != null && conn.State == ConnectionState.Open)
					conn.Close();
			}
		}


		/// <summary>
		/// Re-applies permissions after a database is restored from a backup. It connects straight
		/// to the site database, drops and re-adds the admin user with all statement permissions,
		/// then repeats the anonymous-login setup that Provision performs.
		/// </summary>
		public void SetDBPermission (Hashtable ht)
		{
			string siteName = (string)ht["SiteName"];
			string dbname = siteName.Replace(".","_");
			string homedir = (string)ht["homedir"];
			string adminUserName = (string)ht["AdminUserName"];
			string adminUserPassword = (string)ht["AdminUserPassword"];
			string anonymousUserName 	= (string)ht["AnonymousUserName"];

			SqlConnection conn = null;
			try
			{
				conn = new SqlConnection ("Initial Catalog=" + dbname + ";Data Source=(local);Trusted_Connection=Yes");
				conn.Open ();
				
				ExecuteQuery("EXEC sp_revokedbaccess '" + SqlLiteral(adminUserName) + "'", conn);
				ExecuteQuery("EXEC sp_grantdbaccess '" + SqlLiteral(adminUserName) + "'", conn);
				ExecuteQuery("GRANT ALL TO [" + SqlIdentifier(adminUserName) + "]", conn);	
				
				ExecuteQuery("EXEC sp_grantlogin [" + SqlIdentifier(anonymousUserName) + "]", conn);
				ExecuteQuery("EXEC sp_grantdbaccess '" + SqlLiteral(anonymousUserName) + "'", conn);	
				ExecuteQuery("GRANT ALL TO [" + SqlIdentifier(anonymousUserName) + "]", conn);	
			}
			catch (Exception e)
			{
				Minonex.Lib.Backend.ActionLog.Info(e.Message);			
				// 15023: the restored database already holds the anonymous user
				if (!(e is SqlException) || ((SqlException)e).Number != 15023)
					throw e;
			}
			finally
			{
				conn.Close();
			}
		}

        /// <summary>
        /// find out the current value for sqlcommand.Timeout
		/// Querying windows registry to find out if the timeout value for sqlcommand was set
		/// by PDC/admin. Return -1 if the value is not set
        /// </summary>
        /// <returns></returns>
        private int GetTimeOutValue()
        {

	        Microsoft.Win32.RegistryKey key;
	        // The key is read on every query. When the subkey is missing OpenSubKey returns null
	        // and GetValue throws; ExecuteQuery catches that and keeps the default timeout.
	        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Minonex\WEBppliance\");
	        Object oValue;
	        oValue = key.GetValue("CommandTimeOut");
        	
	        if(oValue != null)
	        {
		        key.Close();
		        return Convert.ToInt32(oValue);
	        }
        	
	        key.Close();
	        return -1;
        }


        /// <summary>
        /// Execute the MSDE query
        /// </summary>
		private void ExecuteQuery (string query, SqlConnection conn)
		{
			SqlCommand cmd = new SqlCommand (query, conn);
			try
			{
				// Only positive registry values change CommandTimeout; -1 or 0 leave SqlCommand's
				// default of 30 seconds in place.
				int timeout = GetTimeOutValue();
				if(timeout > 0)
				{
					cmd.CommandTimeout = timeout;
				}
			}
			catch{}
			// SQL errors propagate as SqlException, which the callers' rollback and fallback paths
			// depend on.
			cmd.ExecuteNonQuery();	
					
		}

		/// <summary>
		/// Escape a value for use inside a quoted SQL string literal
		/// </summary>
		internal static string SqlLiteral(string value)
		{
			// Doubling each single quote keeps the value inside the literal, e.g. it's becomes
			// it''s; null stays null.
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Escape a value for use inside a bracketed SQL identifier
		/// </summary>
		internal static string SqlIdentifier(string value)
		{
			// A closing bracket is doubled so the identifier cannot end early, e.g. a]b becomes
			// a]]b; null stays null.
			return value == null ? null : value.Replace("]", "]]");
		}



	}
}
