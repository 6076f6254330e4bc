using System.Collections;
using Minonex.WVH;
using Minonex.Services.w3svc.Backend;
using Minonex.Services.MSDE.backend;

namespace Minonex.Example
{
	// A site as the control panel keeps it: its data, its own settings and its components.
	public class Site
	{
		public SiteData Data = new SiteData();
		public Hashtable Settings = new Hashtable();
		public W3SVCVirtualServiceComponent W3svc;
		public MSDEVirtualServiceComponent MSDE;
		public ArrayList Users = new ArrayList();

		public string this[string key]
		{
			get { return (string)Settings[key]; }
		}
	}
}
