// Stand-in for SSL.SSLManager, the backend agent's face of the IIS certificate store: real certificates made and read
// with Debian's openssl command, kept under InstallPath/SSL/<site index>/ (<thumbprint>.crt and .key, pending.key);
// a site's certificate (SSLCertHash) and its AccessSSLFlags live on the shared metabase.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Minonex.Lib.Backend;
using Minonex.Services.w3svc;

namespace SSL
{
	public class SSLManager : MarshalByRefObject
	{
		const int c_accessSSL = 8;

		// The certificate's property names and the openssl names of the same subject parts.
		static readonly string[,] c_names = { { "Country", "C" }, { "State", "ST" }, { "Location", "L" },
			{ "Organization", "O" }, { "OrgUnit", "OU" }, { "CommonName", "CN" }, { "Email", "emailAddress" } };

		private string m_site;
		private int m_index;

		public SSLManager()
		{
		}

		public SSLManager(string site, int index)
		{
			SetSiteInfo(site, index);
		}

		public void SetSiteInfo(string site, int index)
		{
			m_site = site;
			m_index = index;
		}

		// The certificate request for the site; its private key stays pending until the certificate comes back.
		public string GenRequest(Hashtable props)
		{
			string store = Store;
			string config = WriteConfig(store, props, 0);
			try
			{
				string request = OpenSSL("req -new -newkey rsa:2048 -nodes -utf8 -config " + Quote(config)
					+ " -keyout " + Quote(Path.Combine(store, "pending.key")), null);
				ActionLog.Info("SSL: certificate request made for " + Name + ", its key kept pending");
				return request;
			}
			finally
			{
				File.Delete(config);
			}
		}

		// Installs the issued certificate with the pending key, and writes its text to path as IIS does.
		public void InstallCertForOrganization(string pemText, string path)
		{
			string store = Store;
			string pending = Path.Combine(store, "pending.key");
			if (!File.Exists(pending))
				throw new Exception("No pending certificate request for " + Name + ": generate a request first");
			string crt = Path.Combine(store, "new.crt");
			File.WriteAllText(crt, pemText);
			try
			{
				Install(crt, pending);
			}
			finally
			{
				File.Delete(crt);
			}
			File.Delete(pending);
			File.WriteAllText(LocalFiles.Local(path), pemText);
		}

		// certId (the thumbprint in hex) -> the certificate's properties, for every certificate in the site's store.
		public Hashtable EnumerateCertForOrganization()
		{
			Hashtable certs = new Hashtable();
			foreach (string crt in Directory.GetFiles(Store, "*.crt"))
				certs[Path.GetFileNameWithoutExtension(crt)] = Props(crt);
			return certs;
		}

		public void AssignCertToSite(byte[] keyId)
		{
			CertFile(keyId);
			Hashtable node = SiteNode();
			node["SSLCertHash"] = keyId;
			node["SSLStoreName"] = "MY";
			ActionLog.Info("SSL: certificate " + Hex(keyId) + " assigned to " + Name);
		}

		public Hashtable GetSiteCertInfo()
		{
			byte[] keyId = SiteNode()["SSLCertHash"] as byte[];
			if (keyId == null)
				throw new Exception("No certificate is assigned to " + Name);
			return Props(CertFile(keyId));
		}

		public void RemoveCertFromSite()
		{
			SiteNode().Remove("SSLCertHash");
			SiteNode().Remove("SSLStoreName");
			ActionLog.Info("SSL: certificate removed from " + Name);
		}

		// Deletes the certificate from the store (and from the site, if it is the site's) and the file at path.
		public void UnInstallCertForOrganization(byte[] keyId, string path)
		{
			string crt = CertFile(keyId);
			if (Hex(SiteNode()["SSLCertHash"] as byte[]) == Hex(keyId))
				RemoveCertFromSite();
			File.Delete(crt);
			File.Delete(Path.ChangeExtension(crt, ".key"));
			if (path != null && File.Exists(LocalFiles.Local(path)))
				File.Delete(LocalFiles.Local(path));
			ActionLog.Info("SSL: certificate " + Hex(keyId) + " uninstalled from " + Name);
		}

		// Require SSL: AccessSSLFlags of the site's ROOT, else inherited from the site's node (which SSLBackend sets too).
		public bool RequireSSL
		{
			get
			{
				object flags = Metabase.Get(m_index + "/root", "AccessSSLFlags") ?? SiteNode()["AccessSSLFlags"];
				return flags != null && (Convert.ToInt32(flags) & c_accessSSL) != 0;
			}
			set
			{
				SiteNode();
				Metabase.Set(m_index + "/root", "AccessSSLFlags", value ? c_accessSSL : 0);
				ActionLog.Info("SSL: " + Name + " requires SSL: " + value);
			}
		}

		// A self-signed certificate (subject from C ST L O OU CN emailAddress), installed and assigned to the site.
		public void AssignOpenSSLDefaultCertificate(int index, string homedir, Hashtable props)
		{
			m_index = index;
			string store = Store;
			string config = WriteConfig(store, props, 1);
			string crt = Path.Combine(store, "default.crt"), key = Path.Combine(store, "default.key");
			try
			{
				OpenSSL("req -x509 -days 365 -newkey rsa:2048 -nodes -utf8 -config " + Quote(config)
					+ " -keyout " + Quote(key) + " -out " + Quote(crt), null);
				AssignCertToSite(Install(crt, key));
			}
			finally
			{
				File.Delete(config);
				File.Delete(crt);
				File.Delete(key);
			}
		}

		// Empties the store of a new site: what an earlier site of that index left there is not the new one's.
		internal static void ClearStore(int index)
		{
			Directory.Delete(new SSLManager(null, index).Store, true);
		}

		// Puts a certificate and its key into the store; its thumbprint.
		internal byte[] Install(string crt, string key)
		{
			if (OpenSSL("x509 -noout -pubkey -in " + Quote(crt), null) != OpenSSL("pkey -pubout -in " + Quote(key), null))
				throw new Exception("The certificate does not match the private key of " + Name);
			byte[] keyId = (byte[])Props(crt)["KeyId"];
			string stored = Path.Combine(Store, Hex(keyId));
			OpenSSL("x509 -in " + Quote(crt) + " -out " + Quote(stored + ".crt"), null);
			File.Copy(key, stored + ".key", true);
			ActionLog.Info("SSL: certificate " + Hex(keyId) + " installed for " + Name);
			return keyId;
		}

		// The stored certificate file of keyId.
		internal string CertFile(byte[] keyId)
		{
			string crt = Path.Combine(Store, Hex(keyId) + ".crt");
			if (keyId == null || !File.Exists(crt))
				throw new Exception("No certificate with KeyId " + Hex(keyId) + " in the store of " + Name);
			return crt;
		}

		string Name
		{
			get { return "site " + m_index + (m_site == null ? "" : " (" + m_site + ")"); }
		}

		// The site's metabase node; throws for an unknown site.
		Hashtable SiteNode()
		{
			Hashtable node = Metabase.Node(m_index.ToString(), false);
			if (node == null)
				throw new Exception("Unknown web " + Name);
			return node;
		}

		// InstallPath/SSL/<index>, created when missing.
		internal string Store
		{
			get
			{
				if (m_index <= 0)
					throw new Exception("SSLManager: no site given");
				// Not closed: closing a key in Mono's registry empties every other open key of the same path.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(Minonex.WVH.Constants.SDPKEY);
				string install = key == null ? null : key.GetValue("InstallPath") as string;
				if (string.IsNullOrEmpty(install))
					throw new Exception(@"SSLManager: the registry value HKLM\" + Minonex.WVH.Constants.SDPKEY + @"\InstallPath is not set");
				string store = Path.Combine(LocalFiles.Local(install), "SSL", m_index.ToString());
				Directory.CreateDirectory(store);
				return store;
			}
		}

		// An openssl config file whose subject holds the given parts (names of column 0 or 1 of c_names).
		static string WriteConfig(string store, Hashtable props, int column)
		{
			StringBuilder text = new StringBuilder("[req]\nprompt = no\nstring_mask = utf8only\ndistinguished_name = dn\n[dn]\n");
			for (int i = 0; i < c_names.GetLength(0); i++)
			{
				string value = props[c_names[i, column]] as string;
				if (string.IsNullOrEmpty(value))
					continue;
				text.Append(c_names[i, 1] + " = ");
				foreach (char c in value)
					text.Append("\\\"'#$".IndexOf(c) >= 0 ? "\\" + c : c < ' ' ? " " : c.ToString());
				text.Append('\n');
			}
			string config = Path.Combine(store, "req.cnf");
			File.WriteAllText(config, text.ToString());
			return config;
		}

		// Subject parts by property name, Issuer (the issuer's CN, else O), TimeNotBefore/After {y,m,d,h,min,s}, KeyId.
		internal static Hashtable Props(string crt)
		{
			Hashtable props = new Hashtable(), issuer = new Hashtable();
			for (int i = 0; i < c_names.GetLength(0); i++)
				props[c_names[i, 0]] = "";
			string section = "";
			string text = OpenSSL("x509 -noout -subject -issuer -startdate -enddate -fingerprint -sha1 -dateopt iso_8601"
				+ " -nameopt sep_multiline,sname,utf8,-esc_msb -in " + Quote(crt), null);
			foreach (string line in text.Split('\n'))
			{
				int eq = line.IndexOf('=');
				if (eq < 0)
					continue;
				string name = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
				if (!line.StartsWith(" "))
					section = name;
				if (name == "notBefore" || name == "notAfter")
					props[name == "notBefore" ? "TimeNotBefore" : "TimeNotAfter"] =
						Array.ConvertAll(value.TrimEnd('Z').Split('-', ' ', ':'), int.Parse);
				else if (name.EndsWith("Fingerprint", StringComparison.OrdinalIgnoreCase))
					props["KeyId"] = Array.ConvertAll(value.Split(':'), b => Convert.ToByte(b, 16));
				else if (section == "issuer")
					issuer[name] = value;
				else if (section == "subject")
					for (int i = 0; i < c_names.GetLength(0); i++)
						if (c_names[i, 1] == name)
							props[c_names[i, 0]] = value;
			}
			props["Issuer"] = issuer["CN"] ?? issuer["O"] ?? "";
			return props;
		}

		// Runs openssl (password, if any, in the environment variable SSL_PASSWORD); its output, or throws with its errors.
		internal static string OpenSSL(string args, string password)
		{
			ProcessStartInfo info = new ProcessStartInfo("openssl", args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			if (password != null)
				info.EnvironmentVariables["SSL_PASSWORD"] = password;
			using (Process p = Process.Start(info))
			{
				Task<string> errors = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new Exception("openssl " + args.Substring(0, args.IndexOf(' ')) + " failed: " + errors.Result.Trim());
				return output;
			}
		}

		internal static string Quote(string path)
		{
			return "\"" + path + "\"";
		}

		static string Hex(byte[] bytes)
		{
			return bytes == null ? "(none)" : BitConverter.ToString(bytes).Replace("-", "");
		}
	}
}
