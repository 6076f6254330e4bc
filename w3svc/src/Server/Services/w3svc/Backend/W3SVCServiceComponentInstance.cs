/*
 * Backs one w3svc server for the service framework. It forwards application pool, SSL, statistics
 * and ASP component requests to backends that run either in-process in appliance mode or as
 * remoting proxies on port 19638. The constructor builds the three backends and initialises the
 * SSL helper with the server's IP, so every later call relies on them. Start and Stop control the
 * IIS service only in unify mode. Statistics come either from a local simulator file or from the
 * web backend, depending on a registry flag.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Remoting;
using System.Collections;
using System.IO;

using Minonex;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;
using Minonex.Lib.WVH;
using Minonex.Lib.Backend;
using Minonex.Services.w3svc;
using Minonex.RemoteService;
using MinonexBackendLib;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Minonex.Services.w3svc.Backend
{
	public class W3SVCServiceComponentInstance : ServiceComponentInstance
	{
		private string m_server;
		private string m_w3svcPath;
		MinonexBackendLib.MinonexServiceBackend minonexServiceBackend = new MinonexBackendLib.MinonexServiceBackend();
		protected Minonex.Services.w3svc.w3svcRemotingInterface m_RemoteObject;
		private MinonexBackendLib.MinonexServiceBackend m_eblib_RemoteObject;
		private RemoteUtilitiesInterface m_util_RemoteObject;
		/// <summary>
		/// Initialised in the constructor with the server name and the IP that m_eblib_RemoteObject
		/// reports. In remote mode this makes building the instance fail if that server cannot be
		/// reached.
		/// </summary>
		private SSLBackend m_sslBackend = null;
		private const string c_bandwidthvaluename = "W3SVCBWidthCollectInterval";
		/// <summary>
		/// Registry path, relative to HKLM on the target server, that UpdateBWTimeInterval and
		/// GetBWTimeInterval share.
		/// </summary>
		private string bandwidthkeyname = Minonex.WVH.Constants.SDPKEY + @"\BandWidthMonitoring";

		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		public static extern int GetShortPathName( [MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs (UnmanagedType.LPTStr)] StringBuilder shortPath, int shortPathLength);

		/// <summary>
		/// Opened read-only when the instance is created. uploadStandardComponent and
		/// removeStandardComponent reopen it and close it after reading InstallPath.
		/// </summary>
		protected RegistryKey pathkey = Registry.LocalMachine.OpenSubKey(Minonex.WVH.Constants.SDPKEY, false);
		private W3SvcSCIConfig config = null;
		
		public W3SVCServiceComponentInstance( ServiceComponentInstanceData data )
			: base( data )
		{
			m_server = Data.ServerName;
			m_w3svcPath = "IIS://" + m_server + "/" + W3SVCConstants.SERVICENAME;

			m_sslBackend = new SSLBackend();

			if (Minonex.WVH.Constants.APPLIANCE_MODE == true)
			{	
				m_RemoteObject = new Minonex.Services.w3svc.w3svcBackendServer();
				m_eblib_RemoteObject = new MinonexServiceBackend();
				m_util_RemoteObject = new Utilities();
			}
			else
			{
				m_RemoteObject = (Minonex.Services.w3svc.w3svcRemotingInterface)Activator.GetObject(
				typeof(Minonex.Services.w3svc.w3svcRemotingInterface), 
				"tcp://" + m_server + ":19638/w3svc");

				m_eblib_RemoteObject = 
					(MinonexBackendLib.MinonexServiceBackend)Activator.GetObject(
					typeof(MinonexBackendLib.ServiceBackendInterface), 
					"tcp://" + Data.ServerName +
					":19638/MinonexServiceBackend");

				m_util_RemoteObject =
					(RemoteUtilitiesInterface)Activator.GetObject(
					typeof(RemoteUtilitiesInterface), 
					"tcp://" + Data.ServerName +
					":19638/Utilities");
			}

			m_sslBackend.Init(m_server,
							m_eblib_RemoteObject.GetServerIPAddress());
		}
		
		public override void Refresh()
		{
		}
		
		/// <summary>
		/// Treats a successful service-status query as proof the server is reachable. Any failure
		/// is replaced by one generic localized error.
		/// </summary>
		public override void VerifyAccessible()
		{
			try
			{
				m_eblib_RemoteObject.GetSCMServiceStatus(W3SVCConstants.SERVICENAME,1);
			}
			catch
			{
				throw new Exception(Localize("MSGID_WVH_3B6D9EB2"));
			}
		}

		/// <summary>
		/// Only ServerSamplingInterval triggers a change, which is pushed to the server's registry.
		/// Other item names are ignored.
		/// </summary>
		protected override void UpdateItems(string[] items)
		{
			foreach(string item in items)
			{
				switch ( item )
				{
					case "ServerSamplingInterval":
						UpdateBWTimeInterval(config.ServerSamplingInterval); 
						break;
				}
			}
		}

		public override void Stop()
		{
			// Outside unify mode the service cannot be stopped, and the caller gets an
			// SDPException instead.
			if (Minonex.WVH.Constants.UNIFY_MODE == true)
				m_eblib_RemoteObject.StopSCMService(W3SVCConstants.SERVICENAME,1);				
			else
				throw new SDPException( "", "W3SVC cannot be disabled");
		}

		public override void Start()
		{
			if (Minonex.WVH.Constants.UNIFY_MODE == true)
				m_eblib_RemoteObject.StartSCMService(W3SVCConstants.SERVICENAME,1);
			else
				throw new SDPException( "", "W3SVC cannot be enabled");
		}

		/// <summary>
		/// Writes the interval as a string into the target server's HKLM through the utilities
		/// backend. Only remoting and member-access failures are logged before being rethrown, and
		/// other exceptions propagate without a log entry.
		/// </summary>
		[SvcMethod(UpdateMode.UNIFY)]
		public void UpdateBWTimeInterval(int timeInterval)
		{
			try
			{
				ActionLog.Info(string.Format(Localize("Setting {0}\\{1} to {2}"),
					   bandwidthkeyname, c_bandwidthvaluename, timeInterval.ToString()));
				m_util_RemoteObject.UpdateHKLMRegistryKey(bandwidthkeyname, c_bandwidthvaluename, 
						timeInterval.ToString());
			}
			catch (System.Runtime.Remoting.RemotingException)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_3B76EEE2"), Data.ServerName));
				throw;
			}
			catch (System.MemberAccessException)
			{
				ActionLog.Err(string.Format(Localize("MSGID_WVH_3B76EEE2"), Data.ServerName));
				throw;
			}
		}

		[SvcMethod(UpdateMode.UNIFY)]
		public string GetBWTimeInterval()
		{
			try
			{
				ActionLog.Info(Localize("MSGID_WVH_34FDA505"));
				return m_util_RemoteObject.GetHKLMRegistryKey(bandwidthkeyname, c_bandwidthvaluename); 
			}
			catch (Exception)
			{
				throw new Exception(string.Format(Localize("MSGID_WVH_3B76EEE2"), Data.ServerName));
			}
		}


		[SvcMethod(UpdateMode.UNIFY)]
		public EDictionary GetApplicationPoolList()
		{
			return (EDictionary)m_RemoteObject.GetApplicationPoolList();
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public EDictionary GetApplicationPoolProperties(string poolname)
		{
			return (EDictionary)m_RemoteObject.GetApplicationPoolProperties(poolname);
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public void SetApplicationPoolProperties(string poolname, Hashtable props)
		{
			m_RemoteObject.SetApplicationPoolProperties(poolname, ref props);
		}

		#region Stats
		
		/// <summary>
		/// Simulated counter that grows by a random 0–999 on each read and persists in a text file.
		/// For example, a stored 5000 returns and saves a value from 5000 to 5999. With no file, it
		/// writes "0" and returns 0. A non-numeric first line makes Convert.ToInt64 throw.
		/// </summary>
		private long GetStatsValue()
		{
			string filename = "c:\\w3svc.dat";
			StreamReader sr;
			StreamWriter sw;
			long orgStats;

			Random rndgen;

			if (File.Exists(filename))
			{
				sr = new StreamReader(filename);
				string st = sr.ReadLine();
				sr.Close();

				orgStats = Convert.ToInt64(st);
				rndgen = new Random(System.DateTime.Now.Millisecond);
				orgStats = orgStats + rndgen.Next(1000);

				sw = new StreamWriter(filename);
				sw.WriteLine(orgStats.ToString());
				sw.Close();
				return orgStats;
			}
			sw = new StreamWriter(filename);
			sw.WriteLine("0");
			sw.Close();
			return 0;			
		}

		/// <summary>
		/// Only the exact registry string "1" enables simulation. A missing value or a read error
		/// disables it.
		/// </summary>
		private bool UseStatSimulator()
		{
			try
			{
				string val = Minonex.Lib.Backend.
					RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine,
					Minonex.WVH.Constants.SDPKEY, "SimulateStats");
				if (val == "1")
					return true;
				else 
					return false;
			}
			catch 
			{
				return false;
			}
		}
		#endregion Stats
		
		#region Stat Publish
		public override OrgStatisticMap GetOrgStatistics(string[] orgNames, params string[] statisticNames)
		{
			OrgStatisticMap map = new OrgStatisticMap();
			StatisticMap statMap;
			
			foreach (string orgName in orgNames)
			{
				statMap = new StatisticMap();

				foreach (string statName in statisticNames) 
				{
					// The registry flag is read again for every statistic, so switching it takes
					// effect mid-call.
					if (UseStatSimulator() == true)
					{
						Minonex.Lib.LocalLog.Info("w3svc: Using simulator for collecting stat data");
						statMap.Add(statName, GetStatsValue());
					}
					else
					{
						Minonex.Lib.LocalLog.Info("w3svc: Getting stat data from WEB service");
						// The statistic name is not passed to the backend, so every requested name
						// for an organisation gets its own call of GetW3SVCStat for that
						// organisation.
						statMap.Add(statName, m_RemoteObject.GetW3SVCStat(orgName));
					}
				}
				
				map.Add(orgName, statMap);
			}
			return map;
		}
		#endregion Stat Publish

		#region SSL
		
		[SvcMethod(UpdateMode.UNIFY)]
		public EDictionary SSLEnumerateCertificateForSite()
		{
			// Always lists certificates for the site named "Default Web Site" at index 1, whatever
			// site the caller means.
			return m_sslBackend.SSLEnumerateCertificateForSite("Default Web Site", 1);
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public string SSLGenerateRequest(EDictionary ReqProps, 
			string strOrgName, int intSiteIndex)
		{
			return m_sslBackend.SSLGenerateRequest(ReqProps, strOrgName, intSiteIndex);
		}

		[SvcMethod(UpdateMode.UNIFY)]
		public void SSLAssignCertificateToSite(byte[] KeyId, int intSiteIndex,
			string strSiteName)
		{
			m_sslBackend.SSLAssignCertificateToSite(KeyId, intSiteIndex, strSiteName);
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public EDictionary SSLGetSiteCertInfo(string strOrgName, int intSiteIndex)
		{
			return m_sslBackend.SSLGetSiteCertInfo(strOrgName, intSiteIndex);
		}

		[SvcMethod(UpdateMode.UNIFY)]
		public W3SVCSSLCertificate MapFromHashTableToSSLCertificate(Hashtable CertProps)
		{
			return m_sslBackend.MapFromHashTableToSSLCertificate(CertProps);
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public void SSLInstallCertForSite(string CertificteText, string strOrgName, 
		                                    int intSiteIndex)
		{
			m_sslBackend.SSLInstallCertForSite(CertificteText, strOrgName, intSiteIndex, 
				System.Environment.SystemDirectory);
		}

		[SvcMethod(UpdateMode.UNIFY)]
		public void SSLRemoveCertificateFromSite(string strOrgName, 
				int intSiteIndex)
		{
			m_sslBackend.SSLRemoveCertificateFromSite(strOrgName, intSiteIndex);
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public void SSLUninstallCertificate(byte[] KeyId, 
					 string strOrgName, int intSiteIndex)
		{
			// After uninstalling, a default certificate built from the fixed subject fields below
			// is assigned, so the site is left with a certificate bound.
			m_sslBackend.SSLUninstallCertificate(KeyId, strOrgName, intSiteIndex, 
				System.Environment.SystemDirectory);
			Hashtable h = new Hashtable() ;
			h.Add ("C", "En");
			h.Add ("ST", "CA");
			h.Add ("L", "SunnyVale");
			h.Add ("O", "Default Web Site");
			h.Add ("OU", "IT");
			h.Add ("CN", "Default Web Site");
			h.Add ("emailAddress", "someone@site.example");
			SSL.SSLManager sslMgr = new SSL.SSLManager(strOrgName, intSiteIndex);
			sslMgr.AssignOpenSSLDefaultCertificate (intSiteIndex, System.Environment.SystemDirectory, h);
		}

		#endregion SSL

		#region ASPComponents

		[SvcMethod(UpdateMode.UNIFY)]
		public EDictionary ListStandardComponents()
		{
			Hashtable standardComponents = new Hashtable() ;
			try
			{
				// An empty string gives an empty table. Otherwise keys run from 0 in list order,
				// and duplicate names keep separate keys.
				if (config.componentList != "")
				{
					string[] components;
					components = config.componentList.Split(',');
					for(int i=0; i<components.Length; i++)
					{
						standardComponents.Add(i, components[i]);
						ActionLog.Info("SC{0} : {1}", i.ToString(), components[i]);
					}
				} 
			}
			catch (Exception exc)
			{
				ActionLog.Err("Failed to list standard components");
				throw new CatchAllW3SvcException(exc.Message);
			}
			return (EDictionary)standardComponents;
		}

		public static string Localize(string str)
		{
			return str;
		}

		[SvcMethod(UpdateMode.UNIFY)]
		public string uploadStandardComponent(byte[] Buffer, string filename)
		{
			bool result = true;

			// Rejects the name before anything is written, because the file name is joined
			// directly onto the install folder.
			if (filename == "")
				throw new CatchAllW3SvcException("The Save As cannot be empty");

			if (!CheckPathName(filename))
				throw new CatchAllW3SvcException("The Save As field contains invalid charaters.");

			string installFolder;
			pathkey = Registry.LocalMachine.OpenSubKey(Minonex.WVH.Constants.SDPKEY, false);
			installFolder = (string)pathkey.GetValue("InstallPath");
			installFolder += "\\ASPComponents";
			pathkey.Close();
			string path = installFolder;

			// The remote calls get the 8.3 short form of the folder, which removes spaces from the
			// path. The long form is kept in path for the local File.Delete.
			StringBuilder shortPath = new StringBuilder(200);
			GetShortPathName(installFolder, shortPath, shortPath.Capacity);
			installFolder=shortPath.ToString();

			m_RemoteObject.CreateCustomErrorFile(installFolder, filename, Buffer);

			result = m_RemoteObject.RegisterComponent(installFolder + "\\" + filename);

			// If registration fails, the uploaded file is deleted and the literal "error" is
			// returned in place of the file name.
			if (result)
				return filename;
			else {
				File.Delete(path+"\\"+filename);
				filename = "error";
				return filename;
			}
		
		}


		/// <summary>
		/// Trims the name, then rejects any "..\" or "../" sequence and any of * ? " &lt; &gt; |.
		/// For example, "sub\..\x.dll" is rejected and "x.dll" passes.
		/// </summary>
		private bool CheckPathName (string pathName)
		{
			pathName = pathName.Trim();

			string searchString = @"..\";
			int i = pathName.LastIndexOf(searchString);
			if (i != -1)
				return false;

			searchString = "../" ;
			i = pathName.LastIndexOf(searchString);
			if (i != -1)
				return false;

			Regex rgx = new Regex(@"[*?""<>|]");	
			Match mt = rgx.Match(pathName);
			if (mt.Success)
				return false;
			
			return true;
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public bool removeStandardComponent(string filename)
		{
			bool result = true;

			// A null filename skips the check and goes on to unregister "<folder>\".
			if (filename != null && !CheckPathName(filename))
				return false;

			string installFolder;
			pathkey = Registry.LocalMachine.OpenSubKey(Minonex.WVH.Constants.SDPKEY, false);
			installFolder = (string)pathkey.GetValue("InstallPath");
			installFolder += "\\ASPComponents";
			pathkey.Close();
			string path = installFolder;

			StringBuilder shortPath = new StringBuilder(200);
			GetShortPathName(installFolder, shortPath, shortPath.Capacity);
			installFolder=shortPath.ToString();

			result = m_RemoteObject.UnRegisterComponent(installFolder + "\\" + filename);

			// If unregistration fails, the file is left on disk. A failed delete after a
			// successful unregistration is only logged, and the method still returns true.
			if(result == false)
				return result;
			
			try
			{
				File.Delete(path+"\\"+filename);
				return result;
			}
			catch (Exception exc)
			{
				ActionLog.Err(exc.Message);
				return result;
			}

		}
		#endregion ASPComponents		
	} // class W3SVCServiceComponentInstance
}
