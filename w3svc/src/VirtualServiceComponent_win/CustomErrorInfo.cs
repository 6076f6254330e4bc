/*
 * Parses one custom error setting of the form code,subcode,type,path into four string fields. Any
 * part that is missing stays empty.
 */
using System;

namespace Minonex.Services.w3svc
{
	[Serializable]
	public class CustomErrorInfo
	{
		public string m_ErrorCode = "";
		public string m_SubErrorCode = "";
		public string m_MessageType = "";
		public string m_Path = "";

		// "code,subcode,FILE|URL,path"
		public CustomErrorInfo(string customerror)
		{
			// The limit of 4 keeps later commas inside the path: "404,*,FILE,a,b" gives the path
			// "a,b".
			string[] parts = customerror.Split(new char[1] {','}, 4);
			m_ErrorCode = parts[0];
			if (parts.Length > 1)
				m_SubErrorCode = parts[1];
			if (parts.Length > 2)
				m_MessageType = parts[2];
			if (parts.Length > 3)
				m_Path = parts[3];
		}
	}
}
