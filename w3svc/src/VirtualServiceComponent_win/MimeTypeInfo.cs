/*
 * Holds one extension-to-MIME-type mapping parsed from an "extension,mimetype" string, and exports
 * it as a two-key Hashtable.
 */
using System;
using System.Collections;

namespace Minonex.Services.w3svc
{
	[Serializable]
	public class MimeTypeInfo
	{
		public string Extension = "";
		public string Mimetype = "";

		public MimeTypeInfo()
		{
		}

		// "extension,mimetype"
		public MimeTypeInfo(string mimemap)
		{
			// Only the first comma splits, so ".x,a,b" gives the type "a,b". Without a comma, the
			// type stays empty.
			string[] parts = mimemap.Split(new char[1] {','}, 2);
			Extension = parts[0];
			Mimetype = parts.Length > 1 ? parts[1] : "";
		}

		public Hashtable ToHashtable()
		{
			Hashtable ht = new Hashtable();
			ht.Add("Extension", Extension);
			ht.Add("Mimetype", Mimetype);
			return ht;
		}
	}
}
