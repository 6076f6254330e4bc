/*
 * Contract for the per-site database operations, each receiving the site's settings in a Hashtable
 * keyed by name.
 */
using System.Collections;
namespace Minonex.Services.MSDE.backend
{
	public interface MSDERemoteInterface
	{
		void Provision (ref Hashtable ht);
		void Destroy (ref Hashtable ht);
		void Start(ref Hashtable ht);
		void Stop(ref Hashtable ht);
		void SetPassword (ref Hashtable ht);
		void SetDBPermission (Hashtable ht);
	}
}
