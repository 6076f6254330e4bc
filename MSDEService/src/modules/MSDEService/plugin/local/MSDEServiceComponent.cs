/*
 * Database service component that hands its component data unchanged to the ServiceComponent base
 * class.
 */
using Minonex.Lib.Backend;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;


namespace Minonex.Services.MSDE.backend
{
	public class MSDEServiceComponent : ServiceComponent
	{
		public MSDEServiceComponent(ServiceComponentData data, IService service):base(data)
		{
	
		}
	}
}
