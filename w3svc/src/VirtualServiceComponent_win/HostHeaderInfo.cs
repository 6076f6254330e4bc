/*
 * Holds one server binding as IP, port and host name strings. It can be built from a binding
 * string or from a Hashtable, and exported back to a Hashtable keyed by the field names.
 */
using System;
using System.Collections;

namespace Minonex.Services.w3svc
{
	[Serializable]
	public class HostHeaderInfo
	{
		public string IP = "";
		public string Port = "";
		public string Name = "";

		public HostHeaderInfo()
		{
		}

		// a server binding "ip:port:name"
		public HostHeaderInfo(string binding)
		{
			string[] parts = binding.Split(new char[1] {':'}, 3);
			IP = parts[0];
			Port = parts.Length > 1 ? parts[1] : "";
			Name = parts.Length > 2 ? parts[2] : "";
		}

		/// <summary>
		/// A missing key leaves its field null, not empty.
		/// </summary>
		public HostHeaderInfo(Hashtable ht)
		{
			IP = (string)ht["IP"];
			Port = (string)ht["Port"];
			Name = (string)ht["Name"];
		}

		public Hashtable ToHashtable()
		{
			Hashtable ht = new Hashtable();
			ht.Add("IP", IP);
			ht.Add("Port", Port);
			ht.Add("Name", Name);
			return ht;
		}
	}
}
