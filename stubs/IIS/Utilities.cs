// Stand-in for the backend agent's remote utilities (Minonex.RemoteService, served at tcp://server:19638/Utilities):
// HKLM registry values, through Mono's registry.
using System;
using Microsoft.Win32;
using Minonex.Lib.Backend;

namespace Minonex.RemoteService
{
	public interface RemoteUtilitiesInterface
	{
		void UpdateHKLMRegistryKey(string key, string name, string value);
		string GetHKLMRegistryKey(string key, string name);
	}

	public class Utilities : MarshalByRefObject, RemoteUtilitiesInterface
	{
		public void UpdateHKLMRegistryKey(string key, string name, string value)
		{
			// flushed, not closed: under Mono, closing a key breaks the other open keys on its path
			RegistryKey k = Registry.LocalMachine.CreateSubKey(key);
			k.SetValue(name, value);
			k.Flush();
			ActionLog.Info("Registry HKLM\\{0}\\{1} = {2}", key, name, value);
		}

		public string GetHKLMRegistryKey(string key, string name)
		{
			RegistryKey k = Registry.LocalMachine.OpenSubKey(key);
			object value = k == null ? null : k.GetValue(name);
			if (value == null)
				throw new ArgumentException("Registry value HKLM\\" + key + "\\" + name + " does not exist");
			return value.ToString();
		}
	}
}
