/*
 * Typed per-user settings over PluginConfig storage: anonymous user name, URL and home directory,
 * each held as a string.
 */
using Minonex.WVH.ServicePlugin;

namespace Minonex.Services.w3svc
{
	public class W3SvcVSCUConfig : PluginConfig
	{
		public string AnonymousUserName { get { return GetString(); } set { Set(value); } }
		public string URL { get { return GetString(); } set { Set(value); } }
		public string HomeDir { get { return GetString(); } set { Set(value); } }
	}
}
