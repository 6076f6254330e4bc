// Stand-in for the control panel's plug-in framework (Minonex.WVH.ServicePlugin): import/export attributes and config maps.
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Minonex.WVH.ServicePlugin
{
	public enum PluginType
	{
		ServerComponent, VirtualService, SITE, Manager, Service, Plugin
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
	public class ImportAttribute : Attribute
	{
		public string Name, Plugin;
		public PluginType Type = PluginType.Plugin;
		public bool optional;

		public ImportAttribute(string name, PluginType type)
		{
			Name = name;
			Type = type;
		}

		public ImportAttribute(string name, PluginType type, string plugin) : this(name, type)
		{
			Plugin = plugin;
		}

		public ImportAttribute(string name, string plugin)
		{
			Name = name;
			Plugin = plugin;
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
	public class ExportAttribute : Attribute
	{
	}

	public interface IPluginConfig
	{
	}

	[Serializable]
	public class PluginConfig : IPluginConfig
	{
		public Hashtable map = new Hashtable();

		public PluginConfig GetMapper(Type type)
		{
			PluginConfig mapper = (PluginConfig)Activator.CreateInstance(type);
			mapper.map = map;
			return mapper;
		}

		protected string GetString([CallerMemberName] string key = null)
		{
			return map[key] == null ? "" : map[key].ToString();
		}

		protected bool GetBool([CallerMemberName] string key = null)
		{
			return map[key] != null && Convert.ToBoolean(map[key]);
		}

		protected int GetInt([CallerMemberName] string key = null)
		{
			return map[key] == null ? 0 : Convert.ToInt32(map[key]);
		}

		protected void Set(object value, [CallerMemberName] string key = null)
		{
			map[key] = value;
		}
	}
}
