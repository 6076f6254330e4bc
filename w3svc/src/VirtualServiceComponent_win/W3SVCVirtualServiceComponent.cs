/*
 * Manages the IIS web-hosting part of one hosted site. It provisions, updates, starts, stops,
 * destroys, exports and imports the site and its subdomains, virtual directories, host headers,
 * MIME maps, custom errors, log schedules and SSL certificates. Most operations build a Hashtable
 * or metabase path and pass it to one of two backend objects chosen in the constructor: in-process
 * objects in appliance mode, otherwise .NET remoting proxies on the target server. Certificate
 * work goes through m_sslBackend. Shared state lives in config: the site's metabase index, app
 * pool, anonymous user, URLs and a comma-separated list of subdomain site indices. Provision fills
 * those values and later methods read and rewrite them. Imported plugin delegates supply the site
 * IP, home directory and optional DNS operations.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Text;
using MinonexBackendLib;
using CERTOBJLib;
using IISOle;
using Minonex.WVH;
using Minonex.WVH.ServicePlugin;
using Minonex.WVH.ServiceBackendPlugin;
using Minonex.Lib.WVH;
using Minonex.Lib.Backend;
using Minonex.Services.w3svc;
using Minonex.ResourceManager;

namespace Minonex.Services.w3svc.Backend
{
	public partial class W3SVCVirtualServiceComponent : Minonex.WVH.ServiceBackendPlugin.VirtualServiceComponent
	{
		#region plugin constants

		/// <summary>
		/// Names of files that Export writes inside the data folder and Import reads back. c_fs and
		/// c_subdomain_fs are folder names there, holding the copy of the main wwwroot and one copy
		/// per subdomain.
		/// </summary>
		const string c_vd_xml = "vdlist.xml";
		const string c_sd_xml = "sdlist.xml";
		const string c_da_xml = "dalist.xml";
		const string c_ls_xml = "logsettings.xml";
		const string c_mt_xml = "mtlist.xml";
		const string c_fs = "wwwroot";
		const string c_subdomain_fs = "subdomains";

		#endregion

		/// <summary>
		/// Site data given at construction. Its Name serves as the DNS zone, the URL host, the
		/// binding host name and the suffix that is stripped from subdomain site names.
		/// </summary>
		private SiteData m_site;
		private string m_w3svcPath;
		private string m_server;
		/// <summary>
		/// Both backend references are assigned in the constructor and every remote call in this
		/// class goes through one of them.
		/// </summary>
		private w3svcRemotingInterface m_RemoteObject;
		private MinonexServiceBackend m_eblib_RemoteObject;
		private SSLBackend m_sslBackend;

		#region delegate defs

		/// <summary>
		/// Signatures for the optional DNS operations imported from other plugins. ManageDNSRecords
		/// and ManageDNSZones ignore their int results.
		/// </summary>
		public delegate int AddHostRecordDelegate(String zone, String host, String ipaddress, bool updatereverse);
		public delegate int DeleteHostRecordDelegate(String zone, String host, String ipaddress);
		public delegate int AddNewZoneDelegate(string zonename);
		public delegate int RemoveZoneDelegate(string zonename);
		public delegate int HookAddHostRecordDelegate(String zone, String host, String ipaddress, bool updatereverse);
		public delegate int HookDeleteHostRecordDelegate(String zone, String host, String ipaddress);
		public delegate int HookAddNewZoneDelegate(string zonename);
		public delegate int HookRemoveZoneDelegate(string zonename);
		/// <summary>
		/// Signature of the exported log-file hook. SetLogSchedule calls it with updateTask true
		/// and UpdateItems calls it with false, each only when a handler is attached.
		/// </summary>
		public delegate void UpdateLogFileNameDelegate(int siteIndex, bool updateTask);

		#endregion

		#region Plugin exports and imports

		/// <summary>
		/// Exported edit of the site's default-document list. "Add" appends ConfigValue when it is
		/// not already an exact entry, and "Del" removes it when it is. Either change writes
		/// DefaultDoc to both metabase paths below. Any other Operation, or an add that is already
		/// present or a delete that is absent, changes nothing. The method always returns 0.
		/// </summary>
		[Minonex.WVH.ServicePlugin.ExportAttribute]
			public int UpdateW3svcConfig(string ConfigValue, string Operation)
		{
			ActionLog.Info("into w3svc update");
			Hashtable nvp = new Hashtable();
			// The main site's root node. If GetSiteIndex returns 5, this is m_w3svcPath +
			// "/5/ROOT". The lookup runs before the operation is checked, so it happens even when
			// nothing changes.
			string strSite = m_w3svcPath + '/' + m_RemoteObject.GetSiteIndex(m_site.Name).ToString() + '/' + "ROOT";
			// A second node named after the site under site 1's ROOT. It receives the same
			// DefaultDoc value so that both stay in step.
			string strRootSite = m_w3svcPath + '/' + "1" + '/' + "ROOT" + '/' + m_site.Name;
			if (Operation == "Add")
			{
				// Membership is an exact, case-sensitive match against the comma-split entries.
				if (Array.IndexOf(config.DefaultDocument.Split(','), ConfigValue).Equals(-1))
				{
					config.DefaultDocument = config.DefaultDocument + ',' + ConfigValue;
					nvp.Add("DefaultDoc",config.DefaultDocument);
					m_eblib_RemoteObject.SetMetaProperties(strSite,nvp); 
					m_eblib_RemoteObject.SetMetaProperties(strRootSite,nvp);
				}
			}
			if (Operation == "Del")
			{
				if (!Array.IndexOf(config.DefaultDocument.Split(','), ConfigValue).Equals(-1))
				{
					// Wrapping the list in commas lets the first and last entries match ",value,"
					// too. For example, "index.htm,default.asp" minus "index.htm" gives
					// ",index.htm,default.asp,", then ",default.asp,", and after trimming
					// "default.asp".
					config.DefaultDocument = ("," + config.DefaultDocument + ",").Replace("," + ConfigValue + ",", ",").Trim(',');
					nvp.Add("DefaultDoc",config.DefaultDocument);
					m_eblib_RemoteObject.SetMetaProperties(strSite,nvp);
					m_eblib_RemoteObject.SetMetaProperties(strRootSite,nvp);
				}
			}
			return 0;
		}
		
		/// <summary>
		/// ConfigManager imports. Destroy and ParkedHostHeaders use the Get and Set pair to read
		/// and save the component's ParkedDomainList, and GetUserList uses the List import to fetch
		/// the site's users.
		/// </summary>
		[Minonex.WVH.ServicePlugin.ImportAttribute("GetServiceComponentConfig", Minonex.WVH.ServicePlugin.PluginType.Manager, "ConfigManager")]
		private new Minonex.WVH.ServiceBackendPlugin.ConfigGetServiceComponentConfig GetServiceComponentConfig = null;
		[Minonex.WVH.ServicePlugin.ImportAttribute("SetServiceComponentConfig", Minonex.WVH.ServicePlugin.PluginType.Manager, "ConfigManager")]
		private new Minonex.WVH.ServiceBackendPlugin.ConfigSetServiceComponentConfig SetServiceComponentConfig = null;
		[Minonex.WVH.ServicePlugin.ImportAttribute("ListGlobalVirtualServiceComponentUserData", Minonex.WVH.ServicePlugin.PluginType.Manager, "ConfigManager")]
		private new Minonex.WVH.ServiceBackendPlugin.ConfigListGlobalVirtualServiceComponentUserData ListGlobalVirtualServiceComponentUserData = null;

		// msdns exports
		[Minonex.WVH.ServicePlugin.ImportAttribute("AddHostRecord", Minonex.WVH.ServicePlugin.PluginType.Service, "msdns", optional = true)]
		private AddHostRecordDelegate AddHostRecord = null;
		/// <summary>
		/// The msdns imports are optional and may stay null. ManageDNSRecords and ManageDNSZones
		/// check each one before calling it.
		/// </summary>
		[Minonex.WVH.ServicePlugin.ImportAttribute("DeleteHostRecord", Minonex.WVH.ServicePlugin.PluginType.Service, "msdns", optional = true)]
		private DeleteHostRecordDelegate DeleteHostRecord = null;
		[Minonex.WVH.ServicePlugin.ImportAttribute("AddNewZone", Minonex.WVH.ServicePlugin.PluginType.Service, "msdns", optional = true)]
		private AddNewZoneDelegate AddNewZone = null;
		[Minonex.WVH.ServicePlugin.ImportAttribute("RemoveZone", Minonex.WVH.ServicePlugin.PluginType.Service, "msdns", optional = true)]
		private RemoveZoneDelegate RemoveZone = null;
		/// <summary>
		/// RemoveHostHeader checks this optional flag for null before reading it through
		/// DNS_AllowSubdomainsOnly.
		/// </summary>
		[Minonex.WVH.ServicePlugin.ImportAttribute("AllowSubdomainsOnly", Minonex.WVH.ServicePlugin.PluginType.Service, "msdns", optional = true)]
		private Minonex.WVH.ServiceBackendPlugin.BoolProperty AllowSubdomainsOnly = null;

		//DNS Imports
		[Minonex.WVH.ServicePlugin.ImportAttribute("HookAddHostRecord", Minonex.WVH.ServicePlugin.PluginType.Service, "DNSService.DNSScript", optional = true)]
		private HookAddHostRecordDelegate HookAddHostRecord = null;
		/// <summary>
		/// Hook counterparts of the msdns operations. When present, they are called after the msdns
		/// call with the same arguments.
		/// </summary>
		[Minonex.WVH.ServicePlugin.ImportAttribute("HookDeleteHostRecord", Minonex.WVH.ServicePlugin.PluginType.Service, "DNSService.DNSScript", optional = true)]
		private HookDeleteHostRecordDelegate HookDeleteHostRecord = null;
		[Minonex.WVH.ServicePlugin.ImportAttribute("HookAddNewZone", Minonex.WVH.ServicePlugin.PluginType.Service, "DNSService.DNSScript", optional = true)]
		private HookAddNewZoneDelegate HookAddNewZone = null;
		[Minonex.WVH.ServicePlugin.ImportAttribute("HookRemoveZone", Minonex.WVH.ServicePlugin.PluginType.Service, "DNSService.DNSScript", optional = true)]
		private HookRemoveZoneDelegate HookRemoveZone = null;

		//WebHosting plugin import properties
		[Minonex.WVH.ServicePlugin.ImportAttribute("IsIpbased", Minonex.WVH.ServicePlugin.PluginType.Plugin)]
		private Minonex.WVH.ServiceBackendPlugin.BoolProperty IPbasedType = null;
		/// <summary>
		/// Calls the imported "ip" delegate on every read, so the value always reflects the hosting
		/// plugin's current IP. The constructor already reads it for m_sslBackend.Init.
		/// </summary>
		private string m_siteip
		{
			get {return IPAddress();}
		}
		[Minonex.WVH.ServicePlugin.ImportAttribute("ip", Minonex.WVH.ServicePlugin.PluginType.Plugin)]
		private Minonex.WVH.ServiceBackendPlugin.StringProperty IPAddress = null;
		/// <summary>
		/// Site home directory from the imported "homedir" delegate. Paths such as wwwroot, the log
		/// folder and virtual directory targets are built under it, and returned paths are made
		/// relative by removing it.
		/// </summary>
		private string m_domainfstpath
		{
			get {return HomeDirectory();}
		}
		[Minonex.WVH.ServicePlugin.ImportAttribute("homedir", Minonex.WVH.ServicePlugin.PluginType.Plugin)]
		private Minonex.WVH.ServiceBackendPlugin.StringProperty HomeDirectory = null;
		/// <summary>
		/// Whether the site has its own IP. Provision and UpdateItems refuse SSL without it, and it
		/// controls whether PreviewURL is rewritten after certificate changes.
		/// </summary>
		private bool m_isIpbased
		{
			get {return IPbasedType();}
		}

		[Minonex.WVH.ServicePlugin.ImportAttribute("GetParentResellerData", Minonex.WVH.ServicePlugin.PluginType.Manager, "ConfigManager")]
		private Minonex.WVH.ServiceBackendPlugin.ConfigGetParentResellerData GetParentResellerData = null;

		//W3SVC HostingManager properties
		[Minonex.WVH.ServicePlugin.ImportAttribute("IsNASbased", Minonex.WVH.ServicePlugin.PluginType.Plugin)]
		private Minonex.WVH.ServiceBackendPlugin.BoolProperty IsNASbased = null;
		private bool m_IsNASbased
		{
			get { return IsNASbased();}
		}
		[Minonex.WVH.ServicePlugin.ImportAttribute("NAS", Minonex.WVH.ServicePlugin.PluginType.Plugin)]
		private Minonex.WVH.ServiceBackendPlugin.StringProperty NAS = null;
		private string m_NAS
		{
			get { return NAS();}
		}

		//Global change ip property import
		private bool DNS_AllowSubdomainsOnly
		{
			get { return AllowSubdomainsOnly();}
		}
		/// <summary>
		/// In changeip, when this flag is true the site keeps only the name-based bindings and its
		/// preview URL becomes newIP/siteName. When it is false, a bare IP binding is added and the
		/// site is marked IP-based.
		/// </summary>
		private bool GlobalChangeIPNotification
		{
			get { return ChangeIPNotification();}
		}
		[Minonex.WVH.ServicePlugin.ImportAttribute("GlobalChangeIPNotification", Minonex.WVH.ServicePlugin.PluginType.Plugin)]
		private Minonex.WVH.ServiceBackendPlugin.BoolProperty ChangeIPNotification = null;

		//w3svcstats plugin exports
		[Minonex.WVH.ServicePlugin.ExportAttribute]
			private Minonex.WVH.ServiceBackendPlugin.IntegerEvent DeletedSubDomain = null;
		/// <summary>
		/// DeletedSubDomain and AddedSubDomain are exported events. They are raised with a
		/// subdomain's metabase index by DeleteSubDomain and CreateSubDomain, only when a handler
		/// is attached.
		/// </summary>
		[Minonex.WVH.ServicePlugin.ExportAttribute]
			private Minonex.WVH.ServiceBackendPlugin.IntegerEvent AddedSubDomain = null;
		[Minonex.WVH.ServicePlugin.ExportAttribute]
			private UpdateLogFileNameDelegate UpdateLogFileName = null;
		
		//FM URLlist plugin export
		[Minonex.WVH.ServicePlugin.ExportAttribute]
		private Minonex.WVH.ServiceBackendPlugin.StringString GetFMW3SVCURL = null;

        #endregion

        /// <summary>
        /// Component configuration shared by every method: index, app pool, anonymous user and
        /// password, URLs, SSL flags and the comma-separated subdomain index list SubDomainList.
        /// </summary>
        internal W3SvcVSCConfig config = null;
		/// <summary>
		/// Filled by Export with the site's certificates. A non-empty result triggers the PFX
		/// export.
		/// </summary>
		Minonex.Lib.WVH.EDictionary AllCerts = null;
		#region constructors

		/// <summary>
		/// Chooses the backend transport. In appliance mode the backend classes are created in
		/// process. Otherwise remoting proxies are obtained for the "w3svc" and
		/// "MinonexServiceBackend" endpoints on TCP port 19638 of the component's server.
		/// </summary>
		public W3SVCVirtualServiceComponent(VirtualServiceComponentData vscData,
			Minonex.WVH.ServiceBackendPlugin.IVirtualService vs,
			SiteData site):
			base(vscData, vs, site)
		{
			m_site = site;
			m_server = vscData.ServerName;
			m_w3svcPath = "IIS://" + m_server + "/" + W3SVCConstants.SERVICENAME;
			m_sslBackend = new SSLBackend();

			if (Constants.APPLIANCE_MODE)
			{
				m_RemoteObject = new w3svcBackendServer();
				m_eblib_RemoteObject = new MinonexServiceBackend();
			}
			else
			{
				m_RemoteObject =
					(w3svcRemotingInterface) Activator.GetObject(
					typeof(w3svcRemotingInterface),
					"tcp://" + m_server + ":19638/w3svc");
			
				m_eblib_RemoteObject =
					(MinonexServiceBackend) Activator.GetObject(
					typeof(ServiceBackendInterface),
					"tcp://" + m_server + ":19638/MinonexServiceBackend");
			}

			// The SSL backend is bound to the same server and to the site IP read through the
			// imported delegate at construction time.
			m_sslBackend.Init(m_server,m_siteip);
		}

		#endregion

		#region private methods

		/// <summary>
		/// Draws four random bytes as an unsigned 32-bit value and reduces it modulo maxValue,
		/// giving 0 to maxValue-1. maxValue must be at least 1, since zero would divide by zero.
		/// </summary>
		private static int NextSecureRandom(System.Security.Cryptography.RandomNumberGenerator rng, int maxValue)
		{
			byte[] bytes = new byte[4];
			rng.GetBytes(bytes);
			return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxValue);
		}

		/// <summary>
		/// Builds the anonymous user's password from a random decimal number, then inserts 'A', '9'
		/// and '$' at random positions. For example, "123456" might become "12A345$69". Each insert
		/// position is drawn from 0 to Length-1, so an inserted character never lands at the very
		/// end.
		/// </summary>
		private string GenerateRandomPassword()
		{
			System.Security.Cryptography.RandomNumberGenerator rnd = new System.Security.Cryptography.RNGCryptoServiceProvider();
			StringBuilder sbRandom = new StringBuilder( NextSecureRandom(rnd, int.MaxValue).ToString() );

			int insertPos;
			char newChar = 'A'; //For upper case alphacharacter
			insertPos = NextSecureRandom(rnd, sbRandom.Length);
			sbRandom.Insert(insertPos,newChar);

			newChar = '9'; //For numeric alphacharacter
			insertPos = NextSecureRandom(rnd, sbRandom.Length);
			sbRandom.Insert(insertPos,newChar);

			//For powerset of $%@-*()_+|~=												 
			newChar = '$';
			insertPos = NextSecureRandom(rnd, sbRandom.Length);
			sbRandom.Insert(insertPos, newChar);
			return sbRandom.ToString();
		}
		#endregion

		#region overridden plugin methods

		/// <summary>
		/// Reports only the subdomain count. It writes CurrentSubDomainCount into the first
		/// non-null quota whose type id matches the fixed id case-insensitively, then stops. Other
		/// quotas are left untouched.
		/// </summary>
		public override void GetUsageAndAllocations(Minonex.ResourceManager.QuotaData[] quotas)
		{
			for (int i = 0; i < quotas.Length; i ++)
			{
				if (quotas[i] != null && quotas[i].quotaTypeId.ToLower() == "E06C0486-DB98-466b-BF30-5F1BF5184CBB".ToLower())
				{
					quotas[i].usage = config.CurrentSubDomainCount;
					break;
				}
			}
		}

		/// <summary>
		/// Copies the shared web settings into ht for the remote provisioning calls, which
		/// Provision and CreateSubDomain both use. IISLogDir is derived from the current home
		/// directory plus the log folder, not read from config.
		/// </summary>
		private void Config2Hashtable(ref Hashtable ht)
		{
			ht.Add("EnableDotNet", config.EnableDotNet);
			ht.Add("SSI", config.SSI);
			ht.Add("DefaultSSL", config.DefaultSSL);
			ht.Add("SSL", config.SSL);

			ht.Add("SiteLogs", config.SiteLogs);
			ht.Add("LogType", config.LogType);
			ht.Add("IISLogDir", m_domainfstpath + '\\' + W3SVCConstants.LOGFILESDIR);
			ht.Add("MaxConnections", config.MaxConnections);
			ht.Add("Timeout", config.Timeout);
			ht.Add("Hits", config.Hits);
			ht.Add("ReverseDNS", config.ReverseDNS);
			ht.Add("EnableBWQuota", config.EnableBWQuota);
			ht.Add("BandwidthQuota", config.BandwidthQuota);
			ht.Add("DocEnableDefault", config.DocEnableDefault);
			ht.Add("DefaultDocument", config.DefaultDocument);
			ht.Add("DocEnableFooter", config.DocEnableFooter);
			ht.Add("DocFooterFile", config.DocFooterFile);
			ht.Add("DocFooterString", config.DocFooterString);
			ht.Add("IISPermRead", config.IISPermRead);
			ht.Add("IISPermWrite", config.IISPermWrite);
			ht.Add("IISPermDirectoryBrowsing", config.IISPermDirectoryBrowsing);
			ht.Add("IISPermExec", config.IISPermExec);
			ht.Add("IISApplProtection", config.IISApplProtection);
		}


		/// <summary>
		/// Provision plugin when site data is created
		/// </summary>
		[ExecutionTimeout(ExecutionTimeoutType.Long)]
		public override void Provision()
		{
			// Checks run before anything remote. .NET requires an application protection other
			// than 0. A site without its own IP has both SSL flags forced off, so a non-IP-based
			// site always provisions without SSL.
			ActionLog.Info("Provisioning W3SVC for Organization " + m_site.Name);

			if (  (config.IISApplProtection == 0) && (config.EnableDotNet == true) )
			{
				throw new Exception(Localize("MSGID_WVH_E03EB93"));
			}

			if (!m_isIpbased)
			{
				config.SSL = false;
				config.DefaultSSL = false;
			}

			if ( (!m_isIpbased) && (config.SSL))
			{
				throw new Exception(Localize("MSGID_WVH_CCCDBC5"));
			}

			// The remote ProvisionW3SVC reads these inputs and returns further values in the same
			// table, such as Index, PreviewURL and AppPoolId. The table is passed by ref for that
			// reason.
			Hashtable ht = new Hashtable();
			Config2Hashtable(ref ht);
			ht.Add("SharedSSL",config.SharedSSL);
			ht.Add("SharedSSLHost",config.SharedSSLHost);
			ht.Add("SiteName",m_site.Name);
			ht.Add("ShortSiteName",m_site.ShortName);
			if ( Constants.UNIFY_MODE == true )
			{
				// The anonymous account is "W#" plus the site's OUID id. In unify mode it is
				// qualified with the USERDOMAIN environment value as DOMAIN\name.
				ht.Add("AnonymousUserName",Environment.GetEnvironmentVariable("USERDOMAIN") + @"\W#" + m_site.OUID.ID);
			}
			else
			{
				ht.Add("AnonymousUserName","W#" + m_site.OUID.ID);
			}
			ht.Add("AnonymousUserPassword",GenerateRandomPassword());
			ResellerData RD = GetParentResellerData(m_site.OUID);
			ht.Add("ResellerName", RD.Name);
			ht.Add("ResellerOUID", RD.OUID.ID.ToString());
			ht.Add("HomeDir", m_domainfstpath + '\\' + W3SVCConstants.WWWROOT);
			ht.Add("IPBased", m_isIpbased);
			ht.Add("IPAddress", m_siteip);
			// The control-panel URL is the backend server's IP address followed by "/admin".
			ht.Add("CPUrl", m_eblib_RemoteObject.GetServerIPAddress() + @"/admin");
			ht.Add("IsNASbased", m_IsNASbased);
			
			try
			{
				// Any remote failure is logged and rethrown as CatchAllW3SvcException, so none of
				// the config updates below happen.
				m_RemoteObject.ProvisionW3SVC(ref ht);
			}
			catch (Exception e)
			{
				ActionLog.Info(e.Message);
				throw new CatchAllW3SvcException(e.Message);
			}
			// Stores the values the remote side produced or confirmed. Index and AppPoolId are
			// read back from ht and are what every later call uses to address this site. A missing
			// Index entry would fail the int cast.
			config.SubDomainList = "";
			config.AnonymousUserName = (string)ht["AnonymousUserName"];
			config.AnonymousUserPassword = (string)ht["AnonymousUserPassword"];
			config.CurrentSubDomainCount = 0;
			config.HomeDir = (string)ht["HomeDir"];
			config.IISLogDir = (string)ht["IISLogDir"];
			config.Index = (int)ht["Index"];
			config.IpBased = m_isIpbased;
			config.PreviewURL = (string)ht["PreviewURL"];
			config.URL = "http://" + m_site.Name;
			config.AppPoolId = (string)ht["AppPoolId"];
			config.SharedSSLURL = "https://" + config.SharedSSLHost + "/" + m_site.Name;

			// A failure to install the default certificate does not abort provisioning. It is only
			// logged, and the site stays on http URLs.
			if (m_isIpbased)
			{
				if (config.DefaultSSL)
				{
					try
					{
						SSLInstallDefaultCertificate();
					}
					catch (Exception e)
					{
						ActionLog.Err(string.Format(Localize("MSGID_WVH_16AA9AF5"), m_site.Name, e.Message));
					}
				}
			}
			// Registers "www" in the site's own DNS zone pointing at the site IP. ManageDNSRecords
			// swallows DNS failures.
			ManageDNSRecords(m_site.Name, "www", m_siteip, true);

		}

		/// <summary>
		/// Fetches every user record of this service component whose OUID equals the component's
		/// own OUID.
		/// </summary>
		private VirtualServiceComponentUserData[] GetUserList()
		{
			// get the list of users
			Minonex.Lib.DataBase.SearchObject o = new Minonex.Lib.DataBase.SearchObject();
			o.AddComparison("OUID", Data.OUID.ID);

			return ListGlobalVirtualServiceComponentUserData(o, Data.ServiceComponentID);
		}

		/// <summary>
		/// Removes plugin when site data is deleted
		/// </summary>
		[ExecutionTimeout(ExecutionTimeoutType.Long)]
		public override void Destroy()
		{
			// Teardown runs in three independent phases: the web site, parked domains and user
			// directories. Each phase is wrapped in its own try, so a failure only logs a warning
			// and the next phase still runs.
			string actionSucceeded = Localize("Deleting W3SVC for Organization {0}");
			ActionLog.Info(actionSucceeded, m_site.Name);

			try
			{
				// First delete the things on the remote server
				Hashtable ht = new Hashtable();
				// Identity and ownership data that DestroyW3SVC uses to locate and remove the
				// site, its pool, anonymous user, home directory and subdomains. SharedSSLHost is
				// added only when shared SSL is on.
				ht.Add("Index", config.Index);
				ht.Add("AppPoolId", config.AppPoolId);
				ht.Add("SiteName", m_site.Name);
				ht.Add("AnonymousUserName", config.AnonymousUserName);
				ht.Add("HomeDir", config.HomeDir);
				ht.Add("SubDomainList", config.SubDomainList);
				ResellerData RD = GetParentResellerData(m_site.OUID);
				ht.Add("ResellerName", RD.Name);
				ht.Add("ResellerOUID", RD.OUID.ID.ToString());
				if (config.SharedSSL)
				{
					ht.Add("SharedSSLHost", config.SharedSSLHost);
				}
				try
				{
					// Each subdomain's name is looked up from its index on the server, which needs
					// those sites to still exist. That is why this runs before DestroyW3SVC. An
					// empty list is skipped because splitting "" would yield one empty index.
					if (config.SubDomainList != "")
					{
						string[] ll = config.SubDomainList.Split(',');
						for (int i = 0; i < ll.Length; ++i)
						{
							ManageDNSZones(m_RemoteObject.GetSiteName(Convert.ToInt32(ll[i])), false);
						}
					}
				}
				catch
				{
					ActionLog.Warn("Could not delete DNS zones for subdomains");
				}
				m_RemoteObject.DestroyW3SVC(ref ht);

			} catch (Exception e)
			{
				ActionLog.Warn("w3svc destroy failed: unable to delete web site : " + e.Message);
			}

			try
			{
				// ParkedDomainList is a comma-separated list of colon-separated tuples. It is
				// saved back only when at least one tuple pointed at this site.
				EDictionary dict = GetServiceComponentConfig(Data.ServiceComponentID);
				string pdlist = (string)dict["ParkedDomainList"];
				if ( (pdlist != null) && (pdlist != "") )
				{
					ActionLog.Info("pdlist before :: {0}", pdlist);
					bool mustsave = DestroyParkedDomainsOnHost(m_site.Name, ref pdlist);
					if (mustsave)
					{
						ActionLog.Info("pdlist after:: {0}", pdlist);
						dict["ParkedDomainList"] = pdlist;
						SetServiceComponentConfig(Data.ServiceComponentID, dict);
					}
				}
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to delete parked domains (if any) hosted on this web site : {0}", e.Message);
			}

			try
			{
				// Each user's anonymous account name comes from that user's own W3SvcVSCUConfig
				// mapping. A failure for one user is logged and the loop continues with the rest.
				VirtualServiceComponentUserData[] list = GetUserList();

				// delete the required resources
				foreach (VirtualServiceComponentUserData data in list)
				{
					// cast it
					Minonex.Services.w3svc.W3SvcVSCUConfig config =  (Minonex.Services.w3svc.W3SvcVSCUConfig) data.config.GetMapper(typeof(Minonex.Services.w3svc.W3SvcVSCUConfig));

					ActionLog.Info("AnonymousUserName {0} for user {1}", config.AnonymousUserName, data.UserName);
					try
					{
						m_RemoteObject.CleanupUserDirs(data.UserName,
							config.AnonymousUserName,
							m_domainfstpath,
							m_site.ShortName);
					}
						// if something goes wrong, still continue
					catch (Exception e) 
					{
						ActionLog.Warn("{0} user is not getting deleted. Error : {1}", config.AnonymousUserName, e.Message);
					}
				}
			}
				// if something goes wrong, still continue
			catch (Exception e)
			{
				ActionLog.Warn("Unable to cleanup anonymous users (if any) of the web site : {0}", e.Message);
			}
		}

		/// <summary>
		/// Removes from pdstring every parked-domain tuple whose fields include this host, and
		/// drops the DNS zone of each. The third colon field is the parked domain name. Returns
		/// true when pdstring changed, so the caller knows to save it.
		/// </summary>
		private bool DestroyParkedDomainsOnHost(string hostname, ref string pdstring)
		{
			bool postchange = false;
			// Wrapping the host in colons matches it only as a whole middle field. For example,
			// ":site.com:" matches "a:site.com:parked.net" but not "a:mysite.com:parked.net".
			hostname = ":" + hostname + ":";

			string[] pdarray = pdstring.Split(new char[1] {','});
			for (int i=0; i < pdarray.Length; i++)
			{
				string pdtemp = pdarray[i];
				// Computed before the match test, so every tuple needs at least three colon
				// fields, otherwise the index throws.
				string pd = pdtemp.Split(new char[1] {':'})[2];
				if (pdtemp.IndexOf(hostname) != -1)
				{
					ActionLog.Warn(Localize("MSGID_WVH_BF972C0"), pd);
					RemovePD(pdarray[i], ref pdstring);
					postchange = true;
					ManageDNSZones(pd, false);
				}
			}
			return postchange;
		}

		/// <summary>
		/// Deletes pdtuple from the comma list and repairs the separators. For "a,b,c": removing
		/// "b" gives "a,,c" and then "a,c"; removing "a" gives ",b,c" and then "b,c"; removing "c"
		/// gives "a,b," and then "a,b".
		/// </summary>
		private void RemovePD(string pdtuple,ref string pdstring)
		{
			pdstring = pdstring.Replace(pdtuple,"");
			if (pdstring.StartsWith(","))
				pdstring = pdstring.Trim(new char[1] {','});
			else if (pdstring.EndsWith(","))
				pdstring = pdstring.TrimEnd(new char[1] {','});
			else
				pdstring = pdstring.Replace(",,",",");
		}

		/// <summary>
		/// Refresh only logs. Nothing is re-read or pushed to the server.
		/// </summary>
		public override void Refresh()
		{
			ActionLog.Info(Localize("MSGID_WVH_1EF67C86"), m_site.Name);
		}

		
		/// <summary>
		/// Applies the DefaultSSL setting. When enabled, it installs the self-generated certificate
		/// and rethrows any failure with the site name. When disabled, it uninstalls that
		/// certificate, but only if no third-party certificate is marked installed.
		/// </summary>
		private void UpdateItemsDefaultSSL()
		{
			// update certificate information if we have to
			if (config.DefaultSSL)
			{
				try
				{
					SSLInstallDefaultCertificate();
				}
				catch (Exception e)
				{
					string msg = string.Format(Localize("MSGID_WVH_16AA9AF5"), m_site.Name, e.Message);
					throw new Exception(msg);
				}
			}
			else
			{
				SSLUninstallDefaultCertificate();
			}
		}

		/// <summary>
		/// Static map from config property name to case number, shared by all instances. It is
		/// built once inside the lock below, on the first UpdateItems call.
		/// </summary>
		private static Hashtable fieldIndices = null;
		private static object fieldIndicesLock = new object();

		/// <summary>
		/// Update plugin config manually
		/// </summary>
		/// <param name="items">array of strings - names of properties that have changed</param>
		protected override void UpdateItems(string[] items, Minonex.WVH.ServicePlugin.IPluginConfig oldConfig)
		{
			#region enum values
			// Case numbers for the switch below. SHAREDSSL and SHAREDSSLHOST only validate;
			// DEFAULT_SSL acts directly through the SSL backend; the rest add their value to ht
			// for the remote update.
			const int ENABLE_DOTNET = 0;
			const int SSI = 1;
			const int DEFAULT_SSL = 2;
			const int SSL = 3;
			const int SHAREDSSL = 4;
			const int SHAREDSSLHOST = 5;
			const int SITE_LOG = 6;
			const int LOG_TYPE = 7;
			const int SITE_MAX_CONNECTIONS = 8;
			const int CONNECTION_TIMEOUT = 9;
			const int LOGGING_HITS = 10;
			const int REVERSE_DNS = 11;
			const int ENABLE_BW_QUOTA = 12;
			const int DEFAULT_DOCUMENT_ENABLE = 13;
			const int DEFAULT_DOCUMENT = 14;
			const int FOOTER_ENABLE = 15;
			const int FOOTER_NAME = 16;
			const int IIS_READ_PERM = 17;
			const int IIS_WRITE_PERM = 18;
			const int IIS_DIR_PERM = 19;
			const int IIS_EXEC_PERM = 20;
			const int IIS_POOL_TYPE = 21;

			// The null check and the fill both happen under the lock, so concurrent first calls
			// cannot build the map twice or read a half-filled one.
			lock (fieldIndicesLock)
			{
				if (fieldIndices == null)
				{
					#region populate Hashtable fieldIndices
					fieldIndices = new Hashtable();
					fieldIndices.Add("EnableDotNet", ENABLE_DOTNET);
					fieldIndices.Add("SSI", SSI);
					fieldIndices.Add("DefaultSSL", DEFAULT_SSL);
					fieldIndices.Add("SSL", SSL);
					fieldIndices.Add("SharedSSL", SHAREDSSL);
					fieldIndices.Add("SharedSSLHost", SHAREDSSLHOST);
					fieldIndices.Add("SiteLogs", SITE_LOG);
					fieldIndices.Add("LogType", LOG_TYPE);
					fieldIndices.Add("MaxConnections", SITE_MAX_CONNECTIONS);
					fieldIndices.Add("Timeout", CONNECTION_TIMEOUT);
					fieldIndices.Add("Hits", LOGGING_HITS);
					fieldIndices.Add("ReverseDNS", REVERSE_DNS);
					fieldIndices.Add("EnableBWQuota", ENABLE_BW_QUOTA);
					fieldIndices.Add("DocEnableDefault", DEFAULT_DOCUMENT_ENABLE);
					fieldIndices.Add("DefaultDocument", DEFAULT_DOCUMENT);
					fieldIndices.Add("DocEnableFooter", FOOTER_ENABLE);
					fieldIndices.Add("DocFooterFile", FOOTER_NAME);
					fieldIndices.Add("IISPermRead", IIS_READ_PERM);
					fieldIndices.Add("IISPermWrite", IIS_WRITE_PERM);
					fieldIndices.Add("IISPermDirectoryBrowsing", IIS_DIR_PERM);
					fieldIndices.Add("IISPermExec", IIS_EXEC_PERM);
					fieldIndices.Add("IISApplProtection", IIS_POOL_TYPE);
					#endregion
				}
			}
			#endregion

			// first update the config
			Hashtable ht = new Hashtable();
			// These flags record which properties need values read back from ht, or a follow-up
			// call, after the remote update.
			bool poolchanged = false;
			bool shsslchanged = false;
			bool logchanged = false;
			ActionLog.Info(Localize("MSGID_WVH_27EA0170"), m_site.Name);

			foreach (string prop in items)
			{
				// Null names and names without a mapping are skipped. A name listed twice would
				// make ht.Add throw on the duplicate key.
				if (prop == null || fieldIndices[prop] == null)
					continue;
				switch ((int)fieldIndices[prop]) // get the value, and switch on it
				{
					// The same rule as in Provision: .NET needs a non-zero application protection.
					// The check uses the new values of both properties.
					case ENABLE_DOTNET:
						if ((config.EnableDotNet == true) && (config.IISApplProtection == 0))
						{
							throw new Exception(Localize("MSGID_WVH_E03EB93"));
						}
						ht.Add("EnableDotNet", config.EnableDotNet);
						break;

					case SSI:
						ht.Add("SSI", config.SSI);
						break;

					// DefaultSSL is applied immediately through UpdateItemsDefaultSSL rather than
					// through ht. A site without its own IP may only turn it off.
					case DEFAULT_SSL:
						// throw if this site is not ip-based
						if (!m_isIpbased)
							if (config.DefaultSSL)
							{
								throw new Exception(Localize("MSGID_WVH_13DEE247"));
							}
						// update the ssl part of things
						UpdateItemsDefaultSSL();
						break;

					case SSL:
						if (!m_isIpbased)
							if (config.SSL)
							{
								throw new Exception(Localize("MSGID_WVH_13DEE247"));
							}
						ht.Add("SSL", config.SSL);
						break;

					// A non-empty shared-SSL host must resolve to an existing site index. -1 means
					// not found. The flag makes the host, path and URL computed by the server be
					// written back to config afterwards.
					case SHAREDSSL:
						if (config.SharedSSLHost.Equals("") == false)
						{
							int j = m_RemoteObject.GetSiteIndex(config.SharedSSLHost);
							if (j == -1)
							{
								throw new Exception("Specified Host Not Found");
							}
						}
						shsslchanged = true;
						break;

					case SHAREDSSLHOST:
						if (config.SharedSSLHost.Equals(""))
							break;
						int i = m_RemoteObject.GetSiteIndex(config.SharedSSLHost);
						if (i == -1)
						{
							throw new Exception("Specified Host Not Found");
						}
						break;

					case SITE_LOG:
						ht.Add("SiteLogs", config.SiteLogs);
						break;

					case LOG_TYPE:
						ht.Add("LogType", config.LogType);
						logchanged = true;
						break;

					case SITE_MAX_CONNECTIONS:
						ht.Add("MaxConnections", config.MaxConnections);
						break;

					case CONNECTION_TIMEOUT:
						ht.Add("Timeout", config.Timeout);
						break;

					case LOGGING_HITS:
						ht.Add("Hits", config.Hits);
						break;

					case REVERSE_DNS:
						ht.Add("ReverseDNS", config.ReverseDNS);
						break;

					// BandwidthQuota is sent only while quota enforcement is on, so turning the
					// quota off leaves the stored limit unsent.
					case ENABLE_BW_QUOTA:
						ht.Add("EnableBWQuota", config.EnableBWQuota);
						if (config.EnableBWQuota)
						{
							ht.Add("BandwidthQuota", config.BandwidthQuota);
						}
						break;

					case DEFAULT_DOCUMENT_ENABLE:
						ht.Add("DocEnableDefault", config.DocEnableDefault);
						break;

					case DEFAULT_DOCUMENT:
						ht.Add("DefaultDocument", config.DefaultDocument);
						break;

					case FOOTER_ENABLE:
						ht.Add("DocEnableFooter", config.DocEnableFooter);
						break;

					// With footers disabled, the footer file name is not sent. Instead, config is
					// reset to the previous value taken from oldConfig's map.
					case FOOTER_NAME:
						if (config.DocEnableFooter == true)
						{
							ht.Add("DocFooterFile", config.DocFooterFile);
						}
						else
						{
							PluginConfig pc = (PluginConfig) oldConfig;
							config.DocFooterFile = pc.map["DocFooterFile"].ToString();
						}
						break;

					case IIS_READ_PERM:
						ht.Add("IISPermRead", config.IISPermRead);
						break;

					case IIS_WRITE_PERM:
						ht.Add("IISPermWrite", config.IISPermWrite);
						break;

					case IIS_DIR_PERM:
						ht.Add("IISPermDirectoryBrowsing", config.IISPermDirectoryBrowsing);
						break;

					case IIS_EXEC_PERM:
						ht.Add("IISPermExec", config.IISPermExec);
						break;

					// The same .NET and application-protection check as ENABLE_DOTNET, so the rule
					// holds whichever of the two properties changed. A pool change makes AppPoolId
					// be read back after the remote call.
					case IIS_POOL_TYPE:
						if ((config.EnableDotNet == true) && (config.IISApplProtection == 0))
						{
							throw new Exception("Microsoft .NET applications are supported only for dedicated pool sites");
						}
						ht.Add("IISApplProtection", config.IISApplProtection);
						poolchanged = true;
						break;
				}
			}
			// These values are sent on every update regardless of items, so the server can always
			// identify the site, its pool, its anonymous user and its shared-SSL state.
			ht.Add("AnonymousUserName", config.AnonymousUserName);
			ht.Add("AnonymousUserPassword", config.AnonymousUserPassword);
			ht.Add("AppPoolId", config.AppPoolId);
			ht.Add("Index", config.Index);
			ResellerData RD = GetParentResellerData(m_site.OUID);
			ht.Add("ResellerName", RD.Name);
			ht.Add("ResellerOUID", RD.OUID.ID.ToString());
			ht.Add("SiteName", m_site.Name);
			ht.Add("SharedSSLPath", config.SharedSSLPath);
			ht.Add("SharedSSL", config.SharedSSL);
			ht.Add("SharedSSLHost", config.SharedSSLHost);
			// The shared-SSL URL is recomputed from the current host before sending, and may be
			// replaced by the server's value below.
			config.SharedSSLURL = "https://" + config.SharedSSLHost + "/" + m_site.Name;
			ht.Add("SharedSSLURL", config.SharedSSLURL);
			ht.Add("HomeDir", config.HomeDir);

			// Sends the previous shared-SSL host when shared SSL is on without a toggle in this
			// update, or has just been toggled off, so the server can act on the old host.
			if ( (shsslchanged == false) && (config.SharedSSL == true) ||
				((shsslchanged == true) && (config.SharedSSL == false))
				)
			{
				PluginConfig pc = (PluginConfig) oldConfig;
				ht.Add ("OldSharedSSLHostFlag", true);
				ht.Add ("OldSharedSSLHost", pc.map["SharedSSLHost"].ToString());
			}

			// call the remote service
			ArrayList subsList = GetSubDomainsList(config.SubDomainList);
			subsList.Add(config.Index.ToString());

			try
			{
				// Remote failures are rethrown as CatchAllW3SvcException before any read-back,
				// leaving config unchanged by the server.
				m_RemoteObject.UpdateItemsW3SVC(ref ht, ref subsList);
			}
			catch (Exception e)
			{
				throw new CatchAllW3SvcException(e.Message);
			}

			// and update the config on disk
			if (poolchanged == true)
			{
				// Read-backs from the table UpdateItemsW3SVC filled by ref: a new pool id after a
				// protection change, and the final shared-SSL values after a shared-SSL change.
				config.AppPoolId = (string)ht["AppPoolId"];
			}
			if (shsslchanged == true)
			{
				config.SharedSSLURL = (string)ht["SharedSSLURL"];
				config.SharedSSLPath = (string)ht["SharedSSLPath"];
				config.SharedSSLHost = (string)ht["SharedSSLHost"];
			}
			// Only a LogType change notifies the log-file hook, with updateTask false. The hook is
			// skipped when no handler is attached.
			if ((logchanged == true) && (UpdateLogFileName != null))
			{
				UpdateLogFileName(config.Index, false);
			}
		}

		/// <summary>
		/// Start and Stop act on the same list: every subdomain index followed by the main site
		/// index.
		/// </summary>
		public override void Start()
		{
			ActionLog.Info(Localize("MSGID_WVH_29456392"), m_site.Name);
			ArrayList list = GetSubDomainsList(config.SubDomainList);
			list.Add(config.Index.ToString());
			m_RemoteObject.StartW3SVC(ref list);
		}

		public override void Stop()
		{
			ActionLog.Info("Stopping W3SVC for Organization " + m_site.Name);
			ArrayList list = GetSubDomainsList(config.SubDomainList);
			list.Add(config.Index.ToString());
			m_RemoteObject.StopW3SVC(ref list);
		}

		[ExecutionTimeout(ExecutionTimeoutType.Long)]
		public override void Export(string datafolderpath)
		{
			// Each export section has its own try, so one failing part logs a warning and the rest
			// still export. The log schedule is exported only when site logging is on.
			ActionLog.Info("W3svcVirtualServiceComponent :: Export called");
			
			#region Exporting Virtual Directories
			try
			{
				string vdfilepath = string.Format("{0}\\{1}", datafolderpath, c_vd_xml);
				ExportVirtualDirectories(vdfilepath);
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to export virtual directories. Error: {0}", e.Message);
			}
			#endregion
			#region Exporting Subdomains
			try
			{
				string sdfilepath = string.Format("{0}\\{1}", datafolderpath, c_sd_xml);
				ExportSubDomains(sdfilepath);
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to export subdomains. Error: {0}", e.Message);
			}
			#endregion
			#region Exporting Domain Aliases
			try
			{
				string dafilepath = string.Format("{0}\\{1}", datafolderpath, c_da_xml);
				ExportDomainAliases(dafilepath);
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to export domain aliases. Error: {0}", e.Message);
			}
			#endregion
			#region Exporting Log Schedule Settings
			if (config.SiteLogs == true)
			{
				try
				{
					string logscfilepath = string.Format("{0}\\{1}", datafolderpath, c_ls_xml);
					ExportLogScheduleSettings(logscfilepath);
				}
				catch (Exception e)
				{
					ActionLog.Warn("Unable to export log schedule. Error: {0}", e.Message);
				}
			}
			#endregion
			#region Export MimeTypes Settings
			try
			{
				string mtfilepath = string.Format("{0}\\{1}", datafolderpath, c_mt_xml);
				ExportMimeTypes(mtfilepath);
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to export mime types. Error: {0}", e.Message);
			}
			#endregion
			#region Export FileSystem Data (WWWROOT directory)
			try
			{
				// Builds the exclusion list for the wwwroot copy. It holds each user's folder (the
				// user name before '@') and each subdomain folder, so the main copy excludes them.
				// Subdomain folders are copied separately into the subdomains folder.
				VirtualServiceComponentUserData[] vscuarr = GetUserList();
				string[] subarr = config.SubDomainList.Split(',');
				string[] exarr = new string[vscuarr.Length + subarr.Length];
				int k = 0;

				foreach (VirtualServiceComponentUserData vscu in vscuarr)
				{
					exarr[k] = string.Format("{0}\\{1}\\{2}", m_domainfstpath, 
						W3SVCConstants.WWWROOT, vscu.UserName.Split('@')[0]);    
					k = k + 1;
				}

				if (config.SubDomainList != "")
				{
					// Copying needs to be done explicitly else HTML files are not exported
					for(int count = 0 ; count < subarr.Length ; ++count)
					{
						// Removing ".<site name>" from the subdomain's site name leaves its folder
						// name. For example, "blog.example.com" becomes "blog".
						string siteName = m_RemoteObject.GetSiteName(Convert.ToInt32(subarr[count])).Replace("." + m_site.Name, "");
						string subdomainpath = string.Format("{0}\\{1}\\{2}", m_domainfstpath, W3SVCConstants.WWWROOT, siteName);
						string subdomaindestpath = string.Format("{0}\\{1}\\{2}", datafolderpath, c_subdomain_fs, siteName);
						m_eblib_RemoteObject.RecursiveDirectoryCopy(subdomainpath, subdomaindestpath, null);
						exarr[k] = subdomainpath;
						k = k + 1;
					}
				}

				string srcpath = string.Format("{0}\\{1}", m_domainfstpath, W3SVCConstants.WWWROOT);
				string destpath = string.Format("{0}\\{1}", datafolderpath, c_fs);
				
				m_eblib_RemoteObject.RecursiveDirectoryCopy(srcpath, destpath, exarr);
			}
			catch (Exception e)
			{
				ActionLog.Warn("Unable to export file system data. Error: {0}", e.Message);
			}
			#endregion
			#region Export the SSL Certificate


			// Certificates are exported only when the site has at least one. The instance is
			// addressed as "w3svc/<index>" on the host named by the first label of the registry
			// ServerFQDN value.
			AllCerts = SSLEnumerateCertificateForSite();

			 
					if(AllCerts.Count > 0)
					{
					

						string certfile = string.Format("{0}\\{1}", datafolderpath, "certbkp.pfx");

						string InstName = "w3svc/" + config.Index;
						string MachineName = Minonex.Lib.Backend.RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine, "Software\\Minonex\\WEBppliance", "ServerFQDN");
						string[] servername = MachineName.Split('.');

						CERTOBJLib.IISCertObjClass objIIS = new CERTOBJLib.IISCertObjClass();
						objIIS.InstanceName = InstName;
						objIIS.ServerName = servername[0];
						try
						{
							objIIS.Export(certfile,"<certificate-backup-password>",true,false,false);
						}
						catch (Exception e)
						{
							ActionLog.Warn("Unable to export SSL Certificate. Error: {0}", e.Message);
						}
					}

			#endregion
		}

		[ExecutionTimeout(ExecutionTimeoutType.Long)]
		public override void Import(string datafolderpath)
		{
			// Import order matters. Files are copied first, then virtual directories, subdomains
			// (which copy their own content), aliases, log schedule, MIME types and config. The
			// certificate comes last. Each step logs and continues on failure, except that a
			// failed certificate import ends the method.
			ActionLog.Info("W3svcVirtualServiceComponent :: Import called");
			#region Import FileSystem Data (WWWROOT directory)
			try
			{
				string srcpath = string.Format("{0}\\{1}", datafolderpath, c_fs);
				string destpath = string.Format("{0}\\{1}", m_domainfstpath, W3SVCConstants.WWWROOT);
				// No exclusions here. The export kept user and subdomain folders out of c_fs, and
				// ImportSubDomains restores subdomain folders itself.
				m_eblib_RemoteObject.RecursiveDirectoryCopy(srcpath, destpath, null);
			}
			catch (Exception e)
			{
				string errmsg = "Unable to import file system data. Error: " + e.Message;
				ActionLog.Warn(errmsg, e.Message);
			}
			#endregion
			#region Importing Virtual Directories
			try
			{
				string vdfilepath = string.Format("{0}\\{1}", datafolderpath, c_vd_xml);
				ImportVirtualDirectories(vdfilepath);
			}
			catch (Exception e)
			{
				string errmsg = "Unable to import virtual directories. Error: " + e.Message;
				ActionLog.Warn(errmsg, e.Message);
			}
			#endregion
			#region Importing Subdomains
			try
			{
				string sdfilepath = string.Format("{0}\\{1}", datafolderpath, c_sd_xml);
				ImportSubDomains(sdfilepath, datafolderpath);
			}
			catch (Exception e)
			{
				string errmsg = "Unable to import subdomains. Error: " + e.Message;
				ActionLog.Warn(errmsg, e.Message);
			}
			#endregion
			#region Importing Domain Aliases
			try
			{
				string dafilepath = string.Format("{0}\\{1}", datafolderpath, c_da_xml);
				ImportDomainAliases(dafilepath);
			}
			catch (Exception e)
			{
				string errmsg = "Unable to import domain aliases. Error: " + e.Message;
				ActionLog.Warn(errmsg, e.Message);
			}
			#endregion
			#region Importing Log Schedule Settings
			// Mirrors Export: log settings are read only when site logging is on, so a folder with
			// no log file is not touched.
			if (config.SiteLogs == true)
			{
				try
				{
					string logscfilepath = string.Format("{0}\\{1}", datafolderpath, c_ls_xml);
					ImportLogScheduleSettings(logscfilepath);
				}
				catch (Exception e)
				{
					string errmsg = "Unable to import log schedule. Error: " + e.Message;
					ActionLog.Warn(errmsg, e.Message);
				}
			}
			#endregion
			#region Import MimeType 
			try
			{
				string mtfilepath = string.Format("{0}\\{1}", datafolderpath, c_mt_xml);
				ImportMimeTypes(mtfilepath);
			}
			catch (Exception e)
			{
				string errmsg = "Unable to import mime types. Error: " + e.Message;
				ActionLog.Warn(errmsg, e.Message);
			}
			#endregion
			#region Import Config Properties
			try
			{
				ImportConfig();
			}
			catch (Exception e)
			{
				string errmsg = "Unable to import config properties. Error: " + e.Message;
				ActionLog.Warn(errmsg, e.Message);
			}
			#endregion
			#region Import SSL Certificate

			string certfile = string.Format("{0}\\{1}", datafolderpath, "certbkp.pfx");
			
			// The certificate step runs only when the PFX file is present. After a successful
			// import, the certificate's KeyId is assigned to the site and SSL is required.
			if (System.IO.File.Exists(certfile) == true)
			{


				string InstName = "w3svc/" + config.Index;
				string MachineName = Minonex.Lib.Backend.RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine, "Software\\Minonex\\WEBppliance", "ServerFQDN");
				string[] servername = MachineName.Split('.');

				CERTOBJLib.IISCertObjClass objIIS = new CERTOBJLib.IISCertObjClass();
				objIIS.InstanceName = InstName;
				objIIS.ServerName = servername[0];
				try
				{
					objIIS.Import(certfile, "<certificate-backup-password>", true, true);
				}
				catch (Exception e)
				{
					ActionLog.Warn("Unable to import SSL Certificate. Error: {0}", e.Message);
					// Returning here skips the certificate assignment and the SSL flag, because
					// there is no imported certificate to use.
					return;
				}

				Hashtable getCertInfo = (Hashtable)SSLGetSiteCertInfo();
				SSLAssignCertificateToSite((byte[])getCertInfo["KeyId"]);
				SetRequiresSSLFlag(true);
			}
			

			#endregion
		}
		#endregion

		#region remote methods
		[SvcMethod(UpdateMode.Full)]
			public EDictionary ListVirtualDirectory(string curdir)
		{
			// get the virtual directories
			ArrayList list = m_RemoteObject.ListVirtualDirectory(
				config.Index, curdir, m_domainfstpath);
			// Turns the remote list of virtual directory names under curdir into a table keyed by
			// position 0 to n-1. RecursiveVirtualDirectoryList iterates that table's values.
			Hashtable ht = new Hashtable(list.Count);

			// convert an arraylist into a hashtable
			for (int i = 0 ; i < list.Count ; ++i)
			{
				ht.Add(i, list[i]);
			}
			return ht;
		}

		[SvcMethod(UpdateMode.Full)]
			public string GetVirtualDirectoryPath(string parentpath, string name)
		
		{
			// Asks the server for the directory's physical path, rejects any path not under the
			// site home directory (compared case-insensitively), and returns it relative to the
			// home directory. For example, home "D:\h\site" and path "D:\h\site\wwwroot\app" give
			// "\wwwroot\app". A path equal to home gives "\".
			string path = m_RemoteObject.GetVirtualDirectoryPath(config.Index, parentpath, name);

			if ( path.ToUpper().StartsWith(m_domainfstpath.ToUpper()) == false)
			{
				throw new Exception();
			}

			path = path.Remove(0, m_domainfstpath.Length);

			if (path == "")
			{
				path = @"\";
			}

			return path;
		}

		[SvcMethod(UpdateMode.Full)]
			public VirtualDirectoryInfo GetVirtualDirectory(string parentpath, string name)
		{
			// The home directory stored in the result is the relative path, so Import can recreate
			// the directory through CreateVirtualDirectory under a different home directory.
			string path = GetVirtualDirectoryPath(parentpath, name);
			VirtualDirectoryInfo vdi = new VirtualDirectoryInfo();
			vdi.Name = name;
			vdi.HomeDir = path;
			vdi.ParentPath = parentpath;
			return vdi;
		}

		private string FormatPath(string path)
		{
			// Normalises user input to a relative Windows path. For example, "/docs/a" becomes
			// "docs\a" and "\\x" becomes "x".
			path = path.Replace("/", @"\");
			path = path.TrimStart(new char[1] {'\\'});
			return path;
		}

		private string CombineWithHomeDir(string path)
		{
			// Joins the relative path to the home directory, and throws when the fully resolved
			// result is neither the home directory nor inside it. For example, "..\other" resolves
			// outside and is rejected, while "wwwroot\a" passes. The unresolved joined string is
			// what gets returned.
			string combined = m_domainfstpath + @"\" + path;
			string basePath = Path.GetFullPath(m_domainfstpath).TrimEnd(new char[1] {'\\'});
			string fullPath = Path.GetFullPath(combined).TrimEnd(new char[1] {'\\'});
			if (String.Compare(fullPath, basePath, true) != 0 &&
				!fullPath.ToUpper().StartsWith(basePath.ToUpper() + Path.DirectorySeparatorChar))
			{
				throw new CatchAllW3SvcException(Localize("MSGID_WVH_1A0BCDD1"));
			}
			return combined;
		}

		private void ManageDNSRecords(string zone, string host, string ipaddress, bool bAdd)
		{
			// Reverse DNS is updated only when both ReverseDNS is set and the site is IP-based.
			// Each DNS provider present is called in turn, the msdns import first and then the
			// hook.
			bool bUpdateReverse = config.ReverseDNS;

			if (config.IpBased == false)
			{
				bUpdateReverse = false;
			}

			try
			{
				if (bAdd)
				{
					if (AddHostRecord != null)
					{
						AddHostRecord(zone, host, ipaddress, bUpdateReverse);
					}
					if (HookAddHostRecord != null)
					{
						HookAddHostRecord(zone, host, ipaddress, bUpdateReverse);
					}
				}
				else
				{
					if (DeleteHostRecord != null)
					{
						DeleteHostRecord(zone, host, ipaddress);
					}
					if (HookDeleteHostRecord != null)
					{
						HookDeleteHostRecord(zone, host, ipaddress);
					}
				}
			}
			catch
			{
				// Any DNS failure is logged as a warning and swallowed, so callers such as
				// Provision and CreateSubDomain never fail because of DNS.
				ActionLog.Warn(Localize("MSGID_WVH_DA82F58"));
			}
		}

		/// <summary>
		/// Adds or removes a whole DNS zone through whichever providers are present. Failures are
		/// only logged, as in ManageDNSRecords.
		/// </summary>
		private void ManageDNSZones(string zonename, bool bAdd)
		{
			try
			{
				if (bAdd)
				{
					if (AddNewZone != null)
					{
						AddNewZone(zonename);
					}
					if (HookAddNewZone != null)
					{
						HookAddNewZone(zonename);
					}
				}
				else
				{
					if (RemoveZone != null)
					{
						RemoveZone(zonename);
					}
					if (HookRemoveZone != null)
					{
						HookRemoveZone(zonename);
					}
				}
			}
			catch
			{
				ActionLog.Warn(Localize("MSGID_WVH_36DEAC38"));
			}
		}
		[SvcMethod(UpdateMode.Full)]
			public void SetVirtualDirectoryPath(string name, string path)
		{
			// The target is normalised and confined to the home directory before the server is
			// asked to repoint the directory. CreateVirtualDirectory follows the same steps.
			path = FormatPath(path);
			m_RemoteObject.SetVirtualDirectoryPath(
				config.Index, name, m_domainfstpath, CombineWithHomeDir(path));
		}

		[SvcMethod(UpdateMode.Full)]
			public string GetViewLogUrl()
		{
			// If we couldn't find the export called GetFMW3SVCURL, we return a blank string
			if (GetFMW3SVCURL == null)
			{
				return "";
			}

			return GetFMW3SVCURL("WEBLOGFOLDER");
		}

		[SvcMethod(UpdateMode.Full)]
			public void CreateVirtualDirectory(string parentpath, string name, string path)
		{
			path = FormatPath(path);
			m_RemoteObject.CreateVirtualDirectory(config.Index, parentpath, name, 
				m_domainfstpath, CombineWithHomeDir(path));
		}

		[SvcMethod(UpdateMode.Full)]
			public void RemoveVirtualDirectory(string parentpath, string name)
		{
			m_RemoteObject.RemoveVirtualDirectory(config.Index, parentpath, name);
		}

		// host headers
		private bool IsValidPort(string sport)
		{
			// Accepts ports 1 to 65535. A null string converts to 0 and is rejected, while
			// non-numeric text makes Convert.ToInt32 throw.
			int port = Convert.ToInt32(sport);
			if ((port < 1) || (port > 65535))
				return false;
			return true;
		}

		[SvcMethod(UpdateMode.Full)]
			public void AddHostHeader(Minonex.Lib.WVH.EDictionary data)
		{
			ActionLog.Info(Localize("MSGID_WVH_2A16788A"), m_site.Name);
			// The dictionary is mapped onto a HostHeaderInfo, which supplies the port and host
			// name for the binding.
			HostHeaderInfo hhinfo = (HostHeaderInfo) EDictionary.EDictionary2Class(data, new HostHeaderInfo());
			if (!IsValidPort(hhinfo.Port))
			{
				throw new CatchAllW3SvcException(Localize("MSGID_WVH_35C746A5"));
			}

			string str = m_siteip + ":" + hhinfo.Port + ":" + hhinfo.Name;

			try
			{
				m_RemoteObject.AddHostHeader(config.Index, m_siteip, str);
			}
			catch (Exception e)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_2D3602E4"), m_site.Name));
				throw new CatchAllW3SvcException(e.Message);
			}
		
			// DNS is set up only after the binding succeeds: a zone for the alias and an apex
			// record pointing at the site IP.
			ManageDNSZones(hhinfo.Name, true);
			ManageDNSRecords(hhinfo.Name, "", m_siteip, true);
		}


		[SvcMethod(UpdateMode.Full)]
			public void EditHostHeader(Minonex.Lib.WVH.EDictionary olddata, Minonex.Lib.WVH.EDictionary newdata)
		{
			ActionLog.Info(string.Format(Localize("MSGID_WVH_2C71095"), m_site.Name));

			HostHeaderInfo oldhhinfo = (HostHeaderInfo) EDictionary.EDictionary2Class(olddata, new HostHeaderInfo());
			HostHeaderInfo newhhinfo = (HostHeaderInfo) EDictionary.EDictionary2Class(newdata, new HostHeaderInfo());

			if (!IsValidPort(newhhinfo.Port))
			{
				throw new CatchAllW3SvcException(Localize("MSGID_WVH_35C746A5"));
			}

			string oldname = m_siteip + ":" + oldhhinfo.Port + ":" + oldhhinfo.Name;
			string newname = m_siteip + ":" + newhhinfo.Port + ":" + newhhinfo.Name;
			
			// An edit that produces the same binding string returns without calling the server.
			// Edits do not touch DNS.
			if (oldname == newname)
				return;

			try
			{
				m_RemoteObject.EditHostHeader(config.Index, m_siteip, oldname, newname);
			}
			catch (Exception e)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_201F940D"), m_site.Name));
				throw new CatchAllW3SvcException(e.Message);
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public void RemoveHostHeader(Minonex.Lib.WVH.EDictionary data)
		{
			ActionLog.Info("Removing Hostheader for Organization " + m_site.Name);

			HostHeaderInfo hhinfo = (HostHeaderInfo) EDictionary.EDictionary2Class(data, new HostHeaderInfo());
			string str = m_siteip + ":" + hhinfo.Port + ":" + hhinfo.Name;

			try
			{
				m_RemoteObject.RemoveHostHeader(config.Index, m_siteip, str);
			}
			catch(Exception e)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_2A55CD01"),m_site.Name));
				throw new CatchAllW3SvcException(e.Message);
			}

			// The alias zone is removed only when the optional flag import exists and says full
			// zones are allowed. Otherwise DNS is left as it is.
			if (AllowSubdomainsOnly != null)
			{
				if (DNS_AllowSubdomainsOnly == false)
				{
					ManageDNSZones(hhinfo.Name, false);
				}
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary ListHostHeader()
		{
			ArrayList list = null;
			Hashtable ht = new Hashtable();
			try
			{
				// Each remote binding string is parsed by HostHeaderInfo and stored under its
				// position. Callers read entries by index 0 to Count-1.
				list = m_RemoteObject.ListHostHeader(config.Index, m_siteip);

				for (int i=0; i < list.Count; ++i)
				{
					HostHeaderInfo hhinfo = new HostHeaderInfo((string)list[i]);
					ht.Add(i, hhinfo);
				}
			}
			catch(Exception e)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_238D5990"),m_site.Name));
				throw new CatchAllW3SvcException(e.Message);
			}
			return ht;
		}

		// handle mime type
		[SvcMethod(UpdateMode.Full)]
			public void AddMimeType(Minonex.Lib.WVH.EDictionary data)
		{
			ActionLog.Info("Adding MimeType for an Organization");

			MimeTypeInfo mt = (MimeTypeInfo) EDictionary.EDictionary2Class(data, new MimeTypeInfo());

			try
			{
				// Extensions are stored with a leading dot, so "htm" and ".htm" produce the same
				// mapping. RemoveMimeType passes the extension unchanged.
				if (mt.Extension.StartsWith(".") == false)
				{
					m_RemoteObject.AddMimeMap("." + mt.Extension, mt.Mimetype, config.Index);
				}
				else
				{
					m_RemoteObject.AddMimeMap(mt.Extension, mt.Mimetype, config.Index);
				}
			}
			catch(Exception e)
			{
				ActionLog.Err("Adding Mime Type for Organization " + m_site.Name + " Failed");
				throw new CatchAllW3SvcException(e.Message);
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public void RemoveMimeType(Minonex.Lib.WVH.EDictionary data)
		{
			MimeTypeInfo mt = (MimeTypeInfo) EDictionary.EDictionary2Class(data, new MimeTypeInfo());
			try
			{
				m_RemoteObject.RemoveMimeMap(
					mt.Extension, mt.Mimetype, 
					config.Index);
			}
			catch (Exception e)
			{
				ActionLog.Err("Removing MimeType for Organization " + m_site.Name + " Failed");
				throw new CatchAllW3SvcException(e.Message);
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary ListMimeType()
		{
			ActionLog.Info("Listing MimeType of an Organization");

			Hashtable ht = new Hashtable();
			try
			{
				PropertyValueCollection pvc = m_RemoteObject.ListMimeMap(config.Index);
				int count = 0;
				foreach (IISMimeType el in pvc)
				{
					// MimeTypeInfo is built from "extension,mimetype", the same comma form its
					// constructor takes.
					MimeTypeInfo mt = new MimeTypeInfo(el.Extension + ',' + el.MimeType);
					ht.Add(count, mt);
					count = count + 1;
				}	
			}
			catch(Exception e)
			{
				ActionLog.Err("Listing MIMEType for Organization " + m_site.Name + " Failed");
				throw new CatchAllW3SvcException(e.Message);
			}
			return ht;
		}

		private string MapErrorCode(string errorcode)
		{
			// Normalises an error code to "status,substatus". For example, "404" becomes "404,*",
			// "404,2" stays, and "404,2,extra" becomes "404,2".
			string[] errcarr = errorcode.Split(',');
			string ActualErrCode;

			if (errcarr.Length == 1)
			{
				ActualErrCode = errorcode + ",*";
			}
			else
			{
				ActualErrCode = errcarr[0] + ',' + errcarr[1];
			}

			return ActualErrCode;
		}
		
		[SvcMethod(UpdateMode.Full)]
			public EDictionary ListCustomErrors()
		{
			ArrayList list = m_RemoteObject.ListCustomErrors(config.Index);
			Hashtable ht = new Hashtable();
			int count = 0;

			foreach (string el in list)
			{
				CustomErrorInfo cerr = new CustomErrorInfo(el);
				ht.Add(count, cerr);
				count = count + 1;
			}

			return ht;
		}

		[SvcMethod(UpdateMode.Full)]
			public void SetCustomError(string ErrorCode, string MessageType, string Path)
		{
			// MessageType selects the action. FILE points the error at a file under the home
			// directory, URL points it at a site-relative URL, and any other value removes the
			// custom error.
			switch(MessageType)
			{
				case "FILE":
					Path = FormatPath(Path);
					Hashtable ht = new Hashtable();
					ht.Add("pooltype",config.IISApplProtection);
					ResellerData RD = GetParentResellerData(m_site.OUID);
					ht.Add("ResellerName", RD.Name);
					string errormessage = m_RemoteObject.GetCustomError(config.Index, ErrorCode);
					// Skips the update when the current entry already points at this path. The
					// offset skips the error code, the message type and two separators; for
					// example, with "404" and "FILE" it skips 9 characters.
					if(errormessage.Substring(ErrorCode.Length+MessageType.Length+2).StartsWith(Path))
						break;
					// The file path is confined to the home directory before it is sent. The pool
					// type and reseller name go along in ht.
					Path = CombineWithHomeDir(Path);
					m_RemoteObject.SetCustomErrorFile(config.Index, MapErrorCode(ErrorCode), Path, m_domainfstpath, ref ht);
					break;

				case "URL":
					// URL targets always start with "/". For example, "err/404.htm" becomes
					// "/err/404.htm".
					string TempPath = Path;
					if (TempPath.StartsWith("/") == false)
					{
						TempPath = "/" + TempPath;
					}
					m_RemoteObject.SetCustomErrorURL(config.Index, MapErrorCode(ErrorCode), TempPath, m_domainfstpath);
					break;

				default:
					m_RemoteObject.RemoveCustomError(config.Index, MapErrorCode(ErrorCode));
					break;
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary GetCustomError(string ErrorCode)
		{
			// A path under the home directory is returned relative to it, without the separator
			// after the home prefix. For example, "D:\h\site\errors\404.htm" becomes
			// "errors\404.htm".
			string error = m_RemoteObject.GetCustomError(config.Index, MapErrorCode(ErrorCode));
			CustomErrorInfo cerr = new CustomErrorInfo(error);
			if ( cerr.m_Path.ToUpper().StartsWith(m_domainfstpath.ToUpper()) == true)
			{
				cerr.m_Path = cerr.m_Path.Remove(0, m_domainfstpath.Length + 1); 
			}
			return EDictionary.Class2EDictionary(cerr);
		}

		[SvcMethod(UpdateMode.Full)]
			public void UploadCustomErrorFile(byte[] Buffer, string filename)
		{
			ActionLog.Info(Localize("MSGID_WVH_C076B08"),m_site.Name);
			// An empty name and names failing CheckPathName are rejected. The file is written into
			// CustomErrorFiles under HomeDir, reached as a UNC path on the component's server.
			if (filename == "")
			{
				throw new CatchAllW3SvcException(Localize("MSGID_WVH_29C83D61"));
			}

			if (CheckPathName(filename) == false)
			{
				throw new CatchAllW3SvcException(Localize("MSGID_WVH_1A0BCDD1"));
			}

			string path = @"\\" + m_server + @"\" + config.HomeDir + @"\" + "CustomErrorFiles";
			m_eblib_RemoteObject.CreateCustomErrorFile(
				path, filename, Buffer);
		}

		private bool CheckPathName(string pathName)
		{
			// Rejects names containing "..\" or "../" anywhere, or any of * ? " < > |, after
			// trimming surrounding whitespace.
			pathName = pathName.Trim();
			string strCheck = @"..\";
			if ( pathName.LastIndexOf(strCheck) != -1 ) return false;

			strCheck = "../";
			if ( pathName.LastIndexOf(strCheck) != -1 ) return false;
			// Check the path name for any restricted characters.
			System.Text.RegularExpressions.Regex regexp = new System.Text.RegularExpressions.Regex("[*?\"<>|]");
			if (regexp.Match(pathName).Success) return false;
			return true;
		}

		// logging
		[SvcMethod(UpdateMode.Full)]
			public void SetLogSchedule(int intSiteIndex, int intLogFilePeriod, int intFileSize)
		{
			// The index must be the main site or one of its subdomains, so callers cannot
			// reschedule sites of other customers.
			if (intSiteIndex != config.Index && !GetSubDomainsList(config.SubDomainList).Contains(intSiteIndex.ToString()))
				throw new CatchAllW3SvcException("Site " + intSiteIndex + " does not belong to " + m_site.Name);
			string strSite = m_w3svcPath + '/' + intSiteIndex.ToString();
			Hashtable nvp = new Hashtable();
			nvp.Add("LogFilePeriod", intLogFilePeriod);
			// The size is given in megabytes and stored in bytes. For example, 10 becomes
			// 10485760. GetLogFileSize converts back.
			nvp.Add("LogFileTruncateSize", (intFileSize * 1048576));
			
			m_eblib_RemoteObject.SetMetaProperties(strSite, nvp);

			// After the metabase change, the log-file hook is told to update its task for this
			// index, when a handler is attached.
			if (UpdateLogFileName != null)
			{
				UpdateLogFileName(intSiteIndex, true);
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public int GetLogSchedule(int intSiteIndex)
		{
			string strSite = m_w3svcPath + '/' + intSiteIndex.ToString();
			// Reads the raw LogFilePeriod metabase value for any index. No ownership check is made
			// here.
			int LogFilePeriod = (int)m_eblib_RemoteObject.GetProperty(strSite,"LogFilePeriod");

			return LogFilePeriod;
		}

		[SvcMethod(UpdateMode.Full)]
			public int GetLogFileSize(int intSiteIndex)
		{
			string strSite = m_w3svcPath + '/' + intSiteIndex.ToString();
			int LogFileTruncateSize = (int)m_eblib_RemoteObject.GetProperty(strSite,"LogFileTruncateSize");
			// Bytes back to whole megabytes by integer division. For example, 15728640 gives 15,
			// and any remainder below 1 MB is dropped.
			LogFileTruncateSize = LogFileTruncateSize / 1048576;

			return LogFileTruncateSize;
		}

		[SvcMethod(UpdateMode.Full)]
			public string GetSiteName()
		{
			return m_site.Name;
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary GetSubDomainInfo(string MetaId)
		{
			ActionLog.Info(Localize("MSGID_WVH_1D3FD560"), m_site.Name);
			SubDomainInfo siteinfo = new SubDomainInfo();
			
			try
			{
				siteinfo.MetaIndex = MetaId;
				// The subdomain's name is its ServerComment, and its home directory is its root
				// Path with the site home prefix removed.
				string siteInfoPath = m_w3svcPath + '/' + MetaId;
				string rootInfoPath = siteInfoPath + '/' + "root";
				siteinfo.Name = (string) m_eblib_RemoteObject.GetProperty(siteInfoPath,"ServerComment");
				string path = (string) m_eblib_RemoteObject.GetProperty(rootInfoPath,"Path");
				siteinfo.HomeDir = path.Remove(0, m_domainfstpath.Length);
			}
			catch(Exception e)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_95CC236"),m_site.Name));
				throw new CatchAllW3SvcException(e.Message);
			}

			return EDictionary.Class2EDictionary(siteinfo);
		}

		[SvcMethod(UpdateMode.Full)]
			public void EditSubDomain(Minonex.Lib.WVH.EDictionary data)
		{
			SubDomainInfo subinfo = (SubDomainInfo) EDictionary.EDictionary2Class(data, new SubDomainInfo());
			// Only indices in SubDomainList can be edited. Any failure inside the try, including a
			// missing directory, is rethrown as CatchAllW3SvcException.
			if (!GetSubDomainsList(config.SubDomainList).Contains(subinfo.MetaIndex))
				throw new InvalidSubDomainException("Invalid index specified for the subdomain : " + subinfo.MetaIndex);

			try
			{
				// HomeDir is made relative with backslashes, as FormatPath does, then checked for
				// ".." segments and reserved characters.
				subinfo.HomeDir = subinfo.HomeDir.Replace("/", @"\");
				subinfo.HomeDir = subinfo.HomeDir.TrimStart(new char[1] {'\\'});
				if (CheckPathName(subinfo.HomeDir) == false)
				{
					throw new Exception(string.Format(Localize("MSGID_WVH_14164C2F"), subinfo.HomeDir));
				}
				
				string str = m_domainfstpath + '\\' + subinfo.HomeDir;
				str = str.Replace(@"\\", @"\");
				string path = str;
				path = path.Replace(@"\\", @"\");
				
				// The new home directory must already exist on the server. The method does not
				// create it.
				if ((m_eblib_RemoteObject.ExistsDir(path)) == false)
				{
					throw new Minonex.WVH.DirectoryMissingException(subinfo.HomeDir);
				}
				
				string subrootpath = m_w3svcPath + '/' + subinfo.MetaIndex + '/' + "root";

				str = str.Replace(@"\\", @"\");
				// Sets the subdomain root's Path, then repoints every virtual directory under that
				// root to a folder of the same name inside the new home. For example, vd "img"
				// goes to "<new home>\img".
				m_eblib_RemoteObject.SetProperty(subrootpath, "Path", str);
				
				ArrayList vdlist = m_eblib_RemoteObject.ListVirtualDir(subrootpath, "KeyType", "IIsWebVirtualDir");
				
				foreach (string vd in vdlist)
				{
					string tmppath = str + '\\' + vd;
					tmppath = tmppath.Replace(@"\\", @"\");
					string vdpath = m_w3svcPath + '/' + subinfo.MetaIndex + '/' + "root" + '/' + vd;
					m_eblib_RemoteObject.SetProperty(vdpath, "Path", tmppath);
				}
			}
			catch(Exception e)
			{
				throw new CatchAllW3SvcException(e.Message);
			}
		}

		// sub domain management

		private ArrayList GetSubDomainsList(string subdomainlist)
		{
			// Splits the stored index list into strings. An empty list gives an empty ArrayList
			// rather than one empty entry. Start, Stop and UpdateItems add the main index to the
			// result.
			ArrayList siteidlist = new ArrayList();
			if (subdomainlist != "")
			{
				string[] siteids = subdomainlist.Split(',');
				for(int i = 0; i < siteids.Length; ++i)
				{
					siteidlist.Add(siteids[i]);
				}
			}
			return siteidlist;
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary ListSubDomains()
		{
			// The server returns one "index,name" string per subdomain, and each is split into
			// MetaIndex and Name.
			ArrayList sdlist = m_RemoteObject.ListSubDomains(config.SubDomainList);
			Hashtable ht = new Hashtable(sdlist.Count);
			
			for (int i = 0 ; i < sdlist.Count ; i++)
			{
				SubDomainInfo si = new SubDomainInfo();
				string[] sinfo = ((string)sdlist[i]).Split(',');
				si.MetaIndex = sinfo[0];
				si.Name = sinfo[1];
				ht.Add(i, si);
			}
			return ht;
		}

		// New sub domains are added under the ROOT node of the metabase.
		[SvcMethod(UpdateMode.Full)]
			public void CreateSubDomain(Minonex.Lib.WVH.EDictionary data)
		{
			SubDomainInfo si=null;
			// A MaxSubDomains of -1 means no limit. Otherwise creation is allowed only while the
			// current count is below the maximum.
			if ((config.CurrentSubDomainCount < config.MaxSubDomains) || (config.MaxSubDomains == -1))
			{
				si = (SubDomainInfo) EDictionary.EDictionary2Class(data, new SubDomainInfo());
				string temp = si.Name + '.' + m_site.Name;
				try
				{
					// The full name is the label plus "." plus the site name. When validation
					// fails, names longer than 63 characters report a length error and any other
					// failure reports an invalid name.
					Lib.WVH.Validator.ValidateFQDN(temp);
				}
				catch
				{
					if (temp.Length > 63)
					{
						throw new ValidationDomainLengthException(temp.Length);
					}
					else 
					{
						throw new InvalidSubDomainException("Invalid Name specified for the subdomain : " + si.Name); 
					}
				}

				// When CheckSubDomain returns false, the name is reported as a duplicate and
				// nothing is provisioned.
				if (!CheckSubDomain(temp))
				{
					throw new DuplicateSubDomainsException(si.Name);
				}

				Hashtable ht = new Hashtable();
				// A subdomain inherits the main site's settings, anonymous user, pool and IP. Its
				// home directory is wwwroot\<label> under the site home.
				Config2Hashtable(ref ht);
				// fill the properties
				ht.Add("SiteName", temp);
				ht.Add("AnonymousUserName", config.AnonymousUserName);
				ht.Add("AnonymousUserPassword", config.AnonymousUserPassword);
				ht.Add("HomeDir", m_domainfstpath + '\\' + W3SVCConstants.WWWROOT + '\\' + si.Name);
				ht.Add("IPBased", config.IpBased);
				ht.Add("IPAddress" , m_siteip);
				ht.Add("AppPoolId", config.AppPoolId);
				ht.Add("IsNASbased", m_IsNASbased);

				// The server returns the new site's metabase index in ht["Index"] by ref. That
				// index is what SubDomainList stores.
				m_RemoteObject.ProvisionW3SVCsubdomain(ref ht);
				
				int metaid = (int)ht["Index"];

				// Appends the index to the comma list without a leading comma. For example, ""
				// becomes "12", and "12" becomes "12,15".
				if (config.SubDomainList == "")
					config.SubDomainList = metaid.ToString();
				else
					config.SubDomainList = config.SubDomainList + "," + metaid.ToString();

				config.CurrentSubDomainCount = config.CurrentSubDomainCount + 1;

				if(AddedSubDomain != null)
				AddedSubDomain(metaid);

				// DNS follows provisioning: a zone for the subdomain, plus an apex record and a
				// www record pointing at the site IP.
				ManageDNSZones(temp, true);
				ManageDNSRecords(temp, "", m_siteip,true);
				ManageDNSRecords(temp, "www", m_siteip,true);

			}
			else
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_384CAEB8"), m_site.Name));
				throw new Minonex.WVH.SubDomainQuotaExceededException("");
			}
		}

		private bool CheckDomainAliasForSubDomain(string SubDomain)
		{
			// Returns true when any existing host header name equals SubDomain exactly,
			// case-sensitively.
			Hashtable ht = (Hashtable)ListHostHeader();
			for (int i = 0 ; i < ht.Count ; i++)
			{
				HostHeaderInfo info = (HostHeaderInfo)ht[i];
				if (info.Name.Equals(SubDomain))
				{
					return true;
				}
			}
			return false;
		}
		
		// Sub domains live under the ROOT node, so deleting the site also removes that node.
		[SvcMethod(UpdateMode.Full)]
			public void DeleteSubDomain(string metaid)
		{
			// Unknown indices are rejected before anything changes. The stats event fires before
			// the site is deleted.
			if (!GetSubDomainsList(config.SubDomainList).Contains(metaid))
				throw new InvalidSubDomainException("Invalid index specified for the subdomain : " + metaid);
			if (DeletedSubDomain != null)
			{
				DeletedSubDomain(Convert.ToInt32(metaid));
			}

			string sitepath = m_w3svcPath + '/' + metaid;
			// The name is read before deletion because afterwards the node no longer exists. It is
			// needed to drop the DNS zone.
			string temp = (string) m_eblib_RemoteObject.GetProperty(sitepath,"ServerComment");
			m_RemoteObject.DeleteSubDomain(metaid);
			
			// Manage the subdomain list
			ArrayList siteidlist = GetSubDomainsList(config.SubDomainList);
			// Rebuilds the list without metaid. For example, deleting "15" from "12,15,20" builds
			// ",12,20", which becomes "12,20" after removing the first character.
			string finalSubDomainList = "";
			for (int i=0; i < siteidlist.Count; ++i)
			{
				string tempSubDomain = (string)siteidlist[i];
				if (tempSubDomain != metaid)
				{
					finalSubDomainList = finalSubDomainList + ',' + tempSubDomain;	
				}
			}
			if (finalSubDomainList == "")
			{
				config.SubDomainList = finalSubDomainList;
			}
			else
			{
				config.SubDomainList = finalSubDomainList.Substring(1);
			}
			config.CurrentSubDomainCount = config.CurrentSubDomainCount - 1;
			ManageDNSZones(temp, false);
		}

		private void SSLInstallDefaultCertificate()
		{
			// Subject fields for the self-generated default certificate. The organisation is the
			// site's display name, the common name is the site name, and the email is the site
			// contact.
			Hashtable ReqProps = new Hashtable();
			// fill the properties
			ReqProps.Add("C", "En");
			ReqProps.Add("ST", "CA");
			ReqProps.Add("L", "SunnyVale");
			ReqProps.Add("O", m_site.DisplayName);
			ReqProps.Add("OU", "IT");
			ReqProps.Add("CN", m_site.Name);
			ReqProps.Add("emailAddress", m_site.ContactEmail);

			try
			{
				// On success the site requires SSL, the certificate counts as not third-party, and
				// both URLs switch to https. Any failure is logged and replaced by a generic
				// localized exception.
				m_sslBackend.AssignOpenSSLDefaultCertificate(config.Index, config.HomeDir, ReqProps,m_siteip);
				m_sslBackend.SetRequiresSSLFlag(true, m_site.Name, config.Index);
				config.ThirdyPartySSLCertificateInstalled = false;
				config.URL = "https://" + m_site.Name;
				config.PreviewURL = "https://" + m_siteip;
			}
			catch(Exception e)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_16AA9AF5"), m_site.Name, e.Message));
				throw new System.Exception(Localize("MSGID_WVH_186B0980"));
			}
		}

		private void SSLUninstallDefaultCertificate()
		{
			// A third-party certificate is left in place. Only the default certificate is removed,
			// after which SSL is no longer required and the URLs return to http.
			if (config.ThirdyPartySSLCertificateInstalled == false)
			{
				m_sslBackend.SSLUninstallDefaultCertificate(config.Index);
				m_sslBackend.SetRequiresSSLFlag(false, m_site.Name, config.Index);
				config.URL = "http://" + m_site.Name;
				config.PreviewURL = "http://" + m_siteip;
			}
		}

		[SvcMethod(UpdateMode.Full)]
			public string SSLGenerateRequest(EDictionary ReqProps)
		{
			return m_sslBackend.SSLGenerateRequest(ReqProps, m_site.Name, config.Index);
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary SSLEnumerateCertificateForSite()
		{
			return m_sslBackend.SSLEnumerateCertificateForSite(m_site.Name, config.Index);
		}

		[SvcMethod(UpdateMode.Full)]
			public void SSLInstallCertForSite(string CertificteText)
		{
			m_sslBackend.SSLInstallCertForSite(CertificteText, m_site.Name, config.Index, m_domainfstpath);
		}

		[SvcMethod(UpdateMode.Full)]
			public void SSLAssignCertificateToSite(byte[] KeyId)
		{
			// Marking the certificate as third-party stops SSLUninstallDefaultCertificate from
			// removing it when DefaultSSL is later turned off. PreviewURL changes only for
			// IP-based sites.
			m_sslBackend.SSLAssignCertificateToSite(KeyId, config.Index, m_site.Name);
			config.URL = "https://" + this.data.SiteName;
			if(m_isIpbased)
				config.PreviewURL = "https://" + m_siteip;
			config.ThirdyPartySSLCertificateInstalled = true;
		}

		[SvcMethod(UpdateMode.Full)]
			public void SSLRemoveCertificateFromSite()
		{
			// Clears the third-party mark, so a later DefaultSSL toggle manages certificates
			// again.
			m_sslBackend.SSLRemoveCertificateFromSite(m_site.Name, config.Index);
			config.URL = "http://" + this.data.SiteName;
						if(m_isIpbased)
				config.PreviewURL = "http://" + m_siteip;
			config.ThirdyPartySSLCertificateInstalled = false;
		}

		[SvcMethod(UpdateMode.Full)]
			public void SSLUninstallCertificate(byte[] KeyId)
		{
			m_sslBackend.SSLUninstallCertificate(KeyId, m_site.Name, config.Index, m_domainfstpath);
			config.URL = "http://" + this.data.SiteName;
			if(m_isIpbased)
				config.PreviewURL = "http://" + m_siteip;
		}

		[SvcMethod(UpdateMode.Full)]
			public EDictionary SSLGetSiteCertInfo()
		{
			return m_sslBackend.SSLGetSiteCertInfo(m_site.Name, config.Index);
		}

		public static string Localize(string str)
		{
			// Returns its input unchanged, so message ids such as "MSGID_..." reach logs and
			// exceptions as they are.
			return str;
		}

		// For enabling SSL in the main  web site
		[SvcMethod(UpdateMode.Full)]
			public EDictionary GetSSLEnableSiteCertInfo(object siteName, object siteIndex)
		{
			return m_sslBackend.GetSSLEnableSiteCertInfo(siteName, siteIndex);
		}

		[SvcMethod(UpdateMode.Full)]
			public bool GetRequiresSSLFlag()
		{
			return m_sslBackend.GetRequiresSSLFlag(m_site.Name, config.Index);
		}

		[SvcMethod(UpdateMode.Full)]
			public void SetRequiresSSLFlag(bool newFlag)
		{
			m_sslBackend.SetRequiresSSLFlag(newFlag, m_site.Name, config.Index);
		}

		[SvcMethod(UpdateMode.Full)]
			public W3SVCSSLCertificate MapFromHashTableToSSLCertificate(Hashtable CertProps)
		{
			return m_sslBackend.MapFromHashTableToSSLCertificate(CertProps);
		}

		// Imports and exports for the w3svcstats plugin
		[Minonex.WVH.ServicePlugin.ImportAttribute("GetSvcCompStatName", Minonex.WVH.ServicePlugin.PluginType.Plugin, "WebHosting")]
		private string GetSvcCompStatName()
		{
			// A pair of the statistics name and its display label, separated by a comma.
			return "w3svcbwusage,Web traffic";
		}

		//
		//IP Change mechanism
		//

		//Event to be handled
		[Minonex.WVH.ServicePlugin.ImportAttribute("changeip", Minonex.WVH.ServicePlugin.PluginType.Plugin, "WebHosting")]
		private void changeip(string oldIP, string newIP)
		{
			// Index 0 means the site was never provisioned, so nothing is rebound.
			if( config.Index != 0 )
			{
				ActionLog.Info("Changing IP for w3svc");
				MinonexServiceBackend ebl = new MinonexServiceBackend();
				ArrayList a = new ArrayList();
				// Bindings have the form "ip:80:host". Both the bare site name and its www form
				// are bound on the new IP.
				string siteName = ":80:" + m_site.Name;
				string siteNameWWW = ":80:" + "www." + m_site.Name;
				string hostHeaderOnly = ":80:";
				a.Add(newIP + siteName);
				a.Add(newIP + siteNameWWW);
				// Without global notification, a host-less ":80:" binding on the new IP is added
				// as well, so the site answers on the IP itself. That is also why it is then
				// marked IP-based.
				if (!GlobalChangeIPNotification)
					a.Add(newIP + hostHeaderOnly);
				ebl.ArrayList2Bindings(W3SVCConstants.SERVICENAME, config.Index, a, "ServerBindings");

				if (GlobalChangeIPNotification)
					config.PreviewURL = "http://" + newIP + "/" + m_site.Name;
				else
				{
					config.PreviewURL = "http://" + newIP;
					config.IpBased = true;
				}


				if (config.SubDomainList != "")
				{
					string[] ll = config.SubDomainList.Split(',');
					for (int i = 0; i < ll.Length; ++i)
					{
						// Each subdomain's name is resolved from its index, and its bindings are
						// moved to the new IP in the same way.
						ChangeSubdomainIP(m_RemoteObject.GetSiteName(Convert.ToInt32(ll[i])), newIP);
									
					}
				}
			}
		}

		private void ChangeSubdomainIP (string SiteName, string newIP)
		{
			MinonexServiceBackend ebl = new MinonexServiceBackend();
			ArrayList a = new ArrayList();
			string siteName = ":80:" + SiteName;
			string siteNameWWW = ":80:" + "www." + SiteName;
			
			a.Add(newIP + siteName);
			a.Add(newIP + siteNameWWW);

			// Only the name and www bindings are set for a subdomain, and its site index is looked
			// up by name.
			ebl.ArrayList2Bindings(W3SVCConstants.SERVICENAME, m_RemoteObject.GetSiteIndex(SiteName), a, "ServerBindings");
		}

		private void SetBandwidthLimitingPage(bool bSet)
		{
			// The server switches the bandwidth-limiting page on or off for the main site, using
			// the wwwroot under the site home.
			m_RemoteObject.SetBandwidthLimitingPage(config.Index.ToString(),
				m_domainfstpath + '\\' + W3SVCConstants.WWWROOT,
				bSet);
		}


		[Minonex.WVH.ServicePlugin.ImportAttribute("CapBandwidth", Minonex.WVH.ServicePlugin.PluginType.Plugin, "WebHosting")]
		private void CapBandwidth()
		{
			Minonex.Lib.LocalLog.Info("w3svc:CapBandwidth called");
			SetBandwidthLimitingPage(true);
		}

		[Minonex.WVH.ServicePlugin.ImportAttribute("UncapBandwidth", Minonex.WVH.ServicePlugin.PluginType.Plugin, "WebHosting")]
		private void UncapBandwidth()
		{
			Minonex.Lib.LocalLog.Info("w3svc:UncapBandwidth called");
			SetBandwidthLimitingPage(false);
		}

		[Minonex.WVH.ServicePlugin.ImportAttribute("ResetVSCPermissions", Minonex.WVH.ServicePlugin.PluginType.Plugin, "WebHosting")]
		private void ResetVSCPermissions()
		{
			// These folder names are passed to both permission calls below.
			string [] vtidirlist = {"_private","_vti_cnf","_vti_log","_vti_pvt","_vti_script","_vti_txt"};

			Minonex.Lib.LocalLog.Info("**w3svc: ResetVSCPermissions called");

			// Reset the permission for the WWW Root directory again for the toplevel
			m_RemoteObject.SetSitePermissions(config.HomeDir,
				config.AnonymousUserName,
				vtidirlist);

			// Set it for all the users as well.
			VirtualServiceComponentUserData[] vscu = GetUserList();
			foreach ( VirtualServiceComponentUserData data in vscu)
			{
				// cast it
				Minonex.Services.w3svc.W3SvcVSCUConfig userConfig =  (Minonex.Services.w3svc.W3SvcVSCUConfig) data.config.GetMapper(typeof(Minonex.Services.w3svc.W3SvcVSCUConfig));

				// Each user's permissions use that user's own home directory and anonymous
				// account, taken from the user's config mapping.
				m_RemoteObject.SetUserPermissions(userConfig.HomeDir,
					data.UserName,
					userConfig.AnonymousUserName,
					vtidirlist);
			}
		}


		#endregion

		#region Export/Import routines

		private bool IncludeInList(string vdpath)
		{
			// Compares a virtual directory path with the exclusion list case-insensitively. An
			// excluded path returns false.
			foreach (string exlpath in m_vdexclusionlist)
			{
				if (String.Compare(exlpath, vdpath, true) == 0)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Scratch lists filled by ExportVirtualDirectories and read by the recursion. They hold
		/// state only for one export.
		/// </summary>
		private ArrayList m_vdarraylist;
		private ArrayList m_vdexclusionlist;
		private void RecursiveVirtualDirectoryList(string parentpath)
		{
			// Depth-first walk from parentpath. Paths are built as "parent/name", starting from
			// "", so top-level entries look like "/img". Excluded directories are neither listed
			// nor descended into.
			Hashtable ht = (Hashtable)ListVirtualDirectory(parentpath);
			foreach (string vdname in ht.Values)
			{
				string vdpath = String.Format("{0}/{1}", parentpath, vdname);
				if (IncludeInList(vdpath))
				{
					m_vdarraylist.Add(vdpath);
					RecursiveVirtualDirectoryList(vdpath);
				}
			}
			ht = null;
		}

		private void ExportVirtualDirectories(string vdfilepath)
		{
			// Excludes "/Scripts", "/Images", "/webalizer" and each user's "/<name before @>"
			// folder, so their content is not exported as site virtual directories.
			m_vdarraylist = new ArrayList();
			m_vdexclusionlist = new ArrayList();
			m_vdexclusionlist.Add("/Scripts");
			m_vdexclusionlist.Add("/Images");
			m_vdexclusionlist.Add("/webalizer");
			VirtualServiceComponentUserData[] vscu = GetUserList();
			foreach (VirtualServiceComponentUserData data in vscu)
			{
				m_vdexclusionlist.Add(
					String.Format("/{0}", data.UserName.Split('@')[0]));
			}
			
			RecursiveVirtualDirectoryList("");
			// don't need to copy the dir structures (recoursiveDirectoryCopy will handle that)
			// at install first create all the vds and then update the content

			ArrayList vdExport = new ArrayList();
			foreach (string vd in m_vdarraylist)
			{
				// Splits each "/a/b" path into name "b" and parent "/a". A top-level "/a" has
				// parent "\", which becomes "", the form GetVirtualDirectory expects.
				string strName = Path.GetFileName(vd);
				string strParPath = Path.GetDirectoryName(vd);
				if (strParPath == @"\")
					strParPath = "";
				else
					strParPath = strParPath.Replace(@"\", "/");
				VirtualDirectoryInfo vdinfo = GetVirtualDirectory(strParPath, strName);
				vdExport.Add(vdinfo.ToHashtable());
			}
			m_eblib_RemoteObject.SerializeToFile(vdfilepath, vdExport);
		}

		private void ImportVirtualDirectories(string vdfilepath)
		{
			// Entries come back in depth-first export order, so each parent is created before its
			// children.
			ArrayList vdArray = (ArrayList)m_eblib_RemoteObject.DeserializeFromFile(vdfilepath);
			foreach (Hashtable vd in vdArray)
			{
				CreateVirtualDirectory(vd["ParentPath"].ToString(), vd["Name"].ToString(), vd["HomeDir"].ToString());
			}
		}

		private void ExportSubDomains(string sdfilepath)
		{
			ArrayList sdExport = new ArrayList();
			if (config.SubDomainList != "")
			{
				// Only labels are saved. For example, "blog.example.com" is stored as "blog", so
				// Import can recreate it under any site name.
				string[] subarr = config.SubDomainList.Split(',');
				for(int count = 0 ; count < subarr.Length ; ++count)
				{
					SubDomainInfo sdinfo = new SubDomainInfo();
					sdinfo.Name = m_RemoteObject.GetSiteName(Convert.ToInt32(subarr[count])).Replace("." + m_site.Name,"");
					sdExport.Add(sdinfo.ToHashtable());
				}
			}
			m_eblib_RemoteObject.SerializeToFile(sdfilepath, sdExport);
		}

		private void ImportSubDomains(string sdfilepath, string datafolderpath)
		{
			ArrayList sdArray = (ArrayList)m_eblib_RemoteObject.DeserializeFromFile(sdfilepath);
			foreach (Hashtable sd in sdArray)
			{
				// Recreates the subdomain through the normal path, with quota and DNS, then copies
				// its saved folder into wwwroot\<label>.
				CreateSubDomain(sd);
				string name = sd["Name"].ToString();
				string srcpath = string.Format("{0}\\{1}\\{2}", datafolderpath, c_subdomain_fs, name);
				string destpath = string.Format("{0}\\{1}\\{2}", m_domainfstpath, W3SVCConstants.WWWROOT, name);
				m_eblib_RemoteObject.RecursiveDirectoryCopy(srcpath, destpath, null);
			}
		}

		private void ExportDomainAliases(string dafilepath)
		{
			ArrayList daExport = new ArrayList();
			
			m_hhexclusionlist = new ArrayList();
			string parkedhhlist = ParkedHostHeaders();
			string[] phharr = parkedhhlist.Split(',');
			for (int i=0; i < phharr.Length; i++)
			{
				m_hhexclusionlist.Add(phharr[i]);
				m_hhexclusionlist.Add("www." + phharr[i]);
			}
			m_hhexclusionlist.Add(m_site.Name);
			m_hhexclusionlist.Add("www." + m_site.Name);

			Hashtable hhtable = (Hashtable)ListHostHeader();
			foreach (HostHeaderInfo hhinfo in hhtable.Values)
			{
				if (CheckHostHeader(hhinfo))
					daExport.Add(hhinfo.ToHashtable());
			}
			m_eblib_RemoteObject.SerializeToFile(dafilepath, daExport);
		}
		private string ParkedHostHeaders()
		{
			// Collects the third field of every parked tuple whose second field is this site,
			// comma-joined. Any error yields whatever was collected so far, possibly "".
			string phharr = "";
			try
			{
				EDictionary dict = GetServiceComponentConfig(this.Data.ServiceComponentID);
				string pdlist = (string)dict["ParkedDomainList"];
				string[] pdarr = pdlist.Split(',');
				foreach (string pdtuple in pdarr)
				{
					string[] pdline = pdtuple.Split(':');
					if (pdline[1] == m_site.Name)
						phharr = phharr + "," + pdline[2];
				}
			}
			catch {}
			// Removes the leading comma left by the join. For example, ",a.net,b.org" becomes
			// "a.net,b.org".
			if (phharr.StartsWith(","))
				phharr = phharr.Substring(1);
			return phharr;
		}

		private void ImportDomainAliases(string dafilepath)
		{
			ArrayList daArray = (ArrayList)m_eblib_RemoteObject.DeserializeFromFile(dafilepath);
			foreach (Hashtable da in daArray)
			{
				// Each alias is re-added with the current site IP through AddHostHeader, which
				// also recreates its DNS zone and record.
				HostHeaderInfo hhinfo = new HostHeaderInfo(da);
				hhinfo.IP = m_siteip;
				AddHostHeader(hhinfo.ToHashtable());
			}
		}

		private ArrayList m_hhexclusionlist;
		private bool CheckHostHeader(HostHeaderInfo hhinfo)
		{
			// Exact, case-sensitive match against the exclusions that ExportDomainAliases built.
			foreach (string exlpath in m_hhexclusionlist)
			{
				if (exlpath == hhinfo.Name)
					return false;
			}
			return true;
		}
		
		private void ExportLogScheduleSettings(string logscfilepath)
		{
			// The truncate size is stored in megabytes, which matches what SetLogSchedule expects
			// on import.
			int LogFilePeriod = GetLogSchedule(config.Index);
			int LogFileTruncateSize = GetLogFileSize(config.Index);

			Hashtable logInfo = new Hashtable(2);
			logInfo.Add("LogFilePeriod", LogFilePeriod);
			logInfo.Add("LogFileTruncateSize", LogFileTruncateSize);
			m_eblib_RemoteObject.SerializeToFile(logscfilepath, logInfo);
		}

		private void ImportLogScheduleSettings(string logscfilepath)
		{
			Hashtable lgsc = (Hashtable)m_eblib_RemoteObject.DeserializeFromFile(logscfilepath);
			int logFilePeriod = (int)lgsc["LogFilePeriod"];
			int logFileTruncateSize = (int)lgsc["LogFileTruncateSize"];
			// Applies the saved schedule to the main site index only. This also notifies the
			// log-file hook.
			SetLogSchedule(config.Index, logFilePeriod, logFileTruncateSize);
		}

		private void ExportMimeTypes(string mtfilepath)
		{
			ArrayList mtExport = new ArrayList();
			// Each MIME entry is saved as its hashtable form, which AddMimeType accepts back on
			// import.
			Hashtable mtArray = (Hashtable)ListMimeType();
			foreach (MimeTypeInfo mt in mtArray.Values)
			{
				mtExport.Add(mt.ToHashtable());
			}
			m_eblib_RemoteObject.SerializeToFile(mtfilepath, mtExport);
		}

		private void ImportMimeTypes(string mtfilepath)
		{
			ArrayList mtArray = (ArrayList)m_eblib_RemoteObject.DeserializeFromFile(mtfilepath);
			foreach (Hashtable mt in mtArray)
			{
				AddMimeType(mt);
			}
		}

		private void ImportConfig()
		{
			// Re-pushes the four default-document and footer properties to the server. The current
			// config also serves as the "old" config here.
			string[] cfgprops = { "DocEnableDefault", 
								  "DefaultDocument",
								  "DocEnableFooter", 
								  "DocFooterFile" };
			UpdateItems(cfgprops, config);
		}
		#endregion
	}
}
