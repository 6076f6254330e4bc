// Stand-in for the product's backend agent library (MinonexBackendLib, served at tcp://server:19638/MinonexServiceBackend):
// metabase properties, service control, and the file helpers the plug-ins call on the web server.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Soap;
using Minonex.Lib.Backend;
using Minonex.Services.w3svc;

namespace MinonexBackendLib
{
	public interface ServiceBackendInterface
	{
		string GetServerIPAddress();
		string GetSCMServiceStatus(string name, int seconds);
		void StartSCMService(string name, int seconds);
		void StopSCMService(string name, int seconds);
		void SetMetaProperties(string path, Hashtable properties);
		void SetProperty(string path, string name, object value);
		object GetProperty(string path, string name);
		ArrayList ListVirtualDir(string path, string keyName, string keyValue);
		void ArrayList2Bindings(string service, int index, ArrayList bindings, string property);
		bool ExistsDir(string path);
		void RecursiveDirectoryCopy(string src, string dest, string[] exclude);
		void CreateCustomErrorFile(string path, string name, byte[] bytes);
		void SerializeToFile(string path, object obj);
		object DeserializeFromFile(string path);
	}

	public class MinonexServiceBackend : MarshalByRefObject, ServiceBackendInterface
	{
		const string c_server = "localhost";

		// This machine's first IPv4 address that is not loopback.
		public string GetServerIPAddress()
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
					if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
						return address.Address.ToString();
			return "127.0.0.1";
		}

		public string GetSCMServiceStatus(string name, int seconds)
		{
			return ServiceManager.GetSCMServiceStatus(c_server, name);
		}

		public void StartSCMService(string name, int seconds)
		{
			ServiceManager.StartSCMService(c_server, name, seconds);
		}

		public void StopSCMService(string name, int seconds)
		{
			ServiceManager.StopSCMService(c_server, name, seconds);
		}

		static Hashtable Node(string path)
		{
			Hashtable node = Metabase.Node(path, false);
			if (node == null)
				throw new DirectoryNotFoundException("The metabase path " + path + " does not exist");
			return node;
		}

		public void SetMetaProperties(string path, Hashtable properties)
		{
			Hashtable node = Node(path);
			foreach (DictionaryEntry entry in properties)
				node[entry.Key] = entry.Value;
			ActionLog.Info("Metabase {0}: {1} properties set", Metabase.Key(path), properties.Count.ToString());
		}

		public void SetProperty(string path, string name, object value)
		{
			Node(path)[name] = value;
			ActionLog.Info("Metabase {0}: {1} = {2}", Metabase.Key(path), name, Convert.ToString(value));
		}

		public object GetProperty(string path, string name)
		{
			object value = Node(path)[name];
			if (value == null)
				throw new ArgumentException("The property " + name + " is not set on " + path);
			return value;
		}

		// The children of a node whose property keyName is keyValue.
		public ArrayList ListVirtualDir(string path, string keyName, string keyValue)
		{
			Node(path);
			ArrayList list = new ArrayList();
			foreach (string child in Metabase.Children(path))
				if (string.Compare(Convert.ToString(Metabase.Get(Metabase.Key(path) + "/" + child, keyName)), keyValue, true) == 0)
					list.Add(child);
			return list;
		}

		public void ArrayList2Bindings(string service, int index, ArrayList bindings, string property)
		{
			Node(index.ToString())[property] = new ArrayList(bindings);
			ActionLog.Info("Web site {0}: {1} = {2}", index.ToString(), property, string.Join(" ", (string[])bindings.ToArray(typeof(string))));
		}

		public bool ExistsDir(string path)
		{
			return Directory.Exists(LocalFiles.Local(path));
		}

		public void RecursiveDirectoryCopy(string src, string dest, string[] exclude)
		{
			LocalFiles.Copy(src, dest, exclude);
			ActionLog.Info("Copied {0} to {1}", src, dest);
		}

		public void CreateCustomErrorFile(string path, string name, byte[] bytes)
		{
			LocalFiles.Write(path, name, bytes);
			ActionLog.Info("Wrote {0} ({1} bytes) in {2}", name, bytes.Length.ToString(), path);
		}

		public void SerializeToFile(string path, object obj)
		{
			string file = LocalFiles.Local(path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			using (FileStream stream = File.Create(file))
				new SoapFormatter().Serialize(stream, obj);
		}

		public object DeserializeFromFile(string path)
		{
			using (FileStream stream = File.OpenRead(LocalFiles.Local(path)))
				return new SoapFormatter().Deserialize(stream);
		}
	}
}
