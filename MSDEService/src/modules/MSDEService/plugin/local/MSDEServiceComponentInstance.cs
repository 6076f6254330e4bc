/*
 * Controls the whole database engine on a server: Start and Stop start or stop the MSSQLSERVER
 * Windows service on the instance's server in unify mode and throw SDPException otherwise, and
 * VerifyAccessible throws unless that service reports Running.
 */
using System;
using System.Management;
using Minonex.Lib.Backend;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;
using System.ServiceProcess;
namespace Minonex.Services.MSDE.backend
{
	public class MSDEServiceComponentInstance : ServiceComponentInstance
	{
		public MSDEServiceComponentInstance(ServiceComponentInstanceData data):base(data)
		{
			
		}
	
		public override void Start()
		{
			if(Constants.UNIFY_MODE)
				ServiceManager.StartSCMService(Data.ServerName,"MSSQLSERVER", 10);	
			else
			{
				throw new SDPException("", "MSDE cannot be enabled or disabled");			
			}
		}

		public override void Stop()
		{
			if(Constants.UNIFY_MODE)
				ServiceManager.StopSCMService(Data.ServerName,"MSSQLSERVER", 10);	
			else
			{
				throw new SDPException("", "MSDE cannot be disabled or enabled");			
			}
		}


		public override void VerifyAccessible()
		{
			// Only the Running state passes; a service that is starting, stopping or paused fails
			// the check.
			ServiceController controller = new ServiceController("MSSQLSERVER",Data.ServerName);
			if  (controller.Status != ServiceControllerStatus.Running)
			{
				throw new Exception("MSDE service is not running");
			}
		}
		
	}
}
