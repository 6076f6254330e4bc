// Stand-in for the control panel's libraries (Minonex.Lib...): logs, registry and service helpers, data and validation.
using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;

namespace Minonex.Lib
{
	public class LocalLog
	{
		public static void Info(string message)
		{
			Console.WriteLine("LOCAL " + message);
		}
	}
}

namespace Minonex.Lib.Backend
{
	public class ActionLog
	{
		static void Write(string level, string format, string[] args)
		{
			Console.WriteLine(level + " " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
		}

		public static void Info(string format, params string[] args)
		{
			Write("INFO", format, args);
		}

		public static void Warn(string format, params string[] args)
		{
			Write("WARN", format, args);
		}

		public static void Err(string format, params string[] args)
		{
			Write("ERR ", format, args);
		}
	}

	public class RegistryManager
	{
		public static string GetValue(RegistryKey root, string key, string name)
		{
			// not closed: under Mono, closing a key breaks the other open keys on its path
			RegistryKey k = root.OpenSubKey(key);
			object value = k == null ? null : k.GetValue(name);
			return value == null ? null : value.ToString();
		}
	}

	// The service control manager's table: name -> "Running" or "Stopped".
	public class ServiceManager
	{
		static Hashtable m_services = new Hashtable(StringComparer.OrdinalIgnoreCase) { { "w3svc", "Running" }, { "MSSQLSERVER", "Running" } };

		public static string GetSCMServiceStatus(string server, string name)
		{
			if (!m_services.ContainsKey(name))
				throw new InvalidOperationException("Service " + name + " was not found on computer " + server);
			return (string)m_services[name];
		}

		public static void StartSCMService(string server, string name, int seconds)
		{
			GetSCMServiceStatus(server, name);
			m_services[name] = "Running";
			ActionLog.Info("Service {0} on {1}: Running", name, server);
		}

		public static void StopSCMService(string server, string name, int seconds)
		{
			GetSCMServiceStatus(server, name);
			m_services[name] = "Stopped";
			ActionLog.Info("Service {0} on {1}: Stopped", name, server);
		}
	}
}

namespace Minonex.Lib.DataBase
{
	public class SearchObject
	{
		public Hashtable Comparisons = new Hashtable();

		public void AddComparison(string field, object value)
		{
			Comparisons[field] = value;
		}
	}
}

namespace Minonex.ResourceManager
{
	[Serializable]
	public class QuotaData
	{
		public string quotaTypeId;
		public int usage;
	}
}
