// Stand-in for IIS's ADSI type library (IISOle): the MIME map entry IISMimeType.
using System;

namespace IISOle
{
	[Serializable]
	public class IISMimeType
	{
		public string Extension { get; set; }

		public string MimeType { get; set; }
	}
}
