/*
 * Exception for an invalid sub-domain, carrying the caller's message under a fixed name.
 */
namespace Minonex.WVH
{
	public class InvalidSubDomainException : SDPException
	{
		public InvalidSubDomainException(string message)
			: base("InvalidSubDomainException", message)
		{
		}
	}
}
