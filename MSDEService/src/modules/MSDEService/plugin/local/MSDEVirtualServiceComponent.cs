/*
 * Site-level plugin for the per-site database: it turns site lifecycle events into calls on a
 * MSDERemoteInterface, which is an in-process MSDEServer in appliance mode and a .NET Remoting
 * proxy to the component's server otherwise. FillHashTable gathers the site's home directory,
 * qualified anonymous account, admin name and site name, and the methods that need the admin
 * password add it from GetMainAdminData. Export and Import bypass that interface and run BACKUP
 * and RESTORE against the local server themselves, after which Import calls back through the
 * interface to restore permissions.
 */
using System;
using System.Collections;
using System.Management;
using Minonex.Lib.Backend;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;
using Minonex.WVH.ServicePlugin;
using System.Runtime.Remoting;
using System.Data;
using System.Data.SqlClient;


namespace Minonex.Services.MSDE.backend
{
	public class MSDEVirtualServiceComponent : VirtualServiceComponent
	{
		#region Private Member variables

		// The site object to which this VSC belongs to.
		private	SiteData site;
		/// <summary>
		/// Either the local MSDEServer or a remote proxy, chosen once in the constructor; every
		/// lifecycle call goes through it.
		/// </summary>
		private MSDERemoteInterface server;
		internal MSDEVSCConfig config = null;
		#endregion


		#region Service properties

		/// <summary>
		/// These delegate fields start as null and are invoked like methods, so they must be bound
		/// through their import attributes before any lifecycle method runs.
		/// </summary>
		[ImportAttribute("homedir", PluginType.VirtualService)]
		private StringProperty HomeDirectory = null;

		[ImportAttribute("AnonymousUserName","w3svc")]
		private StringProperty AnonymousUserName = null;

		[ImportAttribute("GetMainAdminData", PluginType.SITE, "ConfigManager")]
		private ConfigGetMainAdminData GetMainAdminData = null;

		#endregion

		public MSDEVirtualServiceComponent(VirtualServiceComponentData vscData, IVirtualService vs, SiteData site) : base(vscData, vs, site)
		{
			
			this.site = site;
			if(Constants.APPLIANCE_MODE)
			{
				server = new MSDEServer();
			}
			else
			{
				try
				{
					// Activator.GetObject only builds a proxy and does not contact the server, so
					// an unreachable host shows up on the first call through server rather than
					// here.
					server = (MSDERemoteInterface) Activator.GetObject(typeof(MSDERemoteInterface), "tcp://" + vscData.ServerName + ":19638/MSDE");
				}
				catch (Exception e1)
				{
					throw new Exception("Can't create proxy for Urchin Remote Object", e1);
				}
			}
		}

		/////----------------------------		
		// Construct a hashtable that can passed to public methods so that 
		// only private methods can access site and other objects
		/////----------------------------		
		private Hashtable FillHashTable()
		{
			// The password is left out; Provision, Start and SetDBPermission add it afterwards,
			// and Hashtable.Add would throw if any key were added twice.
			Hashtable ht = new Hashtable();
			ht.Add("homedir", HomeDirectory());
			// The anonymous account is qualified because the server uses it as a Windows login,
			// e.g. machine WEB1 and account IUSR_WEB1 give WEB1\IUSR_WEB1.
			if (Constants.APPLIANCE_MODE)
			{
				ht.Add("AnonymousUserName", Environment.MachineName +"\\"+ AnonymousUserName());
			}
			else
			{
				ht.Add("AnonymousUserName", Environment.GetEnvironmentVariable ("USERDOMAIN") + "\\" + AnonymousUserName());
			}
			ht.Add("AdminUserName", site.AdminUserName);
			ht.Add("SiteName", site.Name);	
			return ht;
		}

		[ExecutionTimeoutAttribute(ExecutionTimeoutType.Medium)]
		public override void Provision()
		{
			Hashtable ht	 		= FillHashTable();
			UserData userData 	= GetMainAdminData(site.OUID);
			ht.Add("AdminUserPassword", userData.Password);
			ActionLog.Info("Provisioning MSDE for Organization " + site.Name);
			server.Provision (ref ht);
		}

		[ExecutionTimeoutAttribute(ExecutionTimeoutType.Max)]
		public override void Destroy()
		{
			// Every failure is logged as a warning and swallowed, so site removal never fails
			// because of this component; the server side may already have scheduled an Agent job
			// to finish the removal.
			Hashtable ht;
			try
			{
				ht = FillHashTable();
				ActionLog.Info("Removing MSDE for Organization {0}", site.Name);
				server.Destroy(ref ht);
			}
			catch(Exception e1)
			{
				ActionLog.Warn("Failed to remove database from MSDE. Error : {0}", e1.Message);
			}
		}

		#region Instance helper methods

		public override void Start()
		{
			Hashtable ht	 		= FillHashTable();
			UserData userData 	= GetMainAdminData(site.OUID);
			ht.Add("AdminUserPassword", userData.Password);
			ActionLog.Info("Starting MSDE for Organization " + site.Name);
			server.Start(ref ht);
		}

		public override void Stop()
		{
			Hashtable ht	 		= FillHashTable();
			ActionLog.Info("Stopping MSDE for Organization " + site.Name);
			server.Stop(ref ht);
		}
		#endregion
		#region IChangePassword implementation
		public override void ChangeMainAdminPassword(string username, string password)
		{
			// Only the three keys SetPassword reads are filled, so no imported property is needed
			// here.
			Hashtable ht	 		= new Hashtable();
			ht.Add("SiteName", site.Name);
			ht.Add("AdminUserName", username);
			ht.Add("AdminUserPassword", password);
			server.SetPassword(ref ht);
		}
		#endregion
		#region List Databases
		[SvcMethod(UpdateMode.Read)]
		public Hashtable ListDatabases()
		{
			// Returns a single entry mapping the site's database name (dots turned into
			// underscores, as on the server side) to the admin user name.
			Hashtable ht	 		= new Hashtable();
			string siteName			= site.Name.Replace(".", "_");		
			ht.Add(siteName, site.AdminUserName);
			return ht;
		}
		#endregion
		#region Backup / Restore Methods
		/// <summary>
		/// Backup
		/// </summary>
		[ExecutionTimeoutAttribute(ExecutionTimeoutType.Max)]
		public override void Export(string datafolderpath)
		{
			ActionLog.Info("MSDEVirtualServiceComponent :: Export called");
			// Connects to msdb rather than the site database; BACKUP names the database
			// explicitly.
			SqlConnection conn = new SqlConnection("Initial Catalog=msdb;Data Source=(local);Trusted_Connection=Yes");

			try
			{
				string siteName			= site.Name.Replace(".", "_");
				// The backup goes to datafolderpath\<database name>.dat, the same path Import
				// reads, e.g. D:\data with shop_example_com gives D:\data\shop_example_com.dat.
				string backupFile		= string.Format("{0}\\{1}.dat",datafolderpath,siteName);
				conn.Open();

				// WITH FORMAT writes a new media header, so any existing file at that path is
				// overwritten rather than appended to.
				SqlCommand cmd = new SqlCommand("BACKUP DATABASE  [" + MSDEServer.SqlIdentifier(siteName) + "] TO DISK = '" + MSDEServer.SqlLiteral(backupFile) + "'  WITH FORMAT,  NAME = 'Full Backup of " + MSDEServer.SqlLiteral(backupFile) + " ' ",conn);
				
				cmd.ExecuteNonQuery();
				ActionLog.Info("MSDEVirtualServiceComponent :: Export SUCCESSFUL");
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to export file system data. Error: {0}", e.Message);
				throw;
			}
			finally
			{
				conn.Close();
			}
		}

		
		/// <summary>
		/// Restore
		/// </summary>
		[ExecutionTimeoutAttribute(ExecutionTimeoutType.Max)]
		public override void Import(string datafolderpath)
		{
			ActionLog.Info ("MSDEVirtualServiceComponent :: Import called");
			
			SqlConnection conn = new SqlConnection("Initial Catalog=msdb;Data Source=(local);Trusted_Connection=Yes");

			try
			{
				string siteName			= site.Name.Replace(".","_");
				string backupFile		= string.Format("{0}\\{1}.dat",datafolderpath,siteName);
				conn.Open ();
				// RESTORE needs exclusive use of the database, so other sessions on it are killed
				// first; this also leaves the connection in master.
				KillDBProcesses(conn,siteName);
				SqlCommand cmd = new SqlCommand("RESTORE DATABASE  [" + MSDEServer.SqlIdentifier(siteName) + "] FROM DISK = '" + MSDEServer.SqlLiteral(backupFile) + "'",conn);
				cmd.ExecuteNonQuery();
				// The restore brings back the users stored in the backup, so permissions are
				// re-applied through the server, whose 15023 check covers an anonymous user that
				// already exists.
				SetDBPermission();
				ActionLog.Info("MSDEVirtualServiceComponent :: Import SUCCESSFUL.");
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to import file system data. Error: {0}", e.Message);
				throw;
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Switches the connection to master and kills each session attached to the named database.
		/// All errors are swallowed, so a problem here only surfaces as a failing RESTORE
		/// afterwards.
		/// </summary>
		private void KillDBProcesses(SqlConnection conn,string dbname)
		{
			DataSet ds = new DataSet();
			try
			{
				SqlCommand cmd = new SqlCommand("use master ", conn);
				cmd.ExecuteNonQuery();
					
				SqlDataAdapter da = new SqlDataAdapter( "select spid from sysprocesses sproc, sysdatabases sdb where " +
					" sproc.dbid = sdb.dbid and sdb.name = '" + MSDEServer.SqlLiteral(dbname) +"'", conn);
				da.Fill(ds);
				
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					// These connections must be killed so that the restore will pass
					int spid = Convert.ToInt32(row["spid"]);
					SqlCommand cmd1 = new SqlCommand("KILL " + spid,conn);
					cmd1.ExecuteNonQuery();
				}
			}
			catch(Exception e1){}
		}

		/// <summary>
		/// Builds the same settings Provision uses, including the admin password, and forwards
		/// them; unlike the other calls, the table is passed by value.
		/// </summary>
		private void SetDBPermission()
		{	
			Hashtable ht	 		= FillHashTable();
			UserData userData 	= GetMainAdminData(site.OUID);			
			ht.Add("AdminUserPassword", userData.Password);
			server.SetDBPermission (ht);
		}
		#endregion
	}
}
