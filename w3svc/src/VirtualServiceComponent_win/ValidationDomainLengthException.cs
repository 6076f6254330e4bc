/*
 * Exception that reports a domain name's length against the 63-character limit stated in its
 * message.
 */
namespace Minonex.WVH
{
	public class ValidationDomainLengthException : SDPException
	{
		public ValidationDomainLengthException(int length)
			: base("ValidationDomainLengthException", string.Format("The domain name is {0} characters long; at most 63 are allowed", length))
		{
		}
	}
}
