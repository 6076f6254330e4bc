/*
 * Serializable record of a virtual directory's name, home directory and parent path, all empty by
 * default, exportable as a Hashtable keyed by field name.
 */
using System;
using System.Collections;

namespace Minonex.Services.w3svc
{
	[Serializable]
	public class VirtualDirectoryInfo
	{
		public string Name = "";
		public string HomeDir = "";
		public string ParentPath = "";

		public Hashtable ToHashtable()
		{
			Hashtable ht = new Hashtable();
			ht.Add("Name", Name);
			ht.Add("HomeDir", HomeDir);
			ht.Add("ParentPath", ParentPath);
			return ht;
		}
	}
}
