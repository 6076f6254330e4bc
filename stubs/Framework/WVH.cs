// Stand-in for the control panel's plug-in framework (Minonex.WVH): the site, reseller and user data it hands to plug-ins.
using System;

namespace Minonex.WVH
{
	public class Constants
	{
		public static bool APPLIANCE_MODE = true;
		public static bool UNIFY_MODE = false;
		public const string SDPKEY = @"SOFTWARE\Minonex\WEBppliance";
	}

	public class SDPException : Exception
	{
		public string Id;

		public SDPException(string id, string message) : base(message)
		{
			Id = id;
		}
	}

	[Serializable]
	public class OUID
	{
		public int ID;

		public OUID(int id)
		{
			ID = id;
		}
	}

	[Serializable]
	public class OUData
	{
		public string Name;
		public OUID OUID;
	}

	[Serializable]
	public class SiteData : OUData
	{
		public string ShortName, DisplayName, ContactEmail, AdminUserName;
	}

	[Serializable]
	public class ResellerData : OUData
	{
	}

	[Serializable]
	public class UserData
	{
		public string UserName, OUName, Password;
		public OUID UserID;
	}
}
