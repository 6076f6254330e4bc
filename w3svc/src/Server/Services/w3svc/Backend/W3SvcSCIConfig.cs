/*
 * Typed PluginConfig accessors for an integer sampling interval and a component list string.
 */
using Minonex.WVH.ServicePlugin;

namespace Minonex.Services.w3svc
{
	public class W3SvcSCIConfig : PluginConfig
	{
		public int ServerSamplingInterval { get { return GetInt(); } set { Set(value); } }
		public string componentList { get { return GetString(); } set { Set(value); } }
	}
}
