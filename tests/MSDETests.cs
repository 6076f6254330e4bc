/*
 * Drives the msde commands through the shared host against the local SQL Server and checks the
 * results there and on disk under c_root. The service commands must work only while
 * Constants.UNIFY_MODE is set; a site's database, named after it with dots as underscores, and its
 * mssql folder must live from provisioning to Destroy; a provision whose admin login clashes must
 * drop its database again; Export and Import must round-trip a table, and Import must fail when
 * the new admin cannot reach the restored data.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using Minonex.Lib.Backend;
using Minonex.WVH;
using Xunit;
using static Backend.Tests.HostFixture;

namespace Backend.Tests
{
	public class MSDETests
	{
		const string c_root = "/tmp/backend-tests/";

		static SqlConnection Open(string database)
		{
			// With pooling off, connections from these helpers close on dispose instead of idling
			// in the pool, where an Import's KILL could hit them.
			SqlConnection conn = new SqlConnection("Initial Catalog=" + database + ";Data Source=(local);Trusted_Connection=Yes;Pooling=false");
			conn.Open();
			return conn;
		}

		static bool DatabaseExists(string name)
		{
			using (SqlConnection conn = Open("master"))
			{
				try
				{
					new SqlCommand("use [" + name + "]", conn).ExecuteNonQuery();
					return true;
				}
				catch (SqlException e) when (e.Number == 911)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// For example, Site("first.msde.test", "admin=dup_admin") runs "site first.msde.test
		/// homedir=/tmp/backend-tests/first.msde.test admin=dup_admin".
		/// </summary>
		static void Site(string name, string more = "")
		{
			Run("site " + name + " homedir=" + c_root + name + " " + more);
		}

		[Fact]
		public void ServiceStartsAndStopsOnlyInUnifyMode()
		{
			Constants.UNIFY_MODE = true;
			try
			{
				Run("call msde-sci Stop");
				Assert.Equal("Stopped", ServiceManager.GetSCMServiceStatus("web1.example.test", "MSSQLSERVER"));
				Run("call msde-sci Start");
				Assert.Equal("Running", ServiceManager.GetSCMServiceStatus("web1.example.test", "MSSQLSERVER"));
			}
			finally
			{
				// UNIFY_MODE is static, so it is reset in finally for the later asserts and tests
				// even when an assert above fails.
				Constants.UNIFY_MODE = false;
			}
			Assert.IsType<SDPException>(Error("call msde-sci Stop"));
			Assert.IsType<SDPException>(Error("call msde-sci Start"));
		}

		[Fact]
		public void SiteDatabaseLivesFromProvisionToDestroy()
		{
			Site("shop.msde.test");
			Assert.True(DatabaseExists("shop_msde_test"));
			Assert.True(File.Exists(c_root + "shop.msde.test/mssql/data.mdf"));
			Assert.Equal("ok", Run("call msde Stop"));
			Assert.Equal("ok", Run("call msde Start"));
			Assert.Equal("shop_admin", ((Hashtable)Run("call msde ListDatabases"))["shop_msde_test"]);
			Assert.Equal("ok", Run("call msde ChangeMainAdminPassword shop_admin N3w$secret"));
			Assert.IsType<SqlException>(Error("call msde ChangeMainAdminPassword nobody N3w$secret"));
			Run("call msde Destroy");
			Assert.False(DatabaseExists("shop_msde_test"));
			Assert.False(Directory.Exists(c_root + "shop.msde.test/mssql"));

			// a second Destroy fails in SQL Server and leaves the removal to a job
			Run("call msde Destroy");
			string log = File.ReadAllText(Environment.GetEnvironmentVariable("SQLSERVER_LOG") ?? "/tmp/sqlserver-standin.log");
			Assert.Contains("sp_add_job @job_name = 'shop_msde_test'", log);
			Assert.Contains("sp_start_job @job_name = 'shop_msde_test'", log);
		}

		[Fact]
		public void FailedProvisionDropsTheDatabaseAgain()
		{
			Site("first.msde.test", "admin=dup_admin");
			// The second site asks for the same admin login as the first, so its provisioning is
			// expected to fail with server error 15025 and roll back.
			SqlException e = Assert.IsType<SqlException>(Error("site second.msde.test homedir=" + c_root + "second.msde.test admin=dup_admin"));
			Assert.Equal(15025, e.Number);
			Assert.False(DatabaseExists("second_msde_test"));
			Assert.False(Directory.Exists(c_root + "second.msde.test/mssql"));
		}

		[Fact]
		public void ExportThenImportRestoresTheDatabase()
		{
			Site("data.msde.test");
			using (SqlConnection conn = Open("data_msde_test"))
			{
				new SqlCommand("CREATE TABLE t (id int)", conn).ExecuteNonQuery();
				new SqlCommand("INSERT INTO t (id) VALUES (7)", conn).ExecuteNonQuery();
			}
			string folder = c_root + "export-msde";
			Directory.CreateDirectory(folder);
			Run("call msde Export " + folder);
			Assert.True(File.Exists(folder + "/data_msde_test.dat"));
			Run("call msde Destroy");
			// Provisioning again after Destroy gives an empty database, so the table made above
			// must be gone until Import.
			Run("call msde Provision");
			using (SqlConnection conn = Open("data_msde_test"))
				Assert.Throws<SqlException>(() => new SqlCommand("SELECT id FROM t", conn).ExecuteScalar());

			Run("call msde Import " + folder);
			using (SqlConnection conn = Open("data_msde_test"))
				Assert.Equal(7, new SqlCommand("SELECT id FROM t", conn).ExecuteScalar());
			Assert.Equal(3201, Assert.IsType<SqlException>(Error("call msde Export " + c_root + "no-such-folder")).Number);
			Assert.Equal(3201, Assert.IsType<SqlException>(Error("call msde Import " + c_root + "no-such-folder")).Number);
			// Import KILLs the pooled connections idle in the database, as on SQL Server: don't hand them to other tests
			SqlConnection.ClearAllPools();
		}

		[Fact]
		public void ImportFailsWhenTheSiteAdminGetsNoAccess()
		{
			Site("owner.msde.test");
			string folder = c_root + "export-owner";
			Directory.CreateDirectory(folder);
			Run("call msde Export " + folder);
			// Removing the site as well lets owner.msde.test be provisioned again, now with a
			// different admin than the one in the export.
			Run("call vsc Destroy");
			Run("call msde Destroy");
			Site("owner.msde.test", "admin=new_owner");
			Assert.Equal(15008, Assert.IsType<SqlException>(Error("call msde Import " + folder)).Number);
			SqlConnection.ClearAllPools();
		}
	}
}
