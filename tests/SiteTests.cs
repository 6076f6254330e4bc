using System.Collections;
using MinonexBackendLib;
using Xunit;
using static Backend.Tests.HostFixture;

namespace Backend.Tests
{
	public class SiteTests
	{
		static MinonexServiceBackend s_backend = new MinonexServiceBackend();

		static object Meta(string path, string name)
		{
			return s_backend.GetProperty("IIS://localhost/w3svc/" + path, name);
		}

		[Fact]
		public void ProvisionMakesTheSiteAndDestroyRemovesIt()
		{
			Run("site provision.test homedir=/tmp/backend-tests/provision.test");
			int index = Host.CurrentSite.W3svc.Data.config.map["Index"] is int i ? i : -1;
			Assert.Equal("provision.test", Meta(index.ToString(), "ServerComment"));
			Assert.Contains("127.0.0.1:80:www.provision.test", ((ArrayList)Meta(index.ToString(), "ServerBindings")).ToArray());
			Assert.Equal(@"/tmp/backend-tests/provision.test\Inetpub\wwwroot", Meta(index + "/root", "Path"));
			Assert.True(System.IO.Directory.Exists("/tmp/backend-tests/provision.test/Inetpub/wwwroot"));
			Assert.Equal("Shared_reseller", Meta(index + "/root", "AppPoolId"));
			Run("call vsc Destroy");
			Assert.Equal(-1, new Minonex.Services.w3svc.w3svcBackendServer().GetSiteIndex("provision.test"));
		}
	}
}
