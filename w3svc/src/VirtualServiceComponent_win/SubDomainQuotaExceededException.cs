/*
 * Exception for an exhausted sub-domain quota; the caller's message is appended to a fixed
 * sentence.
 */
namespace Minonex.WVH
{
	public class SubDomainQuotaExceededException : SDPException
	{
		public SubDomainQuotaExceededException(string message)
			: base("SubDomainQuotaExceededException", "The sub-domain quota of this site is exhausted. " + message)
		{
		}
	}
}
