/*
 * Exposes one string setting, ParkedDomainList, through PluginConfig's GetString and Set.
 */
using Minonex.WVH.ServicePlugin;

namespace Minonex.Services.w3svc
{
	public class W3SvcSCConfig : PluginConfig
	{
		public string ParkedDomainList { get { return GetString(); } set { Set(value); } }
	}
}
