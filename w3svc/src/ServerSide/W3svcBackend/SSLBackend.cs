/*
 * Manages SSL certificates for IIS sites by pairing an SSL certificate manager with a service
 * backend that writes IIS metabase properties. Init must run first: it fixes the metabase root and
 * site IP and creates both helpers, either locally in appliance mode or as TCP proxies on port
 * 19638. Several operations build a fresh SSL.SSLManager for an organisation name and site index,
 * then update the site's SecureBindings or AccessSSLFlags through the backend. Other operations
 * rebind the one shared manager with SetSiteInfo before each call. Certificate data travels as
 * hashtables that are mapped to and from W3SVCSSLCertificate and handed to callers as EDictionary.
 */
using System;


using System.Collections;
using System.DirectoryServices;
 
using Minonex.Lib;

using Minonex.Lib.Backend;
 
using Minonex.Lib.WVH;
 
using Minonex.WVH;
using Minonex.Services.w3svc;



namespace Minonex.Services.w3svc.Backend
{
	public class SSLBackend
	{
		#region private local variables 

		private string m_w3svcPath;
		/// <summary>
		/// Site IP that Assign uses to build the secure binding text.
		/// </summary>
		private string m_siteip;
		/// <summary>
		/// Set only by Init, so it stays null until Init has run.
		/// </summary>
		private  MinonexBackendLib.MinonexServiceBackend  m_minonexServiceBackend;
		/// <summary>
		/// Shared manager whose target site is switched by SetSiteInfo; the site stays selected
		/// until the next SetSiteInfo call.
		/// </summary>
		private SSL.SSLManager m_SSLManager_RemoteObject;		
		#endregion


		public SSLBackend()
		{

		}
		#region Init
		public void Init(String strServer,String strSiteip)
		{
			m_w3svcPath = "IIS://" + "localhost" + "/" + W3SVCConstants.SERVICENAME;
			m_siteip = strSiteip;
			// Activator.GetObject only builds a proxy and does not contact the server, so an
			// unreachable server shows up on the first remote call instead.
			if (Constants.APPLIANCE_MODE)
			{
				m_minonexServiceBackend = new MinonexBackendLib.MinonexServiceBackend();
				m_SSLManager_RemoteObject = new SSL.SSLManager();
			}	
			else
			{
				m_minonexServiceBackend = (MinonexBackendLib.MinonexServiceBackend)
					Activator.GetObject(typeof(MinonexBackendLib.ServiceBackendInterface),
					"tcp://" + strServer + ":19638/MinonexServiceBackend");

				m_SSLManager_RemoteObject = (SSL.SSLManager)
					Activator.GetObject(typeof(SSL.SSLManager),
					"tcp://" + strServer + ":19638/SSLManager");
		}
			}
		#endregion

		#region SSLEnumerateCertificateForSite...This function enumerates the Certificates
		/// <summary>
		/// Each key of the returned hashtable is a certificate id, and its value is a property
		/// hashtable. The result uses the same ids, so an empty hashtable gives an empty
		/// dictionary.
		/// </summary>
		public EDictionary SSLEnumerateCertificateForSite(String strOrgName, int intSiteIndex)
		{
			ActionLog.Info("Enumerating SSL Certification for " + strOrgName);

			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strOrgName, intSiteIndex);
			Hashtable htable = SSLRemoteServer.EnumerateCertForOrganization();

			Minonex.Lib.WVH.EDictionary retDic = new EDictionary();

			foreach (String certId in htable.Keys)
			{
				// The cast throws if a value is not a Hashtable.
				Hashtable obj = (Hashtable)htable[certId];
				Minonex.Services.w3svc.W3SVCSSLCertificate objCert = MapFromHashTableToSSLCertificate(obj);
				retDic.Add(certId, objCert);
			}

			return retDic;
		}
		#endregion SSLEnumerateCertificateForSite.

		#region SSLGenerateRequest
		public String SSLGenerateRequest(Minonex.Lib.WVH.EDictionary ReqProps,String strOrgName, int intSiteIndex)
		{
			ActionLog.Info("Processing SSL Generation request for " + strOrgName);

			Hashtable certHash = new  Hashtable();
			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strOrgName, intSiteIndex);
			Minonex.Services.w3svc.W3SVCSSLCertificate ReqCert = (Minonex.Services.w3svc.W3SVCSSLCertificate)Minonex.Lib.WVH.EDictionary.EDictionary2Class(ReqProps, new Minonex.Services.w3svc.W3SVCSSLCertificate());			
			//Map Object properties to Hashtable properties
			certHash.Add("Country", ReqCert.CountryCode);
			certHash.Add("State", ReqCert.State);
			certHash.Add("Location", ReqCert.City);
			certHash.Add("Email", ReqCert.Email);
			// The key names are swapped on purpose to match MapFromHashTableToSSLCertificate: City
			// maps to Location, Company to Organization, and Organization to OrgUnit.
			certHash.Add("Organization", ReqCert.Company);
			certHash.Add("OrgUnit", ReqCert.Organization);
                        certHash.Add("CommonName", ReqCert.CommonName);
			
			return  SSLRemoteServer.GenRequest(certHash);
		}
		#endregion SSLGenerateRequest	

		#region SSLAssignCertificateToSite
		/// <summary>
		/// First binds the certificate through the manager. Then it writes a secure binding for the
		/// stored site IP on port 443 and sets AccessSSLFlags on the site node.
		/// </summary>
		public void SSLAssignCertificateToSite(Byte[] KeyId, int intSiteIndex, String strSiteName)
		{
			ActionLog.Info("Assigning SSL Certification for " + strSiteName);
			
			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strSiteName, intSiteIndex);
			SSLRemoteServer.AssignCertToSite(KeyId);
			
			String BindingText = m_siteip + ":443:" ;
			String virtualFullPath = m_w3svcPath + "/" + intSiteIndex.ToString();

			ArrayList aBind = new ArrayList();
			aBind.Add(BindingText);
			m_minonexServiceBackend.ArrayList2Bindings(W3SVCConstants.SERVICENAME,
				intSiteIndex, aBind,
				"SecureBindings");

			m_minonexServiceBackend.SetProperty(virtualFullPath, "AccessSSLFlags",
				8);			
	}
		#endregion SSLAssignCertificateToSite
	
		#region SSLGetSiteCertInfo

		public EDictionary SSLGetSiteCertInfo(String strOrgName, int intSiteIndex)
		{
			ActionLog.Info("Getting SSL Certificate information for " + strOrgName);
			
			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strOrgName, intSiteIndex);
			//Get hastable of Properties
			Hashtable htable = SSLRemoteServer.GetSiteCertInfo();
			return Minonex.Lib.WVH.EDictionary.Class2EDictionary(MapFromHashTableToSSLCertificate(htable));		
		}

		/// <summary>
		/// String keys that are missing become null. TimeNotBefore and TimeNotAfter must be int
		/// arrays of at least six items, in the DateTime argument order year, month, day, hour,
		/// minute, second. A missing array throws NullReferenceException, and an invalid date
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public Minonex.Services.w3svc.W3SVCSSLCertificate MapFromHashTableToSSLCertificate(Hashtable CertProps)
		{
			Minonex.Services.w3svc.W3SVCSSLCertificate Cert = new Minonex.Services.w3svc.W3SVCSSLCertificate();
			Cert.City = (String)CertProps["Location"];
			Cert.CommonName = (String)CertProps["CommonName"];
			Cert.Company = (String)CertProps["Organization"];
			Cert.CountryCode = (String)CertProps["Country"];
			Cert.Email = (String)CertProps["Email"];
			Cert.Organization = (String)CertProps["OrgUnit"];
			Cert.State = (String)CertProps["State"];
			Cert.Issuer = (String)CertProps["Issuer"];
			int[] dateTimeNotBefore = (int[]) CertProps["TimeNotBefore"];
		    int[] dateTimeNotAfter = (int[]) CertProps["TimeNotAfter"];
			DateTime dtNotBefore = new DateTime(dateTimeNotBefore[0], dateTimeNotBefore[1],dateTimeNotBefore[2], dateTimeNotBefore[3], dateTimeNotBefore[4],dateTimeNotBefore[5]);
			// ToLongDateString drops the time of day and formats the date in the current culture.
			Cert.ValidFrom = dtNotBefore.ToLongDateString();
			DateTime dtNotAfter = new DateTime(dateTimeNotAfter[0], dateTimeNotAfter[1], dateTimeNotAfter[2],dateTimeNotAfter[3], dateTimeNotAfter[4], dateTimeNotAfter[5]);
			Cert.ValidTill = dtNotAfter.ToLongDateString();

			Cert.KeyId = (Byte[])CertProps["KeyId"];
			return Cert;
		}

		#endregion SSLGetSiteCertInfo

		#region SSLInstallCertForSite
		// Makes a call to SSLManager to add the Certificate to trusted certificate repository.
		public void SSLInstallCertForSite(String CertificteText, String strOrgName, int intSiteIndex, String strPath)
		{
			ActionLog.Info("Installing SSL Certification for " + strOrgName);
			
			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strOrgName, intSiteIndex);
			//Append filename with the path
			strPath +="\\SSLCert.cer";
			SSLRemoteServer.InstallCertForOrganization(CertificteText, strPath);
		}
		#endregion 

		#region Get SSLEnableSiteCertInfo

		public EDictionary GetSSLEnableSiteCertInfo(Object siteName, Object siteIndex)
		{
			ActionLog.Info("Getting SSL Certificate information for Organization " + siteName);
		
			// A null siteName throws here. A null siteIndex converts to 0.
			string sitename = siteName.ToString();
			int indexsite = Convert.ToInt32(siteIndex);
			m_SSLManager_RemoteObject.SetSiteInfo(sitename,indexsite);
			//Get hashtable of Properties
			Hashtable htable = m_SSLManager_RemoteObject.GetSiteCertInfo();
			return Minonex.Lib.WVH.EDictionary.Class2EDictionary(MapFromHashTableToSSLCertificate(htable));		
		}
	
		public bool GetRequiresSSLFlag(String strSitename, int intIndex)
		{
			m_SSLManager_RemoteObject.SetSiteInfo(strSitename,intIndex);
			return m_SSLManager_RemoteObject.RequireSSL;

		}

		/// <summary>
		/// Unlike Assign, this writes SecureBindings as a plain string with SetProperty and uses
		/// the strSiteip argument rather than the IP stored by Init.
		/// </summary>
		public void AssignOpenSSLDefaultCertificate(
			int intIndex,
			string strHomedir,
			Hashtable orgconfig, String strSiteip)
		{
			m_SSLManager_RemoteObject.AssignOpenSSLDefaultCertificate(intIndex,strHomedir,orgconfig);
			string bindingText = "";
			String virtualFullPath = m_w3svcPath + "/" + intIndex;

			bindingText = strSiteip + ":443:" ;
			m_minonexServiceBackend.SetProperty(virtualFullPath, "SecureBindings", bindingText);
		}

		public void SetRequiresSSLFlag(bool newFlag, String strSitename, int intIndex)
		{
			m_SSLManager_RemoteObject.SetSiteInfo(strSitename,intIndex);
			m_SSLManager_RemoteObject.RequireSSL = newFlag;
		}

		#endregion

		#region SSLRemoveCertificateFromSite

		// Removes the Certificate from SSL enabled site i.e. reverting back to unassigned certificate state.
		public void SSLRemoveCertificateFromSite(String strOrgName, int intSiteIndex)
		{
			ActionLog.Info("Removing SSL Certification for " + strOrgName);

			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strOrgName, intSiteIndex);
			SSLRemoteServer.RemoveCertFromSite();
			String virtualFullPath = m_w3svcPath + "/" + intSiteIndex.ToString();
			// Clearing the bindings leaves no port 443 binding. AccessSSLFlags is then reset to 0
			// on the site's ROOT node.
			m_minonexServiceBackend.SetProperty(virtualFullPath, "SecureBindings", "");
			m_minonexServiceBackend.SetProperty(virtualFullPath+"/ROOT", "AccessSSLFlags",0);
		}

		#endregion 

		/// <summary>
		/// Only clears the secure bindings and makes no SSL manager call.
		/// </summary>
		public void SSLUninstallDefaultCertificate(int intSiteindex)
		{
			String virtualFullPath = m_w3svcPath + "/" + intSiteindex.ToString();
               m_minonexServiceBackend.SetProperty(virtualFullPath, "SecureBindings", ""); 
		}

		public void SSLUninstallCertificate(Byte[] KeyId, String strOrgName, int intSiteIndex, String strPath)
		{
			ActionLog.Info("Uninstalling SSL Certification for " + strOrgName);

			SSL.SSLManager SSLRemoteServer = new SSL.SSLManager(strOrgName, intSiteIndex);
			//Get Certificate Name
			strPath +="\\SSLCert.cer";
			SSLRemoteServer.UnInstallCertForOrganization(KeyId,strPath);	
		}
	}
}
