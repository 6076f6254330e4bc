/*
 * Checks end to end that running UpdateConfig.exe under mono turns the GlobalChangeIPNotification
 * entry of service config 1 from true to false and leaves everything else alone. Configs reads
 * every VirtualServiceID/Config row of the local configuration database into a Hashtable keyed by
 * ID. Entries turns one SOAP-serialized DictionaryEntry array into a key/value Hashtable. The test
 * snapshots the rows before and after the run and compares them.
 */
using System.Collections;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text;
using Xunit;

namespace Backend.Tests
{
	public class UpdateConfigTests
	{
		static Hashtable Configs()
		{
			Hashtable rows = new Hashtable();
			using (SqlConnection conn = new SqlConnection("Data Source=localhost;Initial Catalog=Minonex_WVH_Configuration;Trusted_Connection=Yes;Pooling=false"))
			{
				conn.Open();
				SqlDataReader reader = new SqlCommand("select VirtualServiceID,Config from VirtualService", conn).ExecuteReader();
				while (reader.Read())
					rows[reader.GetInt32(0)] = reader.GetString(1);
			}
			return rows;
		}

		static Hashtable Entries(string soap)
		{
			Hashtable ht = new Hashtable();
			foreach (DictionaryEntry e in (DictionaryEntry[])new SoapFormatter().Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(soap))))
				ht[e.Key] = e.Value;
			return ht;
		}

		[Fact]
		public void TurnsGlobalChangeIPNotificationOffWhereItIsOn()
		{
			Hashtable before = Configs();
			// Precondition: row 1 must start with the flag on, or the comparison below could not
			// show a change.
			Assert.Equal(true, Entries((string)before[1])["GlobalChangeIPNotification"]);

			ProcessStartInfo info = new ProcessStartInfo("mono", "UpdateConfig.exe");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process p = Process.Start(info))
			{
				// The tool must write nothing to standard output and exit with code 0.
				Assert.Equal("", p.StandardOutput.ReadToEnd());
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}

			Hashtable after = Configs();
			Hashtable changed = Entries((string)after[1]);
			Hashtable expected = Entries((string)before[1]);
			// The expected result is row 1's old config with only this flag flipped, so any other
			// changed entry fails the comparison.
			expected["GlobalChangeIPNotification"] = false;
			Assert.Equal(expected, changed);
			// Rows 2 and 3 are compared as raw strings, so they must not change at all.
			Assert.Equal(before[2], after[2]);
			Assert.Equal(before[3], after[3]);
		}
	}
}
