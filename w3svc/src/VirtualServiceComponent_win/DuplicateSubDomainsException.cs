/*
 * Exception for a sub-domain name that a site or domain alias already uses, naming it in the
 * message.
 */
namespace Minonex.WVH
{
	public class DuplicateSubDomainsException : SDPException
	{
		public DuplicateSubDomainsException(string name)
			: base("DuplicateSubDomainsException", string.Format("The sub-domain {0} already exists as a site or a domain alias", name))
		{
		}
	}
}
