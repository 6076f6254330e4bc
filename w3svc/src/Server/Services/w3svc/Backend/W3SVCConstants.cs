/*
 * Holds the IIS web service name and the folder names used with it.
 */
namespace Minonex.Services.w3svc.Backend 
{
	public class W3SVCConstants 
	{
		public static readonly string WWWROOT = "Inetpub\\wwwroot";
		public static readonly string LOGFILESDIR = "LogFiles";
		public static readonly string SERVICENAME = "w3svc";
	}
}
