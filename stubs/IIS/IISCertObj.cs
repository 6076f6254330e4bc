// Stand-in for CERTOBJLib.IISCertObjClass, IIS's COM object that backs up and restores a site's certificate: PKCS#12
// files made and read with Debian's openssl command, over the certificate store of SSL.SSLManager.
using System;
using System.IO;
using Minonex.Lib.Backend;
using SSL;
using Minonex.Services.w3svc;

namespace CERTOBJLib
{
	public class IISCertObjClass
	{
		public string InstanceName;
		public string ServerName;

		// The site's assigned certificate with its private key into a PKCS#12 file.
		public void Export(string pfxPath, string password, bool privateKey, bool certChain, bool removeCert)
		{
			SSLManager manager = Manager();
			string crt = manager.CertFile((byte[])manager.GetSiteCertInfo()["KeyId"]);
			SSLManager.OpenSSL("pkcs12 -export -in " + SSLManager.Quote(crt) + " -inkey " + SSLManager.Quote(Path.ChangeExtension(crt, ".key"))
				+ " -out " + SSLManager.Quote(LocalFiles.Local(pfxPath)) + " -passout env:SSL_PASSWORD", password);
			ActionLog.Info("SSL: certificate of " + InstanceName + " exported to " + pfxPath);
		}

		// The certificate and key of a PKCS#12 file into the site's store, assigned to the site.
		public void Import(string pfxPath, string password, bool allowExport, bool overwrite)
		{
			SSLManager manager = Manager();
			string pfx = SSLManager.Quote(LocalFiles.Local(pfxPath));
			string crt = Path.Combine(manager.Store, "import.crt"), key = Path.Combine(manager.Store, "import.key");
			try
			{
				SSLManager.OpenSSL("pkcs12 -in " + pfx + " -nokeys -clcerts -passin env:SSL_PASSWORD -out " + SSLManager.Quote(crt), password);
				SSLManager.OpenSSL("pkcs12 -in " + pfx + " -nocerts -nodes -passin env:SSL_PASSWORD -out " + SSLManager.Quote(key), password);
				manager.AssignCertToSite(manager.Install(crt, key));
			}
			finally
			{
				File.Delete(crt);
				File.Delete(key);
			}
		}

		// The manager of the site named by InstanceName ("w3svc/5").
		SSLManager Manager()
		{
			int index;
			if (InstanceName == null || !int.TryParse(InstanceName.Substring(InstanceName.LastIndexOf('/') + 1), out index))
				throw new Exception("IISCertObj: InstanceName must be w3svc/<site index>, not " + InstanceName);
			return new SSLManager(null, index);
		}
	}
}
