/*
 * Exception for a directory that does not exist, naming that directory in its message.
 */
namespace Minonex.WVH
{
	public class DirectoryMissingException : SDPException
	{
		public DirectoryMissingException(string directory)
			: base("DirectoryMissingException", string.Format("The directory {0} does not exist", directory))
		{
		}
	}
}
