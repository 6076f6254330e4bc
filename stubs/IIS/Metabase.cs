// Stand-in for the IIS metabase: one process-wide tree of nodes keyed by their path below w3svc ("5", "5/root",
// "5/root/images"; case-insensitive, server name ignored), each a table of properties. Site 1 is the default web site.
using System;
using System.Collections;

namespace Minonex.Services.w3svc
{
	internal class Metabase
	{
		static Hashtable m_nodes = new Hashtable(StringComparer.OrdinalIgnoreCase);

		static Metabase()
		{
			Node("1", true)["ServerComment"] = "Default Web Site";
			Node("1", true)["ServerBindings"] = new ArrayList { ":80:" };
			Node("1/root", true)["Path"] = @"\Inetpub\wwwroot";
		}

		// "IIS://server/w3svc/5/ROOT", "/5//root/" and "5/root" all name node "5/root".
		public static string Key(string path)
		{
			path = path.Replace('\\', '/');
			if (path.StartsWith("IIS://", StringComparison.OrdinalIgnoreCase))
			{
				path = path.Substring(6);
				int slash = path.IndexOf('/');
				path = slash < 0 ? "" : path.Substring(slash + 1);
				if (path.StartsWith("w3svc", StringComparison.OrdinalIgnoreCase))
					path = path.Substring(5);
			}
			while (path.Contains("//"))
				path = path.Replace("//", "/");
			return path.Trim('/');
		}

		public static bool Exists(string path)
		{
			return m_nodes.ContainsKey(Key(path));
		}

		// The node's property table; null when it does not exist and create is false.
		public static Hashtable Node(string path, bool create)
		{
			string key = Key(path);
			Hashtable node = (Hashtable)m_nodes[key];
			if (node == null && create)
			{
				node = new Hashtable(StringComparer.OrdinalIgnoreCase);
				m_nodes[key] = node;
			}
			return node;
		}

		public static object Get(string path, string name)
		{
			Hashtable node = Node(path, false);
			return node == null ? null : node[name];
		}

		public static void Set(string path, string name, object value)
		{
			Node(path, true)[name] = value;
		}

		// The names of the direct children of a node.
		public static ArrayList Children(string path)
		{
			string prefix = Key(path) + "/";
			ArrayList list = new ArrayList();
			foreach (string key in m_nodes.Keys)
				if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && key.IndexOf('/', prefix.Length) < 0)
					list.Add(key.Substring(prefix.Length));
			list.Sort(StringComparer.OrdinalIgnoreCase);
			return list;
		}

		// Removes a node and everything below it.
		public static void Delete(string path)
		{
			string key = Key(path);
			foreach (string k in new ArrayList(m_nodes.Keys))
				if (string.Compare(k, key, true) == 0 || k.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase))
					m_nodes.Remove(k);
		}

		// The site indexes in use, in order.
		public static ArrayList Sites()
		{
			ArrayList list = new ArrayList();
			foreach (string key in m_nodes.Keys)
			{
				int index;
				if (key.IndexOf('/') < 0 && int.TryParse(key, out index))
					list.Add(index);
			}
			list.Sort();
			return list;
		}
	}
}
