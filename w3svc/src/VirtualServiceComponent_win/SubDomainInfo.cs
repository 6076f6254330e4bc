/*
 * Serializable record of a sub-domain's MetaIndex, name and home directory, all empty by default,
 * exportable as a Hashtable keyed by field name.
 */
using System;
using System.Collections;

namespace Minonex.Services.w3svc
{
	[Serializable]
	public class SubDomainInfo
	{
		public string MetaIndex = "";
		public string Name = "";
		public string HomeDir = "";

		public Hashtable ToHashtable()
		{
			Hashtable ht = new Hashtable();
			ht.Add("MetaIndex", MetaIndex);
			ht.Add("Name", Name);
			ht.Add("HomeDir", HomeDir);
			return ht;
		}
	}
}
