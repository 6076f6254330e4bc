/*
 * Drives plug-in components from text commands. Execute dispatches on a line's first word: server
 * stores component factories, site and user build and provision components, set changes config
 * through UpdateItems, call invokes a method by name, and event runs each method of the current
 * site's components that imports that name. While a component is built, m_building names its site,
 * because PluginHost.Connect calls Resolve from the base constructor and Resolve's delegates keep
 * reading that site's settings. Site and user data take the last server command's name, and user,
 * event and the vsc, msde and user targets need a current site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Minonex.Lib.DataBase;
using Minonex.Lib.WVH;
using Minonex.ResourceManager;
using Minonex.WVH;
using Minonex.WVH.ServicePlugin;
using Minonex.WVH.ServiceBackendPlugin;
using Minonex.Services.w3svc;
using Minonex.Services.w3svc.Backend;
using Minonex.Services.MSDE.backend;

namespace Minonex.Example
{
	// Does the control panel's part: creates the plug-ins' components with their data and config maps,
	// answers their imports and calls their methods by name.
	public class Host
	{
		/// <summary>
		/// Instance members of any visibility, so the private config field, the protected
		/// UpdateItems and [Import] methods that are not public can be found.
		/// </summary>
		const BindingFlags c_all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// Item names that CreateSite keeps as the site's own settings, which Resolve's delegates
		/// read, instead of putting them in the W3SVC config.
		/// </summary>
		static readonly string[] c_settings = { "ip", "ipbased", "homedir", "nas", "reseller", "admin", "password", "email", "short", "display", "globalchangeip" };

		private string m_installPath;
		private string m_server;
		/// <summary>
		/// Server-level data whose config map backs the Get/SetServiceComponentConfig imports; the
		/// IDs set in the constructor let ServiceComponent tell the two apart.
		/// </summary>
		private ServiceComponentData m_w3svcData = new ServiceComponentData();
		private ServiceComponentData m_msdeData = new ServiceComponentData();
		/// <summary>
		/// Target name to a Func&lt;object&gt; factory, filled by Server; a later server command
		/// replaces all of them.
		/// </summary>
		private Hashtable m_targets = new Hashtable();
		/// <summary>
		/// Site name to Site, searched by Users; a site created again under the same name replaces
		/// the earlier entry.
		/// </summary>
		private Hashtable m_sites = new Hashtable();
		/// <summary>
		/// Reseller names in first-seen order; a reseller's OUID is its index plus one.
		/// </summary>
		private ArrayList m_resellers = new ArrayList();
		/// <summary>
		/// The current site, set only after its W3SVC component is provisioned, so until then
		/// CurrentSite and the vsc/msde/user targets still give the previous site.
		/// </summary>
		private Site m_site;
		/// <summary>
		/// The site whose settings Resolve hands to the imports of the component being built, set
		/// before each component is constructed.
		/// </summary>
		private Site m_building;
		/// <summary>
		/// One counter for both site and user OUIDs, so within a run no site and user share an ID:
		/// the first site gets 100, a user created next gets 101.
		/// </summary>
		private int m_nextId = 100;

		public Host()
		{
			// Trailing separators are trimmed so the registry value has none and Path.Combine
			// below adds exactly one.
			m_installPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
			SetRegistry("InstallPath", m_installPath);
			Directory.CreateDirectory(Path.Combine(m_installPath, "ASPComponents"));
			// drive C: (c:\w3svc.dat of the statistics simulator): under MONO_IOMAP=all, c:/ below the working directory
			Directory.CreateDirectory("c:");
			// Any ID other than 2 is taken as W3SVC by ServiceComponent, so these two must stay
			// distinct.
			m_w3svcData.ServiceComponentID = 1;
			m_msdeData.ServiceComponentID = 2;
			// Must be set before any component exists, since PluginHost.Connect calls the resolver
			// for every [Import] field and throws on a missing non-optional answer.
			PluginHost.Resolver = Resolve;
		}

		public Site CurrentSite
		{
			get { return m_site; }
		}

		static void SetRegistry(string name, string value)
		{
			// CreateSubKey opens the key, creating it if needed, so this also works on the first
			// run.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(Constants.SDPKEY);
			key.SetValue(name, value);
			key.Flush();
			key.Close();
		}

		// Runs one command line and prints its result, or the error that it threw.
		public void Run(string line)
		{
			try
			{
				object result = Execute(line);
				if (result != null)
					Console.WriteLine(Format(result, ""));
			}
			catch (Exception e)
			{
				// MethodInfo.Invoke wraps a component's exception in TargetInvocationException;
				// unwrapping prints the component's own message instead.
				while (e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				Console.WriteLine("error: " + e.Message);
			}
		}

		public object Execute(string line)
		{
			string[] words = Split(line);
			// Blank lines and # comments give null, so Run prints nothing for them; a command
			// missing its second word throws IndexOutOfRangeException, which Run prints.
			if (words.Length == 0 || words[0].StartsWith("#"))
				return null;
			// Words after the command and its first argument; for "call vsc Refresh" rest is
			// ["Refresh"] and the method then gets no arguments.
			string[] rest = new string[Math.Max(0, words.Length - 2)];
			Array.Copy(words, Math.Min(2, words.Length), rest, 0, rest.Length);
			switch (words[0])
			{
				case "server":
					return Server(words[1], Items(rest));
				case "site":
					return CreateSite(words[1], Items(rest));
				case "user":
					return CreateUser(words[1]);
				case "set":
					return SetItems(Target(words[1]), Items(rest));
				case "call":
					string[] args = new string[rest.Length - 1];
					Array.Copy(rest, 1, args, 0, args.Length);
					return Call(Target(words[1]), rest[0], args);
				case "event":
					return Event(words[1], rest);
			}
			throw new ArgumentException("unknown command " + words[0]);
		}

		object Server(string name, Hashtable items)
		{
			m_server = name;
			SetRegistry("ServerFQDN", name);
			// Only unify=true or unify=false works: Items makes other values ints or strings, and
			// the unboxing cast then throws.
			if (items["unify"] != null)
				Constants.UNIFY_MODE = (bool)items["unify"];
			items.Remove("unify");
			ServiceComponentInstanceData sci = new ServiceComponentInstanceData();
			sci.ServerName = name;
			// The instance's config is the command's remaining items; Connect later gives each new
			// instance a mapper over this same Hashtable, so changes made by set outlive the
			// component that made them.
			sci.config.map = items;
			ServiceComponentInstanceData msdeSci = new ServiceComponentInstanceData();
			msdeSci.ServerName = name;
			// as the control panel does, a server component is made from its data for each call
			m_targets["sc"] = (Func<object>)(() => new W3SVCServiceComponent(m_w3svcData, null));
			m_targets["sci"] = (Func<object>)(() => new W3SVCServiceComponentInstance(sci));
			m_targets["msde-sc"] = (Func<object>)(() => new MSDEServiceComponent(m_msdeData, null));
			m_targets["msde-sci"] = (Func<object>)(() => new MSDEServiceComponentInstance(msdeSci));
			return "server " + name;
		}

		object CreateSite(string name, Hashtable items)
		{
			Site site = new Site();
			// The part before the first dot: "shop.test" gives "shop", from which the default
			// admin name, "shop_admin", and password are derived.
			string shortName = name.Split('.')[0];
			Hashtable config = new Hashtable();
			site.Settings["short"] = shortName;
			site.Settings["display"] = name;
			site.Settings["email"] = "webmaster@" + name;
			site.Settings["admin"] = shortName + "_admin";
			site.Settings["password"] = "Adm1n$" + shortName;
			site.Settings["reseller"] = "reseller";
			site.Settings["ip"] = "127.0.0.1";
			site.Settings["ipbased"] = "false";
			site.Settings["globalchangeip"] = "false";
			site.Settings["nas"] = "";
			site.Settings["homedir"] = Path.Combine(m_installPath, "sites", name);
			// Settings are stored as strings, so ipbased=true, parsed by Items as a bool, becomes
			// "True", which bool.Parse in Resolve accepts.
			foreach (DictionaryEntry e in items)
			{
				if (Array.IndexOf(c_settings, e.Key) >= 0)
					site.Settings[e.Key] = e.Value.ToString();
				else
					config[e.Key] = e.Value;
			}
			// as the control panel does, every string item of the plug-in's config has a value, "" unless given
			foreach (PropertyInfo p in typeof(W3SvcVSCConfig).GetProperties())
				if (p.PropertyType == typeof(string) && !config.ContainsKey(p.Name))
					config[p.Name] = "";
			site.Data.Name = name;
			// OUID from the shared counter, which also numbers users.
			site.Data.OUID = new OUID(m_nextId++);
			site.Data.ShortName = site["short"];
			site.Data.DisplayName = site["display"];
			site.Data.ContactEmail = site["email"];
			site.Data.AdminUserName = site["admin"];
			// Set before the constructor because Connect resolves imports inside it, and Resolve
			// captures this site for the delegates' whole life.
			m_building = site;
			site.W3svc = new W3SVCVirtualServiceComponent(ComponentData(site, m_w3svcData, config), null, site.Data);
			site.W3svc.Provision();
			// Registered only after Provision, so during W3SVC's Provision the Users import does
			// not see this site.
			m_sites[name] = site;
			m_site = site;
			// MSDE gets an empty config of its own; W3SVC's items are not passed to it.
			site.MSDE = new MSDEVirtualServiceComponent(ComponentData(site, m_msdeData, new Hashtable()), null, site.Data);
			site.MSDE.Provision();
			return "site " + name;
		}

		VirtualServiceComponentData ComponentData(Site site, ServiceComponentData sc, Hashtable config)
		{
			// Each call makes a new PluginConfig over the given map, so different sites never
			// share a config map; ServiceComponentID links the component to its server data for
			// the config imports.
			VirtualServiceComponentData data = new VirtualServiceComponentData();
			data.ServerName = m_server;
			data.SiteName = site.Data.Name;
			data.OUID = site.Data.OUID;
			data.ServiceComponentID = sc.ServiceComponentID;
			// The map is used as is, not copied, so SetItems' changes through the component's
			// config are seen in site.W3svc.Data as well.
			data.config.map = config;
			return data;
		}

		object CreateUser(string name)
		{
			UserData user = new UserData();
			user.UserName = name;
			// A user takes the current site's short name and password; with no site yet, m_site is
			// null and this throws.
			user.OUName = m_site.Data.ShortName;
			user.Password = m_site["password"];
			user.UserID = new OUID(m_nextId++);
			VirtualServiceComponentUserData data = new VirtualServiceComponentUserData();
			data.ServerName = m_server;
			data.SiteName = m_site.Data.Name;
			data.UserName = name;
			data.OUID = m_site.Data.OUID;
			// If the name is not found, GetType returns null and CreateInstance then throws
			// ArgumentNullException.
			Type type = typeof(W3SVCVirtualServiceComponent).Assembly.GetType("Minonex.Services.w3svc.Backend.W3SVCVirtualServiceComponentUser");
			m_building = m_site;
			// Arguments follow the VirtualServiceComponentUser constructor: user data, the site's
			// W3SVC component as its parent, no service or parent user, then the user's account
			// data.
			VirtualServiceComponentUser component = (VirtualServiceComponentUser)Activator.CreateInstance(type, data, m_site.W3svc, null, null, user);
			component.Provision();
			// Order matters: the user target and Event take users in creation order, the target
			// always the last one.
			m_site.Users.Add(component);
			return "user " + name;
		}

		object Target(string name)
		{
			object target;
			if (name == "vsc")
				target = m_site == null ? null : m_site.W3svc;
			else if (name == "msde")
				target = m_site == null ? null : m_site.MSDE;
			else if (name == "user")
				target = m_site == null || m_site.Users.Count == 0 ? null : m_site.Users[m_site.Users.Count - 1];
			else
				target = m_targets[name] is Func<object> make ? make() : null;
			// Unknown names and site targets asked for before any site exist both end here.
			if (target == null)
				throw new ArgumentException("no " + name + " yet");
			return target;
		}

		// Changes config items, then hands their names (and the config as it was) to the component's UpdateItems;
		// puts the config back when that throws.
		object SetItems(object target, Hashtable items)
		{
			// The field must be declared on the component's own class or be non-private in a base,
			// since GetField with NonPublic does not return private fields of base classes.
			PluginConfig config = (PluginConfig)target.GetType().GetField("config", c_all).GetValue(target);
			// A shallow copy taken before the changes; it is both the old config handed to the
			// component and the backup restored on failure.
			PluginConfig old = new PluginConfig();
			old.map = new Hashtable(config.map);
			foreach (DictionaryEntry e in items)
				config.map[e.Key] = e.Value;
			string[] names = new string[items.Count];
			items.Keys.CopyTo(names, 0);
			// UpdateItems is taken by name alone: ServiceComponentInstance's form takes the
			// changed names, VirtualServiceComponent's also takes the old config, and the
			// parameter count below picks the argument list.
			MethodInfo update = target.GetType().GetMethod("UpdateItems", c_all);
			try
			{
				update.Invoke(target, update.GetParameters().Length == 1 ? new object[] { names } : new object[] { names, old });
			}
			catch
			{
				// a refused change is not kept, as the control panel keeps the config it had
				SetMap(config.map, old.map);
				throw;
			}
			return "ok";
		}

		object Call(object target, string name, string[] args)
		{
			// The first method matching name and argument count wins; GetMethods returns them in
			// no set order, so overloads of equal arity are not told apart.
			foreach (MethodInfo m in target.GetType().GetMethods(c_all))
				if (m.Name == name && m.GetParameters().Length == args.Length && (m.IsPublic || m.IsDefined(typeof(ImportAttribute))))
					return Invoke(target, m, args);
			throw new ArgumentException("no method " + name + " with " + args.Length + " arguments");
		}

		// Calls every method of the current site's components that imports the event.
		object Event(string name, string[] args)
		{
			// The second argument is stored as the new IP before handlers run, so a handler
			// reading the ip import already sees it.
			if (name == "changeip")
				m_site.Settings["ip"] = args[1];
			object result = "no handler";
			// Handlers run in order W3SVC, MSDE, then users by creation; the result returned is
			// the last handler's, or "no handler" when none matched.
			ArrayList components = new ArrayList(m_site.Users);
			components.Insert(0, m_site.MSDE);
			components.Insert(0, m_site.W3svc);
			foreach (object component in components)
				foreach (MethodInfo m in component.GetType().GetMethods(c_all | BindingFlags.DeclaredOnly))
				{
					ImportAttribute import = (ImportAttribute)Attribute.GetCustomAttribute(m, typeof(ImportAttribute));
					if (import != null && import.Name == name)
						result = Invoke(component, m, args);
				}
			return result;
		}

		object Invoke(object target, MethodInfo m, string[] args)
		{
			ParameterInfo[] parameters = m.GetParameters();
			// Event does not check counts: a handler with fewer parameters than arguments makes
			// parameters[i] throw, and one with more makes Invoke throw.
			object[] values = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
				values[i] = Convert(args[i], parameters[i].ParameterType);
			object result = m.Invoke(target, values);
			if (m.ReturnType != typeof(void))
				return result;
			// A void method such as GetUsageAndAllocations fills the QuotaData it was given, so
			// that array is returned to print the usage it set.
			foreach (object value in values)
				if (value is QuotaData[])
					return value;
			return "ok";
		}

		object Convert(string arg, Type type)
		{
			// @file: the file's text (a certificate, say), as it is the file's bytes for byte[]
			if (type == typeof(string) && arg.StartsWith("@") && File.Exists(arg.Substring(1)))
				return File.ReadAllText(arg.Substring(1));
			// An @ argument whose file does not exist reaches here and is passed on with its @.
			if (type == typeof(string) || type == typeof(object))
				return arg;
			// For byte[], an @ path must exist, since ReadAllBytes throws otherwise; anything else
			// is read as hex.
			if (type == typeof(byte[]))
				return arg.StartsWith("@") ? File.ReadAllBytes(arg.Substring(1)) : Hex(arg);
			if (type == typeof(string[]))
				return arg.Split(',');
			// "a=1;b=x=y;c" gives a to "1" and b to "x=y": keys end at the first =, and pairs
			// without = are dropped.
			if (type == typeof(Hashtable) || type == typeof(EDictionary))
			{
				Hashtable ht = new Hashtable();
				foreach (string pair in arg.Split(';'))
					if (pair.Contains("="))
						ht[pair.Substring(0, pair.IndexOf('='))] = Value(pair.Substring(pair.IndexOf('=') + 1));
				return type == typeof(EDictionary) ? (object)(EDictionary)ht : ht;
			}
			// One QuotaData of that type with usage 0, for the component to fill.
			if (type == typeof(QuotaData[]))
			{
				QuotaData quota = new QuotaData();
				quota.quotaTypeId = arg;
				return new QuotaData[] { quota };
			}
			// Uses the current culture; enums and types without an IConvertible conversion from
			// string throw InvalidCastException.
			return System.Convert.ChangeType(arg, type);
		}

		// a dictionary value: a list of whole numbers ("2024,1,31,0,0,0", as certificate times are) is an int[]
		static object Value(string value)
		{
			// "7" and "1,x" stay strings; only two or more parts that all parse as int become an
			// int[], so "1,2,3" gives three ints.
			string[] parts = value.Split(',');
			return parts.Length > 1 && Array.TrueForAll(parts, p => int.TryParse(p, out _)) ? (object)Array.ConvertAll(parts, int.Parse) : value;
		}

		static byte[] Hex(string hex)
		{
			// Two hex digits per byte, so "0aFF" gives 0x0A, 0xFF; an odd last digit is dropped
			// and a non-hex pair throws FormatException.
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = System.Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return bytes;
		}

		Delegate Resolve(object component, ImportAttribute import, Type type)
		{
			// Captured now, so each delegate keeps serving the site being built even after later
			// sites change m_building; the lambdas read Settings on each call and so see later set
			// or changeip changes.
			Site site = m_building;
			switch (import.Name)
			{
				case "homedir":
					return new StringProperty(() => site["homedir"]);
				case "ip":
					return new StringProperty(() => site["ip"]);
				case "NAS":
					return new StringProperty(() => site["nas"]);
				case "IsIpbased":
					return new BoolProperty(() => bool.Parse(site["ipbased"]));
				case "IsNASbased":
					return new BoolProperty(() => site["nas"] != "");
				case "GlobalChangeIPNotification":
					return new BoolProperty(() => bool.Parse(site["globalchangeip"]));
				case "AnonymousUserName":
					// Reads site.W3svc, which is still null while the W3SVC component itself is
					// being constructed, so it works only after that constructor returns.
					return new StringProperty(() => (string)site.W3svc.Data.config.map["AnonymousUserName"]);
				case "GetParentResellerData":
					return new ConfigGetParentResellerData(delegate(OUID ouid)
					{
						// A reseller is registered on first use; the first name seen gets OUID 1,
						// the second 2.
						if (!m_resellers.Contains(site["reseller"]))
							m_resellers.Add(site["reseller"]);
						ResellerData reseller = new ResellerData();
						reseller.Name = site["reseller"];
						reseller.OUID = new OUID(m_resellers.IndexOf(site["reseller"]) + 1);
						return reseller;
					});
				case "GetMainAdminData":
					return new ConfigGetMainAdminData(delegate(OUID ouid)
					{
						// The admin's UserID is the OUID passed in, not a new one from the
						// counter.
						UserData admin = new UserData();
						admin.UserName = site.Data.AdminUserName;
						admin.OUName = site.Data.ShortName;
						admin.Password = site["password"];
						admin.UserID = ouid;
						return admin;
					});
				case "GetServiceComponentConfig":
					// Hands out a copy, so the caller's changes reach the server map only through
					// SetServiceComponentConfig.
					return new ConfigGetServiceComponentConfig(id => (EDictionary)new Hashtable(ServiceComponent(id).config.map));
				case "SetServiceComponentConfig":
					// Replaced in place, so the server data's map stays the same object for every
					// component built from it.
					return new ConfigSetServiceComponentConfig((id, dict) => SetMap(ServiceComponent(id).config.map, (Hashtable)dict));
				case "ListGlobalVirtualServiceComponentUserData":
					return new ConfigListGlobalVirtualServiceComponentUserData((search, id) => Users(search));
			}
			return null;
		}

		ServiceComponentData ServiceComponent(int id)
		{
			// IDs other than MSDE's, unknown ones included, map to W3SVC.
			return id == m_msdeData.ServiceComponentID ? m_msdeData : m_w3svcData;
		}

		// In place: the server component's config views share this map.
		static void SetMap(Hashtable map, Hashtable values)
		{
			// Copied first so that passing the same table as both arguments does not clear it
			// before it is read.
			values = new Hashtable(values);
			map.Clear();
			foreach (DictionaryEntry e in values)
				map[e.Key] = e.Value;
		}

		VirtualServiceComponentUserData[] Users(SearchObject search)
		{
			ArrayList list = new ArrayList();
			foreach (Site site in m_sites.Values)
				foreach (VirtualServiceComponentUser user in site.Users)
					if (user.Data.OUID.ID.Equals(search.Comparisons["OUID"]))
						list.Add(user.Data);
			// User data holds the site's OUID, so a search by a site's OUID returns all its users;
			// Equals compares the boxed int, so the search value must be an int, not a string.
			return (VirtualServiceComponentUserData[])list.ToArray(typeof(VirtualServiceComponentUserData));
		}

		// key=value words: "true"/"false" become bool, whole numbers int, the rest stays a string
		static Hashtable Items(string[] words)
		{
			// "port=80 ssl=true name" gives port 80, ssl true and name ""; a repeated key keeps
			// its last value.
			Hashtable items = new Hashtable();
			foreach (string word in words)
			{
				int eq = word.IndexOf('=');
				string value = eq < 0 ? "" : word.Substring(eq + 1);
				bool b;
				int i;
				if (bool.TryParse(value, out b))
					items[eq < 0 ? word : word.Substring(0, eq)] = b;
				else if (int.TryParse(value, out i))
					items[word.Substring(0, eq)] = i;
				else
					items[eq < 0 ? word : word.Substring(0, eq)] = value;
			}
			return items;
		}

		// words separated by blanks; "double quotes" keep blanks inside a word
		static string[] Split(string line)
		{
			List<string> words = new List<string>();
			StringBuilder word = null;
			bool quoted = false;
			// A quote only toggles and is never kept, but it starts a word, so "" yields an empty
			// word; an unclosed quote runs to the line's end.
			foreach (char c in line.Trim())
			{
				if (c == '"')
					quoted = !quoted;
				else if (char.IsWhiteSpace(c) && !quoted)
				{
					if (word != null)
						words.Add(word.ToString());
					word = null;
					continue;
				}
				if (word == null)
					word = new StringBuilder();
				if (c != '"')
					word.Append(c);
			}
			if (word != null)
				words.Add(word.ToString());
			return words.ToArray();
		}

		static bool IsScalar(object value)
		{
			// byte[] counts as scalar so Format prints it as hex rather than as a list of numbers.
			return value == null || value is string || value is byte[] || value.GetType().IsPrimitive || value.GetType().IsEnum;
		}

		public static string Format(object value, string indent)
		{
			if (value == null)
				return "(null)";
			if (value is byte[])
				return BitConverter.ToString((byte[])value).Replace("-", "");
			if (IsScalar(value))
				return value.ToString();
			StringBuilder sb = new StringBuilder();
			// Any other object is shown through its public fields and readable properties without
			// index parameters.
			if (!(value is Hashtable || value is EDictionary || value is ICollection))
				value = (Hashtable)EDictionary.Class2EDictionary(value);
			if (value is Hashtable || value is EDictionary)
			{
				Hashtable ht = value as Hashtable ?? (Hashtable)(EDictionary)value;
				ArrayList keys = new ArrayList(ht.Keys);
				// Two ints compare numerically, so 2 sorts before 10; any other pair compares by
				// ordinal string.
				keys.Sort(Comparer<object>.Create((a, b) => a is int && b is int ? ((int)a).CompareTo(b) : string.CompareOrdinal(a.ToString(), b.ToString())));
				foreach (object key in keys)
					Line(sb, indent, key, ht[key]);
			}
			else
			{
				int i = 0;
				foreach (object item in (ICollection)value)
					Line(sb, indent, i++, item);
			}
			// An empty collection or dictionary gives "", which Run prints as an empty line.
			return sb.ToString().TrimEnd('\n');
		}

		static void Line(StringBuilder sb, string indent, object key, object value)
		{
			// Nested values start on the next line, indented two more spaces per level.
			if (IsScalar(value))
				sb.Append(indent + key + ": " + Format(value, indent) + "\n");
			else
				sb.Append(indent + key + ":\n" + Format(value, indent + "  ") + "\n");
		}
	}
}
