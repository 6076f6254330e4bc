/*
 * Exercises the w3svc server component and server instance through the test host's Run and Error
 * helpers. Results are checked against the metabase via the backend's GetProperty, the registry,
 * DNS zone files and the file system. The parked-domain tests share one parking site, which Site
 * creates on first use and later calls reuse. Each of those tests gives its domains a working
 * domain of its own, so no two tests' Parked lists overlap. Tests that change shared state, such
 * as unify mode or the SimulateStats flag, put it back in a finally block.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Minonex.Lib.Backend;
using Minonex.Lib.WVH;
using Minonex.Services.w3svc;
using Minonex.Services.w3svc.Backend;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;
using MinonexBackendLib;
using Xunit;
using static Backend.Tests.HostFixture;

namespace Backend.Tests
{
	// The w3svc server component (parked domains) and server instance (service, registry, pools, statistics,
	// default site SSL, ASP components), through the host.
	public class ServerTests
	{
		/// <summary>
		/// c_pd is the fixed prefix of every ListParkedDomains entry for this parking site: the
		/// server, then the parking site, with the parked and working domains following, as in
		/// web1.example.test:srv.srv.test:add.srv.test:w2.srv.test.
		/// </summary>
		const string c_site = "srv.srv.test", c_home = "/tmp/backend-tests/" + c_site, c_pd = "web1.example.test:" + c_site + ":";
		/// <summary>
		/// The default site by name and metabase index; the quotes keep the name with its space as
		/// one argument.
		/// </summary>
		const string c_dflt = "\"Default Web Site\" 1";
		/// <summary>
		/// One backend shared by all tests here, used to read metabase properties and the server
		/// address.
		/// </summary>
		static MinonexServiceBackend s_backend = new MinonexServiceBackend();

		// The parking site, in a pool of its own; its index.
		static int Site()
		{
			// Creates the site only when the metabase lacks it, so tests share one parking site; a
			// home dir left by an earlier run is removed first, and IISApplProtection=1 gives the
			// site a pool of its own.
			if (new w3svcBackendServer().GetSiteIndex(c_site) == -1)
			{
				if (Directory.Exists(c_home))
					Directory.Delete(c_home, true);
				Run("site " + c_site + " homedir=" + c_home + " IISApplProtection=1");
			}
			// Looked up again so the index returned is that of the site as it now exists.
			return new w3svcBackendServer().GetSiteIndex(c_site);
		}

		static object Meta(string path, string name)
		{
			return s_backend.GetProperty("IIS://localhost/w3svc/" + path, name);
		}

		static ArrayList Bindings()
		{
			// Host-header bindings of the parking site, as ip:port:header strings.
			return (ArrayList)Meta(Site().ToString(), "ServerBindings");
		}

		static string Zone(string name)
		{
			// The zone file the DNS step writes, under the test binary's util/zones folder, named
			// after the domain with a .dns extension.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "util", "zones", name + ".dns");
		}

		static object Park(string verb, string domain, string working)
		{
			// verb is Add or Remove, giving AddParkedDomain or RemoveParkedDomain; the server and
			// parking site are fixed, so only the parked and working domains vary.
			return Run("call sc " + verb + "ParkedDomain web1.example.test " + c_site + " " + domain + " " + working);
		}

		static string[] Parked(string working)
		{
			// Entries filed under one working domain, sorted so assertions don't depend on the
			// order the component keeps them in.
			return ((Hashtable)(EDictionary)Run("call sc ListParkedDomains " + working)).Values.Cast<string>().OrderBy(s => s).ToArray();
		}

		static RegistryKey Key(string sub)
		{
			// not closed: under Mono, closing a key breaks the other open keys on its path
			return Registry.LocalMachine.CreateSubKey(Constants.SDPKEY + sub);
		}

		[Fact]
		public void AddParkedDomainAddsHeadersEntryAndZone()
		{
			// Makes sure the parking site exists; the removal in finally keeps a rerun from
			// meeting a duplicate.
			Site();
			Park("Add", "add.srv.test", "w2.srv.test");
			try
			{
				// Both the bare domain and its www form become bindings on port 80 of the loopback
				// address.
				Assert.Contains("127.0.0.1:80:add.srv.test", Bindings().ToArray());
				Assert.Contains("127.0.0.1:80:www.add.srv.test", Bindings().ToArray());
				Assert.Equal(new[] { c_pd + "add.srv.test:w2.srv.test" }, Parked("w2.srv.test"));
				string zone = File.ReadAllText(Zone("add.srv.test"));
				// The zone names this server as SOA and NS and points the domain and its www name
				// at 127.0.0.1.
				Assert.Contains("@ 3600 SOA web1.example.test ", zone);
				Assert.Contains("@ 3600 NS web1.example.test", zone);
				Assert.Contains("@ 3600 A 127.0.0.1", zone);
				Assert.Contains("www 3600 A 127.0.0.1", zone);
			}
			finally
			{
				Park("Remove", "add.srv.test", "w2.srv.test");
			}
		}

		[Fact]
		public void RemoveParkedDomainUndoesItAndKeepsTheListWellFormed()
		{
			Site();
			foreach (string d in new[] { "r1", "r2", "r3", "r4" })
				Park("Add", d + ".srv.test", "w3.srv.test");
			// Removing the first of four, then the last two, covers removal at the head and the
			// tail; the remaining entries must survive intact.
			Park("Remove", "r1.srv.test", "w3.srv.test");
			Assert.Equal(new[] { c_pd + "r2.srv.test:w3.srv.test", c_pd + "r3.srv.test:w3.srv.test", c_pd + "r4.srv.test:w3.srv.test" }, Parked("w3.srv.test"));
			Park("Remove", "r3.srv.test", "w3.srv.test");
			Park("Remove", "r4.srv.test", "w3.srv.test");
			Assert.Equal(new[] { c_pd + "r2.srv.test:w3.srv.test" }, Parked("w3.srv.test"));
			// r1's www binding and its zone file go with it.
			Assert.DoesNotContain("127.0.0.1:80:www.r1.srv.test", Bindings().ToArray());
			Assert.False(File.Exists(Zone("r1.srv.test")));
			Park("Remove", "r2.srv.test", "w3.srv.test");
			// After the last removal the working domain lists nothing.
			Assert.Empty(Parked("w3.srv.test"));
		}

		[Fact]
		public void ListParkedDomainsGivesOnlyThatWorkingDomains()
		{
			Site();
			Park("Add", "l1.srv.test", "w4.srv.test");
			Park("Add", "l2.srv.test", "w5.srv.test");
			// w5 shows only its own entry although w4 has one too.
			Assert.Equal(new[] { c_pd + "l2.srv.test:w5.srv.test" }, Parked("w5.srv.test"));
			Park("Remove", "l1.srv.test", "w4.srv.test");
			Park("Remove", "l2.srv.test", "w5.srv.test");
		}

		[Fact]
		public void DuplicateParkedDomainAndUnknownParkingSiteAreRefused()
		{
			Site();
			Park("Add", "dup.srv.test", "w6.srv.test");
			// A domain already parked is refused even under another working domain, and so is a
			// parking site that doesn't exist; neither refusal leaves a list entry or zone file
			// behind.
			Assert.IsType<CatchAllW3SvcException>(Error("call sc AddParkedDomain web1.example.test " + c_site + " dup.srv.test w7.srv.test"));
			Assert.IsType<CatchAllW3SvcException>(Error("call sc AddParkedDomain web1.example.test none.srv.test un.srv.test w6.srv.test"));
			Assert.Equal(new[] { c_pd + "dup.srv.test:w6.srv.test" }, Parked("w6.srv.test"));
			Assert.Empty(Parked("w7.srv.test"));
			Assert.False(File.Exists(Zone("un.srv.test")));
			Park("Remove", "dup.srv.test", "w6.srv.test");
		}

		[Fact]
		public void UnsafeZoneNameRunsNoDnscmd()
		{
			Site();
			// unchecked, dnscmd would take "/ZoneAdd v.srv.test /f ..." and make the zone v.srv.test
			Park("Add", "\"v.srv.test /f\"", "w8.srv.test");
			// Neither the zone file nor a file of the same name without .dns may appear.
			Assert.False(File.Exists(Zone("v.srv.test")) || File.Exists(Path.ChangeExtension(Zone("v.srv.test"), null)));
			Park("Remove", "\"v.srv.test /f\"", "w8.srv.test");
		}

		[Fact]
		public void ServiceControlOnlyInUnifyMode()
		{
			// With unify off, VerifyAccessible still works but Stop is refused.
			Run("server web1.example.test unify=false");
			Run("call sci VerifyAccessible");
			Assert.IsType<SDPException>(Error("call sci Stop"));
			try
			{
				Run("server web1.example.test unify=true");
				Run("call sci Stop");
				Assert.Equal("Stopped", ServiceManager.GetSCMServiceStatus("localhost", "w3svc"));
				Run("call sci Start");
				Assert.Equal("Running", ServiceManager.GetSCMServiceStatus("localhost", "w3svc"));
			}
			finally
			{
				// Back to unify=false so later tests see the default mode.
				Run("server web1.example.test unify=false");
			}
		}

		[Fact]
		public void SamplingIntervalReachesTheRegistry()
		{
			Run("set sci ServerSamplingInterval=17");
			// The interval is kept as a string under the bandwidth monitoring key and read back
			// the same way.
			Assert.Equal("17", Key(@"\BandWidthMonitoring").GetValue("W3SVCBWidthCollectInterval"));
			Assert.Equal("17", Run("call sci GetBWTimeInterval"));
		}

		[Fact]
		public void ApplicationPoolsListedReadAndSet()
		{
			int index = Site();
			// The pool list maps the parking site's pool name to the site's index, as a string.
			Assert.Equal(index.ToString(), ((EDictionary)Run("call sci GetApplicationPoolList"))[c_site]);
			Run("call sci SetApplicationPoolProperties " + c_site + " IdleTimeout=7");
			Assert.Equal("7", ((EDictionary)Run("call sci GetApplicationPoolProperties " + c_site))["IdleTimeout"]);
			// An unknown pool gives an error whose message says it does not exist.
			Assert.Contains("does not exist", Error("call sci GetApplicationPoolProperties none.srv.test").Message);
		}

		[Fact]
		public void StatisticsFromTheSimulator()
		{
			// SimulateStats under the product key switches statistics to the simulator; finally
			// sets it back to 0.
			Key("").SetValue("SimulateStats", "1");
			try
			{
				// no such web site: only the simulator answers
				Hashtable map = (Hashtable)Run("call sci GetOrgStatistics nosite.srv.test BytesSent");
				long value = (long)((Hashtable)map["nosite.srv.test"])["BytesSent"];
				// The simulator's figure is whatever c:\w3svc.dat holds.
				Assert.Equal(value.ToString(), File.ReadAllText(@"c:\w3svc.dat").Trim());
			}
			finally
			{
				Key("").SetValue("SimulateStats", "0");
			}
		}

		[Fact]
		public void StatisticsFromTheWebServerLogs()
		{
			// The site's log folder from the metabase, with backslashes turned into slashes so it
			// can be written to here.
			string logs = ((string)Meta(Site().ToString(), "IISLogDir")).Replace('\\', '/');
			File.WriteAllText(logs + "/ex240101.log", "#Fields: date time cs-method cs-uri-stem sc-status sc-bytes\n"
				+ "2024-01-01 00:00:01 GET /a 200 1200\n2024-01-01 00:00:02 GET /b 404 34\n");
			// BytesSent sums the sc-bytes column over every logged request whatever its status:
			// 1200 + 34 = 1234.
			Hashtable map = (Hashtable)Run("call sci GetOrgStatistics " + c_site + " BytesSent");
			Assert.Equal(1234L, ((Hashtable)map[c_site])["BytesSent"]);
		}

		[Fact]
		public void DefaultSiteSSLRound()
		{
			// A fresh CA name lets Single pick out this run's certificate among any left by
			// earlier runs.
			string dir = "/tmp/backend-tests/srv-ca", ca = "CA" + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(dir);
			File.WriteAllText(dir + "/site.csr", (string)Run("call sci SSLGenerateRequest \"CountryCode=US;City=Sunnyvale;Company=Srv Inc;CommonName=ssl.srv.test\" " + c_dflt));
			OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=" + ca + " -keyout ca.key -out ca.crt", dir);
			OpenSsl("x509 -req -in site.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 1 -out site.crt", dir);
			// Installs the certificate the CA signed from the request generated above.
			Run("call sci SSLInstallCertForSite @" + dir + "/site.crt " + c_dflt);
			string id = ((Hashtable)(EDictionary)Run("call sci SSLEnumerateCertificateForSite")).Cast<DictionaryEntry>()
				.Single(e => ((W3SVCSSLCertificate)e.Value).Issuer == ca).Key.ToString();
			Run("call sci SSLAssignCertificateToSite " + id + " 1 \"Default Web Site\"");
			// Assigning sets AccessSSLFlags to 8 and a first secure binding on port 443 of the
			// server address with no header.
			Assert.Equal(8, Meta("1", "AccessSSLFlags"));
			Assert.Equal(s_backend.GetServerIPAddress() + ":443:", ((ArrayList)Meta("1", "SecureBindings"))[0]);
			EDictionary info = (EDictionary)Run("call sci SSLGetSiteCertInfo " + c_dflt);
			Assert.Equal("ssl.srv.test", info["CommonName"]);
			Assert.Equal("Srv Inc", info["Company"]);
			Run("call sci SSLRemoveCertificateFromSite " + c_dflt);
			// Removing clears SecureBindings to an empty string, after which the site has no
			// certificate info to read.
			Assert.Equal("", Meta("1", "SecureBindings"));
			Error("call sci SSLGetSiteCertInfo " + c_dflt);
			Run("call sci SSLUninstallCertificate " + id + " " + c_dflt);
			// Once uninstalled, the cert info falls back to a common name of Default Web Site and
			// the id leaves the enumeration.
			Assert.Equal("Default Web Site", ((EDictionary)Run("call sci SSLGetSiteCertInfo " + c_dflt))["CommonName"]);
			Assert.False(((EDictionary)Run("call sci SSLEnumerateCertificateForSite")).Keys.Cast<string>().Contains(id));
			// Maps a semicolon list to a certificate; time fields are comma-separated parts, and
			// ValidTill is the long date of TimeNotAfter without its time.
			W3SVCSSLCertificate cert = (W3SVCSSLCertificate)Run("call sci MapFromHashTableToSSLCertificate CommonName=m.srv.test;TimeNotBefore=2024,1,2,3,4,5;TimeNotAfter=2025,6,7,8,9,10");
			Assert.Equal("m.srv.test", cert.CommonName);
			Assert.Equal(new DateTime(2025, 6, 7).ToLongDateString(), cert.ValidTill);
		}

		static string Component(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ASPComponents", name);
		}

		[Fact]
		public void StandardComponentsListedUploadedAndRemoved()
		{
			// The component list is set as a comma list; listing returns it by position, so index
			// 1 is the second name.
			Run("set sci componentList=srv1.dll,srv2.dll");
			Assert.Equal("srv2.dll", ((EDictionary)Run("call sci ListStandardComponents"))[1]);
			// The content goes as hex text; upload returns the stored name and puts the file in
			// the ASPComponents folder.
			Assert.Equal("srv1.dll", Run("call sci uploadStandardComponent 4D5A srv1.dll"));
			Assert.True(File.Exists(Component("srv1.dll")));
			Assert.Equal(true, Run("call sci removeStandardComponent srv1.dll"));
			Assert.False(File.Exists(Component("srv1.dll")));
			// Removing the same component twice returns true, then false.
			Assert.Equal(false, Run("call sci removeStandardComponent srv1.dll"));
			// The same upload and removal called directly on a new instance, outside the host.
			W3SVCServiceComponentInstance sci = new W3SVCServiceComponentInstance(new ServiceComponentInstanceData { ServerName = "web1.example.test" });
			Assert.Equal("srv4.dll", sci.uploadStandardComponent(new byte[] { 0x4D, 0x5A }, "srv4.dll"));
			Assert.True(sci.removeStandardComponent("srv4.dll"));
		}

		[Fact]
		public void StandardComponentNamesAreChecked()
		{
			// An empty name and a name containing ? are both refused.
			Assert.IsType<CatchAllW3SvcException>(Error("call sci uploadStandardComponent 4D5A \"\""));
			Assert.IsType<CatchAllW3SvcException>(Error("call sci uploadStandardComponent 4D5A bad?.dll"));
			Run("call sci uploadStandardComponent 4D5A srv3.dll");
			// A name that climbs out of the folder removes nothing and returns false; the real
			// file stays.
			Assert.Equal(false, Run(@"call sci removeStandardComponent ..\ASPComponents\srv3.dll"));
			Assert.True(File.Exists(Component("srv3.dll")));
			Run("call sci removeStandardComponent srv3.dll");
		}
	}
}
