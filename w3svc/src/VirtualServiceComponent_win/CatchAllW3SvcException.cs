/*
 * Exception carrying a caller message, passing the fixed name CatchAllW3SvcException to
 * SDPException.
 */
namespace Minonex.WVH
{
	public class CatchAllW3SvcException : SDPException
	{
		public CatchAllW3SvcException(string message)
			: base("CatchAllW3SvcException", message)
		{
		}
	}
}
