// Stand-in for the control panel's plug-in framework (Minonex.WVH.ServiceBackendPlugin): the bases that plug-in
// components derive from, the data the panel hands them, and the step that connects their config and imports.
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using Minonex.Lib.WVH;
using Minonex.Lib.DataBase;
using Minonex.ResourceManager;
using Minonex.WVH.ServicePlugin;

namespace Minonex.WVH.ServiceBackendPlugin
{
	public enum UpdateMode
	{
		UNIFY, Full, Read
	}

	public enum ExecutionTimeoutType
	{
		Medium, Long, Max
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class SvcMethodAttribute : Attribute
	{
		public UpdateMode Mode;

		public SvcMethodAttribute(UpdateMode mode)
		{
			Mode = mode;
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ExecutionTimeoutAttribute : Attribute
	{
		public ExecutionTimeoutType Timeout;

		public ExecutionTimeoutAttribute(ExecutionTimeoutType timeout)
		{
			Timeout = timeout;
		}
	}

	public delegate string StringProperty();
	public delegate bool BoolProperty();
	public delegate void IntegerEvent(int value);
	public delegate string StringString(string value);
	public delegate EDictionary ConfigGetServiceComponentConfig(int serviceComponentID);
	public delegate void ConfigSetServiceComponentConfig(int serviceComponentID, EDictionary config);
	public delegate VirtualServiceComponentUserData[] ConfigListGlobalVirtualServiceComponentUserData(SearchObject search, int serviceComponentID);
	public delegate ResellerData ConfigGetParentResellerData(OUID ouid);
	public delegate UserData ConfigGetMainAdminData(OUID ouid);

	// Answers one import of a component: the delegate of the given type, or null when there is none.
	public delegate Delegate ImportResolver(object component, ImportAttribute import, Type delegateType);

	public interface IService
	{
	}

	public interface IVirtualService
	{
	}

	public interface IVirtualServiceComponent
	{
	}

	public interface IVirtualServiceUser
	{
	}

	[Serializable]
	public class ServiceComponentData
	{
		public int ServiceComponentID;
		public PluginConfig config = new PluginConfig();
	}

	[Serializable]
	public class ServiceComponentInstanceData
	{
		public string ServerName;
		public PluginConfig config = new PluginConfig();
	}

	[Serializable]
	public class VirtualServiceComponentData
	{
		public string ServerName, SiteName;
		public OUID OUID;
		public int ServiceComponentID;
		public PluginConfig config = new PluginConfig();
	}

	[Serializable]
	public class VirtualServiceComponentUserData
	{
		public string ServerName, SiteName, UserName;
		public OUID OUID;
		public PluginConfig config = new PluginConfig();
	}

	public class StatisticMap : Hashtable
	{
	}

	public class OrgStatisticMap : Hashtable
	{
	}

	// The panel's loader: connects a component before its own constructor body runs.
	public class PluginHost
	{
		public static ImportResolver Resolver;

		internal static void Connect(object component, PluginConfig config)
		{
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = component.GetType(); t != null; t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(all))
				{
					if (f.Name == "config" && typeof(PluginConfig).IsAssignableFrom(f.FieldType))
						f.SetValue(component, config.GetMapper(f.FieldType));
					ImportAttribute import = (ImportAttribute)Attribute.GetCustomAttribute(f, typeof(ImportAttribute));
					if (import == null)
						continue;
					Delegate d = Resolver == null ? null : Resolver(component, import, f.FieldType);
					if (d == null && !import.optional)
						throw new InvalidOperationException("Import " + import.Name + " of " + t.Name + " is not answered");
					f.SetValue(component, d);
				}
			}
		}
	}

	public class ServiceComponent
	{
		public ServiceComponent(ServiceComponentData data)
		{
			PluginHost.Connect(this, data.config);
		}

		protected string Execute(string program, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo(program.Replace('\\', '/'), args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process p = Process.Start(info))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}
	}

	public class ServiceComponentInstance
	{
		public ServiceComponentInstanceData Data;

		public ServiceComponentInstance(ServiceComponentInstanceData data)
		{
			Data = data;
			PluginHost.Connect(this, data.config);
		}

		public virtual void Refresh()
		{
		}

		public virtual void VerifyAccessible()
		{
		}

		public virtual void Start()
		{
		}

		public virtual void Stop()
		{
		}

		protected virtual void UpdateItems(string[] items)
		{
		}

		public virtual OrgStatisticMap GetOrgStatistics(string[] orgNames, params string[] statisticNames)
		{
			return new OrgStatisticMap();
		}
	}

	public class VirtualServiceComponent : IVirtualServiceComponent
	{
		protected VirtualServiceComponentData data;

		public VirtualServiceComponent(VirtualServiceComponentData data, IVirtualService vs, SiteData site)
		{
			this.data = data;
			PluginHost.Connect(this, data.config);
		}

		public VirtualServiceComponentData Data
		{
			get { return data; }
		}

		public virtual void Provision()
		{
		}

		public virtual void Destroy()
		{
		}

		public virtual void Refresh()
		{
		}

		public virtual void Start()
		{
		}

		public virtual void Stop()
		{
		}

		public virtual void Export(string datafolderpath)
		{
		}

		public virtual void Import(string datafolderpath)
		{
		}

		public virtual void GetUsageAndAllocations(QuotaData[] quotas)
		{
		}

		public virtual void ChangeMainAdminPassword(string username, string password)
		{
		}

		protected virtual void UpdateItems(string[] items, IPluginConfig oldConfig)
		{
		}
	}

	public class VirtualServiceComponentUser
	{
		public VirtualServiceComponentUserData Data;

		public VirtualServiceComponentUser(VirtualServiceComponentUserData data, IVirtualServiceComponent component,
			IVirtualService service, IVirtualServiceUser vsUser, UserData userData)
		{
			Data = data;
			PluginHost.Connect(this, data.config);
		}

		public virtual void Provision()
		{
		}

		public virtual void Destroy()
		{
		}

		public virtual void Start()
		{
		}

		public virtual void Stop()
		{
		}

		public virtual void Export(string datafolderpath)
		{
		}

		public virtual void Import(string datafolderpath)
		{
		}
	}
}
