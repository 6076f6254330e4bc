/*
 * Exercises the w3svc site component through the test host: provisioning and destroying sites,
 * their state, settings, pools, SSL, virtual directories, aliases, MIME types, custom errors, log
 * schedule, subdomains, export and import, events and IP changes. NewSite rebuilds a site on a
 * fresh home dir and makes it current, so later vsc calls and Cfg reads act on whichever site was
 * made current last. Results are checked through the metabase via the backend's GetProperty, the
 * site's config map, the file system, and list commands flattened by Items. Each test uses site
 * names of its own, so tests never touch each other's sites.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using MinonexBackendLib;
using Minonex.Lib.WVH;
using Minonex.ResourceManager;
using Minonex.Services.w3svc;
using Minonex.WVH;
using Xunit;
using static Backend.Tests.HostFixture;

namespace Backend.Tests
{
	public class SiteTests
	{
		static MinonexServiceBackend s_backend = new MinonexServiceBackend();

		/// <summary>
		/// Reads one property of a metabase path under w3svc, such as a site index or index/root.
		/// </summary>
		internal static object Meta(string path, string name)
		{
			return s_backend.GetProperty("IIS://localhost/w3svc/" + path, name);
		}

		internal static string Home(string name)
		{
			// Home dirs sit under /tmp/backend-tests, one per site name.
			return "/tmp/backend-tests/" + name + ".site.test";
		}

		internal static string Root(string name)
		{
			// The web root the tests expect inside a home dir.
			return Home(name) + "/Inetpub/wwwroot";
		}

		// The site NAME.site.test, made the current one on a fresh home dir; its metabase index.
		internal static string NewSite(string name, string items = "")
		{
			// Deleting the old home dir makes each run start with no content.
			if (Directory.Exists(Home(name)))
				Directory.Delete(Home(name), true);
			Run("site " + name + ".site.test homedir=" + Home(name) + " " + items);
			// The index comes from the config that the site command just filled in.
			return Cfg("Index").ToString();
		}

		// A config item of the current site's w3svc component.
		static object Cfg(string key)
		{
			// Reads the current site, so it follows the last site command.
			return Host.CurrentSite.W3svc.Data.config.map[key];
		}

		static Hashtable Dict(string line)
		{
			// List commands return an EDictionary, read here as a Hashtable.
			return (EDictionary)Run(line);
		}

		// The field of each listed item (the item itself when it is a string), in list order.
		static string Items(string line, string field = null)
		{
			// Keys are list positions 0 to Count-1, so each item lands in its own slot; with a
			// field given, each value is turned into a dictionary first and that field taken. An
			// empty list gives "", and two items give "a b".
			Hashtable list = Dict(line);
			string[] items = new string[list.Count];
			foreach (DictionaryEntry e in list)
				items[(int)e.Key] = (string)(field == null ? e.Value : ((Hashtable)EDictionary.Class2EDictionary(e.Value))[field]);
			return string.Join(" ", items);
		}

		static string Dump(string name)
		{
			// Clears a dump folder left by an earlier run; it doesn't create one.
			string dir = "/tmp/backend-tests/" + name + ".dump";
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			return dir;
		}

		[Fact]
		public void ProvisionMakesTheSiteAndDestroyRemovesIt()
		{
			Run("site provision.test homedir=/tmp/backend-tests/provision.test");
			// Falls back to -1 when Index isn't an int.
			int index = Host.CurrentSite.W3svc.Data.config.map["Index"] is int i ? i : -1;
			Assert.Equal("provision.test", Meta(index.ToString(), "ServerComment"));
			Assert.Contains("127.0.0.1:80:www.provision.test", ((ArrayList)Meta(index.ToString(), "ServerBindings")).ToArray());
			// The root path is the home dir as given, followed by a backslash path to the web
			// root.
			Assert.Equal(@"/tmp/backend-tests/provision.test\Inetpub\wwwroot", Meta(index + "/root", "Path"));
			Assert.True(System.IO.Directory.Exists("/tmp/backend-tests/provision.test/Inetpub/wwwroot"));
			// Without a pool setting the root runs in Shared_reseller.
			Assert.Equal("Shared_reseller", Meta(index + "/root", "AppPoolId"));
			Run("call vsc Destroy");
			// Destroy removes the site from the metabase.
			Assert.Equal(-1, new Minonex.Services.w3svc.w3svcBackendServer().GetSiteIndex("provision.test"));
		}

		[Fact]
		public void StopAndStartTheSiteWithItsSubDomains()
		{
			// MaxSubDomains=1 allows the one subdomain the test makes.
			string site = NewSite("sitelife", "MaxSubDomains=1");
			Run("call vsc CreateSubDomain Name=sub");
			Run("call vsc Stop");
			// Stop puts both the site and its subdomain at ServerState 4; with one subdomain,
			// SubDomainList is just that subdomain's index.
			Assert.Equal(4, Meta(site, "ServerState"));
			Assert.Equal(4, Meta((string)Cfg("SubDomainList"), "ServerState"));
			Run("call vsc Start");
			// Start brings both to 2.
			Assert.Equal(2, Meta(site, "ServerState"));
			Assert.Equal(2, Meta((string)Cfg("SubDomainList"), "ServerState"));
		}

		[Fact]
		public void ProvisionRefusesDotNetInASharedPoolAndGivesANameBasedSiteNoSsl()
		{
			// EnableDotNet in a shared pool is refused while provisioning, and no site is left in
			// the metabase.
			Assert.Equal("MSGID_WVH_E03EB93", Assert.ThrowsAny<Exception>(() => NewSite("sitedotnet", "EnableDotNet=true")).Message);
			Assert.Equal(-1, new w3svcBackendServer().GetSiteIndex("sitedotnet.site.test"));
			// its refusal of SSL can't be reached (reported): SSL and DefaultSSL are turned off instead
			NewSite("sitenossl", "SSL=true DefaultSSL=true");
			// Both flags read false afterwards, and the site doesn't require SSL.
			Assert.Equal(false, Cfg("SSL"));
			Assert.Equal(false, Cfg("DefaultSSL"));
			Assert.False((bool)Run("call vsc GetRequiresSSLFlag"));
		}

		[Fact]
		public void DestroyRemovesTheParkedDomainsHostedOnTheSite()
		{
			NewSite("sitepdhost");
			NewSite("sitepd");
			// sitepd is the working domain of all three; one is parked on sitepdhost and two on
			// sitepd itself, which is current when Destroy runs.
			Run("call sc AddParkedDomain web1.example.test sitepdhost.site.test pd-kept.site.test sitepd.site.test");
			Run("call sc AddParkedDomain web1.example.test sitepd.site.test pd-one.site.test sitepd.site.test");
			Run("call sc AddParkedDomain web1.example.test sitepd.site.test pd-two.site.test sitepd.site.test");
			Run("call vsc Destroy");
			// Only the entry parked on the other site survives.
			Assert.Equal("web1.example.test:sitepdhost.site.test:pd-kept.site.test:sitepd.site.test", Items("call sc ListParkedDomains sitepd.site.test"));
		}

		[Fact]
		public void UpdateItemsSetsTheSiteItsSubDomainsAndItsSharedSslDir()
		{
			// Host of the shared SSL folder, made first so the site made next is the current one.
			int host = int.Parse(NewSite("sitesslhost"));
			string site = NewSite("siteitems", "MaxSubDomains=1 DefaultDocument=index.htm");
			Run("call vsc CreateSubDomain Name=sub");
			// One set call reaches three levels: SSI goes to the site, MaxConnections to the
			// subdomain, DefaultDocument to the root.
			Run("set vsc SSI=true MaxConnections=50 DefaultDocument=index.htm,home.htm SharedSSL=true SharedSSLHost=sitesslhost.site.test");
			Assert.Equal(true, Meta(site, "SSI"));
			Assert.Equal(50, Meta((string)Cfg("SubDomainList"), "MaxConnections"));
			Assert.Equal("index.htm,home.htm", Meta(site + "/root", "DefaultDoc"));
			// Shared SSL gives a URL of the host followed by the site name, and a folder under the
			// host's root, named after the site, with the site's root path.
			Assert.Equal("https://sitesslhost.site.test/siteitems.site.test", Cfg("SharedSSLURL"));
			Assert.Equal(Meta(site + "/root", "Path"), Meta(host + "/root/siteitems.site.test", "Path"));
			Run("set vsc SharedSSL=false");
			// Turning shared SSL off removes that folder from the host.
			Assert.Throws<DirectoryNotFoundException>(() => Meta(host + "/root/siteitems.site.test", "Path"));
		}

		[Fact]
		public void DefaultSslInstallsAndRemovesTheDefaultCertificate()
		{
			// Default SSL needs an IP-based site.
			string site = NewSite("sitedefssl", "ipbased=true ip=10.9.0.1");
			Run("set vsc DefaultSSL=true");
			// Turning it on installs a certificate for the site's name, requires SSL and moves the
			// URL to https.
			Assert.Equal("sitedefssl.site.test", Dict("call vsc SSLGetSiteCertInfo")["CommonName"]);
			Assert.True((bool)Run("call vsc GetRequiresSSLFlag"));
			Assert.Equal("https://sitedefssl.site.test", Cfg("URL"));
			Run("set vsc DefaultSSL=false");
			Assert.False((bool)Run("call vsc GetRequiresSSLFlag"));
			// Turning it off clears the secure binding and the https URL but leaves the
			// certificate installed.
			Assert.Equal("", Meta(site, "SecureBindings"));
			Assert.Equal("http://sitedefssl.site.test", Cfg("URL"));
			W3SVCSSLCertificate cert = Assert.IsType<W3SVCSSLCertificate>(Assert.Single(Dict("call vsc SSLEnumerateCertificateForSite").Values));
			// The key id goes as uppercase hex without dashes; the server component uninstalls it
			// given the site name and index.
			Run("call sci SSLUninstallCertificate " + BitConverter.ToString(cert.KeyId).Replace("-", "") + " sitedefssl.site.test " + site);
			// With the certificate gone, cert info falls back to Default Web Site.
			Assert.Equal("Default Web Site", Dict("call vsc SSLGetSiteCertInfo")["CommonName"]);
		}

		[Fact]
		public void UpdateItemsRefusesDefaultSslOnANameBasedSiteAndAnUnknownSharedSslHost()
		{
			NewSite("siterefuse");
			// A name-based site can't take default SSL, and a shared SSL host must exist.
			Assert.Equal("MSGID_WVH_13DEE247", Error("set vsc DefaultSSL=true").Message);
			Assert.Equal("Specified Host Not Found", Error("set vsc SharedSSL=true SharedSSLHost=nosuch.site.test").Message);
			// The site still takes settings after both refusals.
			Run("set vsc SSI=true");
		}

		[Fact]
		public void APoolChangeMovesTheSiteWithItsSubDomainsAndAllowsDotNet()
		{
			NewSite("sitepool", "MaxSubDomains=1");
			Run("call vsc CreateSubDomain Name=sub");
			// Refused while the site shares a pool.
			Assert.Equal("MSGID_WVH_E03EB93", Error("set vsc EnableDotNet=true").Message);
			// A pool of its own is named after the site and applied to the site, its subdomain's
			// root and the site's entry under site 1's root, after which .NET is allowed.
			Run("set vsc IISApplProtection=1");
			Assert.Equal("sitepool.site.test", Cfg("AppPoolId"));
			Assert.Equal("sitepool.site.test", Meta(Cfg("SubDomainList") + "/root", "AppPoolId"));
			Assert.Equal("sitepool.site.test", Meta("1/root/sitepool.site.test", "AppPoolId"));
			Run("set vsc EnableDotNet=true");
		}

		[Fact]
		public void UsageIsTheSubDomainCount()
		{
			NewSite("sitequota", "MaxSubDomains=2");
			Run("call vsc CreateSubDomain Name=a");
			// The subdomain count is reported as usage for the quota id passed here; one subdomain
			// made gives 1.
			QuotaData[] quotas = (QuotaData[])Run("call vsc GetUsageAndAllocations E06C0486-DB98-466b-BF30-5F1BF5184CBB");
			Assert.Equal(1, quotas[0].usage);
		}

		[Fact]
		public void ExportThenImportIntoANewSiteBringsItBack()
		{
			// The source site carries one of each exported kind: a subdomain, a virtual directory,
			// files in both, an alias, a MIME type, a log schedule and a default certificate.
			string site = NewSite("siteexp", "ipbased=true ip=10.9.0.2 MaxSubDomains=1 SiteLogs=true");
			Run("call vsc CreateSubDomain Name=blog");
			Run("call vsc CreateVirtualDirectory \"\" gallery Inetpub/wwwroot/pics");
			File.WriteAllText(Root("siteexp") + "/pics/a.htm", "a");
			File.WriteAllText(Root("siteexp") + "/blog/b.htm", "b");
			Run("call vsc AddHostHeader Port=80;Name=alias.siteexp.test");
			Run("call vsc AddMimeType Extension=md;Mimetype=text/markdown");
			Run("call vsc SetLogSchedule " + site + " 3 5");
			Run("set vsc DefaultSSL=true");
			Run("call vsc Export " + Dump("siteexp"));
			site = NewSite("siteimp", "ipbased=true ip=10.9.0.3 MaxSubDomains=1 SiteLogs=true");
			// Imported into a fresh site from the folder Dump gave for the export.
			Run("call vsc Import /tmp/backend-tests/siteexp.dump");
			Assert.Equal("gallery", Items("call vsc ListVirtualDirectory \"\""));
			// Subdomains are renamed to the new site's domain, while the alias keeps its name.
			Assert.Equal("blog.siteimp.site.test", Items("call vsc ListSubDomains", "Name"));
			Assert.Contains("alias.siteexp.test", Items("call vsc ListHostHeader", "Name"));
			Assert.Equal(".md", Items("call vsc ListMimeType", "Extension"));
			Assert.Equal(3, Run("call vsc GetLogSchedule " + site));
			Assert.Equal(5, Run("call vsc GetLogFileSize " + site));
			Assert.Equal("a", File.ReadAllText(Root("siteimp") + "/pics/a.htm"));
			Assert.Equal("b", File.ReadAllText(Root("siteimp") + "/blog/b.htm"));
			// The certificate still names the exported site.
			Assert.Equal("siteexp.site.test", Dict("call vsc SSLGetSiteCertInfo")["CommonName"]);
		}

		[Fact]
		public void VirtualDirectoriesAreMadeListedMovedAndRemoved()
		{
			NewSite("sitevdir");
			Run("call vsc CreateVirtualDirectory \"\" docs Inetpub/wwwroot/docs");
			// Nested under docs, with a path outside the web root.
			Run("call vsc CreateVirtualDirectory docs old /old");
			Assert.Equal("docs", Items("call vsc ListVirtualDirectory \"\""));
			// Paths come back relative to the home dir, with backslashes.
			Assert.Equal(@"\old", Run("call vsc GetVirtualDirectoryPath docs old"));
			Run("call vsc SetVirtualDirectoryPath docs /manual");
			Assert.Equal(@"\manual", ((VirtualDirectoryInfo)Run("call vsc GetVirtualDirectory \"\" docs")).HomeDir);
			// Setting a path makes its folder under the home dir.
			Assert.True(Directory.Exists(Home("sitevdir") + "/manual"));
			Run("call vsc RemoveVirtualDirectory \"\" docs");
			// Removing docs leaves an empty list.
			Assert.Equal("", Items("call vsc ListVirtualDirectory \"\""));
		}

		[Fact]
		public void PathsOutsideTheHomeDirAreRefused()
		{
			NewSite("siteout");
			Run("call vsc CreateVirtualDirectory \"\" docs /docs");
			// Paths that climb out of the home dir are refused with one message, whether for a new
			// directory, a new path or a custom error file.
			Assert.Equal("MSGID_WVH_1A0BCDD1", Error("call vsc CreateVirtualDirectory \"\" etc ../../etc").Message);
			Assert.Equal("MSGID_WVH_1A0BCDD1", Error("call vsc SetVirtualDirectoryPath docs /tmp/../../etc").Message);
			Assert.Equal("MSGID_WVH_1A0BCDD1", Error("call vsc SetCustomError 404 FILE ../404.htm").Message);
			// The refused calls leave docs as it was.
			Assert.Equal(@"\docs", Run("call vsc GetVirtualDirectoryPath \"\" docs"));
			Assert.Equal("docs", Items("call vsc ListVirtualDirectory \"\""));
		}

		[Fact]
		public void DomainAliasesAreAddedEditedAndRemoved()
		{
			string site = NewSite("sitealias");
			Run("call vsc AddHostHeader Port=80;Name=one.sitealias.test");
			// Edit replaces both the port and the name of a header.
			Run("call vsc EditHostHeader Port=80;Name=one.sitealias.test Port=8080;Name=two.sitealias.test");
			// The site's own name and its www form stay first in the list.
			Assert.Equal("sitealias.site.test www.sitealias.site.test two.sitealias.test", Items("call vsc ListHostHeader", "Name"));
			Assert.Contains("127.0.0.1:8080:two.sitealias.test", ((ArrayList)Meta(site, "ServerBindings")).ToArray());
			Run("call vsc RemoveHostHeader Port=8080;Name=two.sitealias.test");
			Assert.Equal("sitealias.site.test www.sitealias.site.test", Items("call vsc ListHostHeader", "Name"));
		}

		[Fact]
		public void AliasPortsOutside1To65535AreRefused()
		{
			NewSite("siteport");
			// Ports must lie in 1..65535: 0 and 65536 are refused, 65535 is taken.
			Assert.Equal("MSGID_WVH_35C746A5", Error("call vsc AddHostHeader Port=0;Name=a.siteport.test").Message);
			Assert.Equal("MSGID_WVH_35C746A5", Error("call vsc AddHostHeader Port=65536;Name=a.siteport.test").Message);
			Run("call vsc AddHostHeader Port=65535;Name=a.siteport.test");
		}

		[Fact]
		public void MimeTypesAreAddedListedAndRemoved()
		{
			NewSite("sitemime");
			Run("call vsc AddMimeType Extension=md;Mimetype=text/markdown");
			// Extensions are kept with a leading dot whether given with one or not.
			Run("call vsc AddMimeType Extension=.svgz;Mimetype=image/svg+xml");
			Assert.Equal(".md .svgz", Items("call vsc ListMimeType", "Extension"));
			// Removal matches on the dotted form.
			Run("call vsc RemoveMimeType Extension=.md;Mimetype=text/markdown");
			Assert.Equal("image/svg+xml", Items("call vsc ListMimeType", "Mimetype"));
		}

		[Fact]
		public void CustomErrorsComeFromAnUploadedFileAUrlOrTheDefault()
		{
			NewSite("siteerr");
			File.WriteAllText("/tmp/backend-tests/siteerr.htm", "gone");
			// An upload name that climbs out of the error folder is refused.
			Assert.Equal("MSGID_WVH_1A0BCDD1", Error("call vsc UploadCustomErrorFile @/tmp/backend-tests/siteerr.htm ../404.htm").Message);
			Run("call vsc UploadCustomErrorFile @/tmp/backend-tests/siteerr.htm 404.htm");
			// Uploads land in CustomErrorFiles under the web root.
			Assert.Equal("gone", File.ReadAllText(Root("siteerr") + "/CustomErrorFiles/404.htm"));
			Run("call vsc SetCustomError 404 FILE Inetpub/wwwroot/CustomErrorFiles/404.htm");
			// A FILE error path is stored with backslashes; a URL path gets a leading slash.
			Assert.Equal(@"Inetpub\wwwroot\CustomErrorFiles\404.htm", Dict("call vsc GetCustomError 404")["m_Path"]);
			Run("call vsc SetCustomError 500 URL errors/500.asp");
			Assert.Equal("/errors/500.asp", Dict("call vsc GetCustomError 500")["m_Path"]);
			Run("call vsc SetCustomError 404 DEFAULT \"\"");
			// DEFAULT points the error back at the stock help page.
			Assert.Equal(@"C:\WINDOWS\help\iisHelp\common\404.htm", Dict("call vsc GetCustomError 404")["m_Path"]);
			// The list holds five entries, and only the 500 set here is a URL.
			Assert.Equal("FILE FILE FILE FILE URL", Items("call vsc ListCustomErrors", "m_MessageType"));
		}

		[Fact]
		public void TheLogScheduleIsSetAndRead()
		{
			string other = NewSite("sitelogother"), site = NewSite("sitelog");
			// The arguments are the site index, the schedule and a size.
			Run("call vsc SetLogSchedule " + site + " 3 5");
			// The size is stored in bytes: 5 × 1048576 = 5242880.
			Assert.Equal(5242880, Meta(site, "LogFileTruncateSize"));
			Assert.Equal(3, Run("call vsc GetLogSchedule " + site));
			Assert.Equal(5, Run("call vsc GetLogFileSize " + site));
			// Another site's index is refused; only the current site can be set.
			Assert.IsType<CatchAllW3SvcException>(Error("call vsc SetLogSchedule " + other + " 3 5"));
		}

		[Fact]
		public void SubDomainsAreCreatedListedEditedAndDeleted()
		{
			string other = NewSite("sitesubother");
			NewSite("sitesub", "MaxSubDomains=1");
			Run("call vsc CreateSubDomain Name=news");
			string sub = (string)Cfg("SubDomainList");
			// Another site's index passed as a subdomain is refused for both edit and delete, and
			// that site survives.
			Assert.IsType<InvalidSubDomainException>(Error("call vsc EditSubDomain MetaIndex=" + other + ";HomeDir=Inetpub/wwwroot/news"));
			Assert.IsType<InvalidSubDomainException>(Error("call vsc DeleteSubDomain " + other));
			Assert.Equal(other, new w3svcBackendServer().GetSiteIndex("sitesubother.site.test").ToString());
			// The count and the list show the one subdomain.
			Assert.Equal(1, Cfg("CurrentSubDomainCount"));
			Assert.Equal("news.sitesub.site.test", Items("call vsc ListSubDomains", "Name"));
			Assert.Equal(@"\Inetpub\wwwroot\news", Dict("call vsc GetSubDomainInfo " + sub)["HomeDir"]);
			// Editing to a folder that doesn't exist fails; once the folder is made, the same kind
			// of edit goes through.
			Assert.IsType<CatchAllW3SvcException>(Error("call vsc EditSubDomain MetaIndex=" + sub + ";HomeDir=Inetpub/wwwroot/missing"));
			Directory.CreateDirectory(Root("sitesub") + "/other");
			Run("call vsc EditSubDomain MetaIndex=" + sub + ";HomeDir=Inetpub/wwwroot/other");
			Assert.Equal(@"\Inetpub\wwwroot\other", Dict("call vsc GetSubDomainInfo " + sub)["HomeDir"]);
			Run("call vsc DeleteSubDomain " + sub);
			Assert.Equal("", Items("call vsc ListSubDomains", "Name"));
			// Deleting removes the subdomain's site from the metabase.
			Assert.Equal(-1, new w3svcBackendServer().GetSiteIndex("news.sitesub.site.test"));
		}

		[Fact]
		public void CreateSubDomainChecksTheQuotaTheNameAndDuplicates()
		{
			NewSite("sitesdrule", "MaxSubDomains=2");
			Run("call vsc CreateSubDomain Name=one");
			Run("call vsc AddHostHeader Port=80;Name=alias.sitesdrule.site.test");
			// A name is a duplicate when its full name under the site already exists as a
			// subdomain or as a host header, as with the alias added above.
			Assert.IsType<DuplicateSubDomainsException>(Error("call vsc CreateSubDomain Name=one"));
			Assert.IsType<DuplicateSubDomainsException>(Error("call vsc CreateSubDomain Name=alias"));
			// An underscore is refused, and so is a 50-character name.
			Assert.IsType<InvalidSubDomainException>(Error("call vsc CreateSubDomain Name=bad_name"));
			Assert.IsType<ValidationDomainLengthException>(Error("call vsc CreateSubDomain Name=" + new string('a', 50)));
			Run("call vsc CreateSubDomain Name=two");
			// A third subdomain exceeds MaxSubDomains=2.
			Assert.IsType<SubDomainQuotaExceededException>(Error("call vsc CreateSubDomain Name=three"));
		}

		[Fact]
		public void DeleteSubDomainKeepsTheListWellFormed()
		{
			NewSite("sitesdlist", "MaxSubDomains=3");
			foreach (string name in new[] { "a", "b", "c" })
				Run("call vsc CreateSubDomain Name=" + name);
			// SubDomainList is a comma-joined list of metabase indexes.
			string[] subs = ((string)Cfg("SubDomainList")).Split(',');
			// Deleting the middle, then the first, then the last checks that no stray comma is
			// left: a,b,c becomes a,c, then c, then an empty string.
			Run("call vsc DeleteSubDomain " + subs[1]);
			Assert.Equal(subs[0] + "," + subs[2], Cfg("SubDomainList"));
			Run("call vsc DeleteSubDomain " + subs[0]);
			Assert.Equal(subs[2], Cfg("SubDomainList"));
			Run("call vsc DeleteSubDomain " + subs[2]);
			Assert.Equal("", Cfg("SubDomainList"));
			// The counter returns to 0.
			Assert.Equal(0, Cfg("CurrentSubDomainCount"));
		}

		[Fact]
		public void ACertificateIsRequestedInstalledAssignedRemovedAndUninstalled()
		{
			// An IP-based site; Dump gives a cleared folder for the request and CA files.
			string site = NewSite("sitecert", "ipbased=true ip=10.9.0.4"), ca = Dump("sitecert") + "/";
			Directory.CreateDirectory(ca);
			File.WriteAllText(ca + "req.csr", (string)Run("call vsc SSLGenerateRequest \"CommonName=sitecert.site.test;Company=Cert Ltd\""));
			OpenSsl("req -x509 -newkey rsa:2048 -nodes -subj /CN=Test-CA -days 2 -keyout " + ca + "ca.key -out " + ca + "ca.crt");
			// The CA signs the request with a fixed serial.
			OpenSsl("x509 -req -set_serial 1 -days 2 -in " + ca + "req.csr -CA " + ca + "ca.crt -CAkey " + ca + "ca.key -out " + ca + "site.crt");
			Run("call vsc SSLInstallCertForSite @" + ca + "site.crt");
			Hashtable certs = Dict("call vsc SSLEnumerateCertificateForSite");
			W3SVCSSLCertificate cert = Assert.IsType<W3SVCSSLCertificate>(Assert.Single(certs.Values));
			Assert.Equal("Test-CA", cert.Issuer);
			string keyId = BitConverter.ToString(cert.KeyId).Replace("-", "");
			// Assigned by key id, as uppercase hex without dashes.
			Run("call vsc SSLAssignCertificateToSite " + keyId);
			Assert.Equal("Cert Ltd", Dict("call vsc SSLGetSiteCertInfo")["Company"]);
			// The same info can be read through the site name and index.
			Assert.Equal("Cert Ltd", Dict("call vsc GetSSLEnableSiteCertInfo sitecert.site.test " + site)["Company"]);
			// Assigning moves the URL to https and requires SSL, which can then be turned off on
			// its own.
			Assert.Equal("https://sitecert.site.test", Cfg("URL"));
			Assert.True((bool)Run("call vsc GetRequiresSSLFlag"));
			Run("call vsc SetRequiresSSLFlag false");
			Assert.False((bool)Run("call vsc GetRequiresSSLFlag"));
			Run("call vsc SSLRemoveCertificateFromSite");
			// With the certificate removed, reading its info fails.
			Error("call vsc SSLGetSiteCertInfo");
			Run("call vsc SSLUninstallCertificate " + keyId);
			Assert.Empty(Dict("call vsc SSLEnumerateCertificateForSite"));
		}

		[Fact]
		public void OtherPlugInsSetDefaultDocumentsCapBandwidthAndResetPermissions()
		{
			string site = NewSite("siteother", "DefaultDocument=index.htm");
			// Add appends a default document and Del removes it; the change also reaches the
			// site's entry under site 1's root.
			Run("call vsc UpdateW3svcConfig default.asp Add");
			Assert.Equal("index.htm,default.asp", Meta(site + "/root", "DefaultDoc"));
			Assert.Equal("index.htm,default.asp", Meta("1/root/siteother.site.test", "DefaultDoc"));
			Run("call vsc UpdateW3svcConfig default.asp Del");
			Assert.Equal("index.htm", Meta(site + "/root", "DefaultDoc"));
			Run("call vsc UpdateW3svcConfig default.aspx Add");
			Run("call vsc UpdateW3svcConfig default.asp Add");
			Run("call vsc UpdateW3svcConfig index.htm Del");
			// Removing the original first document leaves the added two in the order they were
			// added.
			Assert.Equal("default.aspx,default.asp", Meta(site + "/root", "DefaultDoc"));
			Run("call vsc UpdateW3svcConfig default.asp Del");
			Assert.Equal("default.aspx", Meta(site + "/root", "DefaultDoc"));
			Run("event CapBandwidth");
			// Capping redirects the root to /bwlimit.htm; uncapping removes the property, so
			// reading it throws.
			Assert.Equal("/bwlimit.htm", Meta(site + "/root", "HttpRedirect"));
			Run("event UncapBandwidth");
			Assert.Throws<ArgumentException>(() => Meta(site + "/root", "HttpRedirect"));
			Run("event ResetVSCPermissions");
			// Reset gives the anonymous user read access on the home dir, read back through the
			// Permissions path.
			Assert.StartsWith(Cfg("AnonymousUserName") + ": read", (string)Meta("Permissions", (string)Cfg("HomeDir")));
		}

		[Fact]
		public void ChangeIpRebindsTheSiteAndItsSubDomains()
		{
			string site = NewSite("sitechip", "MaxSubDomains=1");
			Run("call vsc CreateSubDomain Name=sub");
			// Every binding on the old address moves to the new one, keeping port and header,
			// including the header-less one, and the preview URL follows.
			Run("event changeip 127.0.0.1 10.9.0.5");
			Assert.Equal(new object[] { "10.9.0.5:80:sitechip.site.test", "10.9.0.5:80:www.sitechip.site.test", "10.9.0.5:80:" }, ((ArrayList)Meta(site, "ServerBindings")).ToArray());
			Assert.Equal(new object[] { "10.9.0.5:80:sub.sitechip.site.test", "10.9.0.5:80:www.sub.sitechip.site.test" }, ((ArrayList)Meta((string)Cfg("SubDomainList"), "ServerBindings")).ToArray());
			Assert.Equal("http://10.9.0.5", Cfg("PreviewURL"));
		}
	}
}
