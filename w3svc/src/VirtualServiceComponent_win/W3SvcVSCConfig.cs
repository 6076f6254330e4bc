/*
 * Typed view of a site's web service settings held in the PluginConfig base. Each property reads
 * through GetString, GetBool or GetInt and writes through Set, with no checks or defaults of its
 * own. The settings cover default documents and footers, logging, SSL and shared SSL, IIS
 * permissions, anonymous user credentials, paths and URLs, bandwidth quota and sub-domain limits.
 */
using Minonex.WVH.ServicePlugin;

namespace Minonex.Services.w3svc
{
	public class W3SvcVSCConfig : PluginConfig
	{
		public string DefaultDocument { get { return GetString(); } set { Set(value); } }
		public string DocFooterFile { get { return GetString(); } set { Set(value); } }
		public string DocFooterString { get { return GetString(); } set { Set(value); } }
		public string LogType { get { return GetString(); } set { Set(value); } }
		public string SharedSSLHost { get { return GetString(); } set { Set(value); } }
		public string SharedSSLURL { get { return GetString(); } set { Set(value); } }
		public string SharedSSLPath { get { return GetString(); } set { Set(value); } }
		/// <summary>
		/// SubDomainList, CurrentSubDomainCount and MaxSubDomains are separate settings. Nothing
		/// here keeps the count matched to the list or below the maximum.
		/// </summary>
		public string SubDomainList { get { return GetString(); } set { Set(value); } }
		public string AnonymousUserName { get { return GetString(); } set { Set(value); } }
		public string AnonymousUserPassword { get { return GetString(); } set { Set(value); } }
		public string HomeDir { get { return GetString(); } set { Set(value); } }
		public string IISLogDir { get { return GetString(); } set { Set(value); } }
		public string PreviewURL { get { return GetString(); } set { Set(value); } }
		public string URL { get { return GetString(); } set { Set(value); } }
		public string AppPoolId { get { return GetString(); } set { Set(value); } }
		public string CPUrl { get { return GetString(); } set { Set(value); } }
		public bool EnableDotNet { get { return GetBool(); } set { Set(value); } }
		public bool SSI { get { return GetBool(); } set { Set(value); } }
		/// <summary>
		/// DefaultSSL, SSL and SharedSSL are independent flags, and no property here enforces how
		/// they combine.
		/// </summary>
		public bool DefaultSSL { get { return GetBool(); } set { Set(value); } }
		public bool SSL { get { return GetBool(); } set { Set(value); } }
		public bool SharedSSL { get { return GetBool(); } set { Set(value); } }
		public bool SiteLogs { get { return GetBool(); } set { Set(value); } }
		public bool Hits { get { return GetBool(); } set { Set(value); } }
		public bool ReverseDNS { get { return GetBool(); } set { Set(value); } }
		public bool EnableBWQuota { get { return GetBool(); } set { Set(value); } }
		public bool DocEnableDefault { get { return GetBool(); } set { Set(value); } }
		public bool DocEnableFooter { get { return GetBool(); } set { Set(value); } }
		/// <summary>
		/// Each IIS permission is its own boolean, set and read separately.
		/// </summary>
		public bool IISPermRead { get { return GetBool(); } set { Set(value); } }
		public bool IISPermWrite { get { return GetBool(); } set { Set(value); } }
		public bool IISPermDirectoryBrowsing { get { return GetBool(); } set { Set(value); } }
		public bool IISPermExec { get { return GetBool(); } set { Set(value); } }
		public bool IpBased { get { return GetBool(); } set { Set(value); } }
		public bool ThirdyPartySSLCertificateInstalled { get { return GetBool(); } set { Set(value); } }
		/// <summary>
		/// The integer settings below are read with GetInt and carry no range checks here.
		/// </summary>
		public int IISApplProtection { get { return GetInt(); } set { Set(value); } }
		public int MaxConnections { get { return GetInt(); } set { Set(value); } }
		public int Timeout { get { return GetInt(); } set { Set(value); } }
		public int BandwidthQuota { get { return GetInt(); } set { Set(value); } }
		public int CurrentSubDomainCount { get { return GetInt(); } set { Set(value); } }
		public int MaxSubDomains { get { return GetInt(); } set { Set(value); } }
		public int Index { get { return GetInt(); } set { Set(value); } }
	}
}
