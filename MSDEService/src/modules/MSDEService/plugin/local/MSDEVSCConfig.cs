/*
 * A PluginConfig subclass with no members of its own, so it reads and writes only the inherited
 * map.
 */
using Minonex.WVH.ServicePlugin;

namespace Minonex.Services.MSDE.backend
{
	public class MSDEVSCConfig : PluginConfig
	{
	}
}
