/*
 * Exercises the per-user part of the web service through the shared test host. Each test creates a
 * fresh site with NewSite and drives the backend with Run commands. It then checks the outcome in
 * the user's config, in the metabase through Meta, and in the site's root folder through Root.
 */
using System.Collections;
using System.IO;
using Minonex.WVH.ServiceBackendPlugin;
using Xunit;
using static Backend.Tests.HostFixture;
using static Backend.Tests.SiteTests;

namespace Backend.Tests
{
	public class UserTests
	{
		// The config of the current site's last user.
		static Hashtable UserConfig()
		{
			ArrayList users = Host.CurrentSite.Users;
			return ((VirtualServiceComponentUser)users[users.Count - 1]).Data.config.map;
		}

		[Fact]
		public void ProvisionGivesTheUserAnAnonymousUserAUrlAndAWebSpace()
		{
			string vdir = NewSite("siteuser") + "/root/ann";
			Run("user ann");
			// The anonymous user name is expected to be "W#", then the site's OUID, then "U#" and
			// digits.
			Assert.Matches("^W#" + Host.CurrentSite.Data.OUID.ID + @"U#\d+$", (string)UserConfig()["AnonymousUserName"]);
			Assert.Equal(UserConfig()["AnonymousUserName"], Meta(vdir, "AnonymousUserName"));
			Assert.Equal("http://siteuser.site.test/ann", UserConfig()["URL"]);
			Assert.True(Directory.Exists(Root("siteuser") + "/ann"));
			Run("call user Stop");
			// Stop and Start show up as AccessRead turning off and back on for the user's virtual
			// directory.
			Assert.Equal(false, Meta(vdir, "AccessRead"));
			Run("call user Start");
			Assert.Equal(true, Meta(vdir, "AccessRead"));
			Run("call user Destroy");
			Assert.False(Directory.Exists(Root("siteuser") + "/ann"));
		}

		[Fact]
		public void ExportThenImportBringsBackTheUsersFiles()
		{
			string dump = "/tmp/backend-tests/siteuserbk.dump";
			// Clears any dump left at this path so Export writes into a fresh location.
			if (Directory.Exists(dump))
				Directory.Delete(dump, true);
			NewSite("siteuserbk");
			Run("user bea@siteuserbk.site.test");
			Directory.CreateDirectory(Root("siteuserbk") + "/bea/sub");
			File.WriteAllText(Root("siteuserbk") + "/bea/sub/a.htm", "a");
			Run("call user Export " + dump);
			Run("call user Destroy");
			Run("user bea@siteuserbk.site.test");
			// Importing into the recreated user must restore the nested file that existed before
			// Export.
			Run("call user Import " + dump);
			Assert.Equal("a", File.ReadAllText(Root("siteuserbk") + "/bea/sub/a.htm"));
		}
	}
}
