// Stand-in for dnscmd.exe, the Windows DNS server's command line: each zone is a text file ("$ORIGIN zone." and then
// "name ttl type data" lines) in the folder zones beside this program. Errors go to standard error with exit code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;

class DnsCmd
{
	static string m_zones = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zones");

	// dnscmd . /ZoneAdd z /Primary /file f | /ZoneDelete z /f | /EnumRecords z name [/Type t] | /RecordAdd z name type data... | /RecordDelete z name type [data...] /f
	static int Main(string[] args)
	{
		try
		{
			if (args.Length < 3)
				throw new Exception("usage: dnscmd . /command zone ...");
			string zone = args[2].TrimEnd('.').ToLowerInvariant();
			List<string> rest = args.Skip(3).ToList();
			switch (args[1].ToLowerInvariant())
			{
				case "/zoneadd":
					int file = rest.FindIndex(a => a.ToLowerInvariant() == "/file");
					string path = Path.Combine(m_zones, Path.GetFileName(file < 0 || file + 1 >= rest.Count ? zone + ".dns" : rest[file + 1]));
					if (Find(zone, false) != null || File.Exists(path))
						throw new Exception("DNS_ERROR_ZONE_ALREADY_EXISTS " + zone);
					string host = Host();
					Directory.CreateDirectory(m_zones);
					File.WriteAllLines(path, new string[] { "$ORIGIN " + zone + ".", "@ 3600 SOA " + host + ". hostmaster." + zone + ". 1 900 600 86400 3600", "@ 3600 NS " + host + "." });
					break;
				case "/zonedelete":
					File.Delete(Find(zone, true));
					break;
				case "/enumrecords":
					int type = rest.FindIndex(a => a.ToLowerInvariant() == "/type");
					string[] found = Records(zone).Where(r => r[0] == Name(rest[0], zone) && (type < 0 || Same(r[2], rest[type + 1]))).Select(r => string.Join(" ", r)).ToArray();
					if (found.Length == 0)
						throw new Exception("DNS_ERROR_NAME_DOES_NOT_EXIST " + rest[0]);
					Console.WriteLine(string.Join("\n", found));
					return 0;
				case "/recordadd":
					List<string> words = rest.Where(a => !a.StartsWith("/")).ToList();
					string[] record = new string[] { Name(words[0], zone), "3600", words[1].ToUpperInvariant(), string.Join(" ", words.Skip(2)) };
					List<string[]> records = Records(zone).Where(r => !(record[2] == "SOA" && r[2] == "SOA")).ToList();
					if (records.Any(r => Matches(r, record)))
						throw new Exception("DNS_ERROR_RECORD_ALREADY_EXISTS");
					records.Add(record);
					Save(zone, records);
					break;
				case "/recorddelete":
					words = rest.Where(a => !a.StartsWith("/")).ToList();
					record = new string[] { Name(words[0], zone), "", words[1], string.Join(" ", words.Skip(2)) };
					records = Records(zone);
					if (records.RemoveAll(r => Matches(r, record)) == 0)
						throw new Exception("DNS_ERROR_RECORD_DOES_NOT_EXIST");
					Save(zone, records);
					break;
				default:
					throw new Exception("unknown command " + args[1]);
			}
			Console.WriteLine("Command completed successfully.");
			return 0;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine("Command failed: " + e.Message);
			return 1;
		}
	}

	// The zone's file; null (or an error when required) if there is no such zone.
	static string Find(string zone, bool required)
	{
		if (Directory.Exists(m_zones))
			foreach (string file in Directory.GetFiles(m_zones))
				if (File.ReadLines(file).FirstOrDefault() == "$ORIGIN " + zone + ".")
					return file;
		if (required)
			throw new Exception("DNS_ERROR_ZONE_DOES_NOT_EXIST " + zone);
		return null;
	}

	static List<string[]> Records(string zone)
	{
		return File.ReadLines(Find(zone, true)).Skip(1).Select(l => l.Split(new char[] { ' ' }, 4)).ToList();
	}

	static void Save(string zone, List<string[]> records)
	{
		File.WriteAllLines(Find(zone, true), new string[] { "$ORIGIN " + zone + "." }.Concat(records.Select(r => string.Join(" ", r))));
	}

	// "." and the zone itself are "@"; other names relative to the zone.
	static string Name(string name, string zone)
	{
		name = name.TrimEnd('.').ToLowerInvariant();
		return name == "" || name == "@" || name == zone ? "@" : name.EndsWith("." + zone) ? name.Substring(0, name.Length - zone.Length - 1) : name;
	}

	// Same name and type, and same data when the pattern has data (names with or without the final dot).
	static bool Matches(string[] record, string[] pattern)
	{
		return record[0] == pattern[0] && Same(record[2], pattern[2]) && (pattern[3] == ""
			|| record[3].Split(' ').Select(w => w.TrimEnd('.')).SequenceEqual(pattern[3].Split(' ').Select(w => w.TrimEnd('.')), StringComparer.OrdinalIgnoreCase));
	}

	static bool Same(string a, string b)
	{
		return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	// This DNS server's name: the control panel's ServerFQDN, else the host name.
	static string Host()
	{
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Minonex\WEBppliance"))
			return (key == null ? null : key.GetValue("ServerFQDN") as string) ?? Dns.GetHostName();
	}
}
