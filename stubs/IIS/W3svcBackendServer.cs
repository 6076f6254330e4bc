// Stand-in for the IIS backend agent's w3svc server (served at tcp://server:19638/w3svc): web sites, sub-domains,
// users and application pools on the shared metabase (Metabase.cs), with their directories on disk.
using System;
using System.Collections;
using System.DirectoryServices;
using Minonex.Lib.Backend;

namespace Minonex.Services.w3svc
{
	public interface w3svcRemotingInterface
	{
		int GetSiteIndex(string siteName);
		string GetSiteName(int index);
		void ProvisionW3SVC(ref Hashtable ht);
		void DestroyW3SVC(ref Hashtable ht);
		void UpdateItemsW3SVC(ref Hashtable ht, ref ArrayList indexes);
		void StartW3SVC(ref ArrayList indexes);
		void StopW3SVC(ref ArrayList indexes);
		void ProvisionW3SVCsubdomain(ref Hashtable ht);
		void DeleteSubDomain(string index);
		ArrayList ListSubDomains(string indexes);
		void ProvisionW3SVCUser(ref Hashtable ht);
		void DestroyW3SVCUser(ref Hashtable ht);
		void StartW3SVCUser(ref Hashtable ht);
		void StopW3SVCUser(ref Hashtable ht);
		void CleanupUserDirs(string userName, string anonymousUserName, string domainPath, string shortSiteName);
		ArrayList ListVirtualDirectory(int index, string curdir, string domainPath);
		string GetVirtualDirectoryPath(int index, string parentPath, string name);
		void SetVirtualDirectoryPath(int index, string name, string domainPath, string path);
		void CreateVirtualDirectory(int index, string parentPath, string name, string domainPath, string path);
		void RemoveVirtualDirectory(int index, string parentPath, string name);
		void AddHostHeader(int index, string ip, string binding);
		void RemoveHostHeader(int index, string ip, string binding);
		void EditHostHeader(int index, string ip, string oldBinding, string newBinding);
		ArrayList ListHostHeader(int index, string ip);
		ArrayList ListHostHeader(int index, string ip, bool all);
		void AddMimeMap(string extension, string mimeType, int index);
		void RemoveMimeMap(string extension, string mimeType, int index);
		PropertyValueCollection ListMimeMap(int index);
		ArrayList ListCustomErrors(int index);
		string GetCustomError(int index, string code);
		void SetCustomErrorFile(int index, string code, string path, string domainPath, ref Hashtable ht);
		void SetCustomErrorURL(int index, string code, string url, string domainPath);
		void RemoveCustomError(int index, string code);
		void CreateCustomErrorFile(string folder, string name, byte[] bytes);
		bool RegisterComponent(string path);
		bool UnRegisterComponent(string path);
		Hashtable GetApplicationPoolList();
		Hashtable GetApplicationPoolProperties(string pool);
		void SetApplicationPoolProperties(string pool, ref Hashtable properties);
		long GetW3SVCStat(string siteName);
		void SetBandwidthLimitingPage(string index, string wwwroot, bool set);
		void SetSitePermissions(string dir, string anonymousUserName, string[] vtiDirs);
		void SetUserPermissions(string dir, string userName, string anonymousUserName, string[] vtiDirs);
	}

	public partial class w3svcBackendServer : MarshalByRefObject, w3svcRemotingInterface
	{
		const string c_pools = "AppPools";
		const string c_defaultPool = "DefaultAppPool";
		const string c_vdir = "IIsWebVirtualDir";
		// Keys of the provisioning tables that name the site rather than set it: not stored as site properties.
		static readonly string[] c_notStored = { "Index", "SiteName", "HomeDir", "AppPoolId", "SharedSSLURL", "SharedSSLPath", "OldSharedSSLHostFlag", "OldSharedSSLHost" };

		static w3svcBackendServer()
		{
			if (!Metabase.Exists(c_pools + "/" + c_defaultPool))
			{
				NewPool(c_defaultPool, "");
				Metabase.Set("1/root", "AppPoolId", c_defaultPool);
			}
		}

		#region helpers

		// The node key of a site; throws for an unknown one.
		static string Site(object index)
		{
			int i;
			if (!int.TryParse(Convert.ToString(index).Trim(), out i) || !Metabase.Exists(i.ToString()))
				throw new ArgumentException("The web site " + index + " does not exist");
			return i.ToString();
		}

		static int Index(string siteName)
		{
			foreach (int i in Metabase.Sites())
				if (string.Compare(Convert.ToString(Metabase.Get(i.ToString(), "ServerComment")), siteName, true) == 0)
					return i;
			return -1;
		}

		// A list property of a node (bindings, errors, MIME map), stored back as an ArrayList.
		static ArrayList List(string node, string name)
		{
			object value = Metabase.Get(node, name);
			ArrayList list = value as ArrayList;
			if (list == null)
			{
				list = new ArrayList();
				if (value is ICollection)
					list.AddRange((ICollection)value);
				else if (value != null && value.ToString() != "")
					list.Add(value.ToString());
				Metabase.Set(node, name, list);
			}
			return list;
		}

		// The position of the entry equal to key or starting with "key,", case-insensitively; -1 if none.
		static int Find(ArrayList list, string key)
		{
			for (int i = 0; i < list.Count; i++)
			{
				string entry = Convert.ToString(list[i]);
				if (string.Compare(entry, key, true) == 0 || entry.StartsWith(key + ",", StringComparison.OrdinalIgnoreCase))
					return i;
			}
			return -1;
		}

		static void CheckBinding(string binding)
		{
			foreach (int i in Metabase.Sites())
				if (Find(List(i.ToString(), "ServerBindings"), binding) >= 0)
					throw new InvalidOperationException("The binding " + binding + " is already used by web site " + i);
		}

		static void Store(string site, Hashtable ht)
		{
			foreach (DictionaryEntry entry in ht)
			{
				string key = entry.Key.ToString();
				if (key == "DefaultDocument")
					Metabase.Set(site + "/root", "DefaultDoc", entry.Value);
				else if (Array.IndexOf(c_notStored, key) < 0)
					Metabase.Set(site, key, entry.Value);
			}
		}

		// A virtual directory; pool null: it runs in its site's pool.
		static void NewVdir(string key, string path, string pool)
		{
			Metabase.Set(key, "KeyType", c_vdir);
			Metabase.Set(key, "Path", path);
			Metabase.Set(key, "AccessRead", true);
			if (pool != null)
				Metabase.Set(key, "AppPoolId", pool);
		}

		// A new site: bindings checked, next free index, home and log folders, an empty certificate store, default custom
		// errors and log schedule.
		static string NewSite(Hashtable ht, ArrayList bindings, string pool)
		{
			foreach (string binding in bindings)
				CheckBinding(binding);
			int index = 1;
			while (Metabase.Exists(index.ToString()))
				index++;
			string site = index.ToString(), root = site + "/root", home = (string)ht["HomeDir"];
			string logDir = ht["IISLogDir"] + @"\W3SVC" + site;
			LocalFiles.EnsureDir(home);
			LocalFiles.EnsureDir(logDir);
			SSL.SSLManager.ClearStore(index);
			Store(site, ht);
			Metabase.Set(site, "KeyType", "IIsWebServer");
			Metabase.Set(site, "ServerComment", ht["SiteName"]);
			Metabase.Set(site, "ServerBindings", bindings);
			Metabase.Set(site, "ServerState", 2);
			Metabase.Set(site, "HomeDir", home);
			Metabase.Set(site, "LogFileDirectory", ht["IISLogDir"]);
			Metabase.Set(site, "IISLogDir", logDir);
			Metabase.Set(site, "LogFilePeriod", 1);
			Metabase.Set(site, "LogFileTruncateSize", 20971520);
			NewVdir(root, home, pool);
			ArrayList errors = new ArrayList();
			foreach (string code in c_errorCodes)
				errors.Add(DefaultError(code));
			Metabase.Set(root, "HttpErrors", errors);
			Metabase.Set(root, "MimeMap", new ArrayList());
			ht["Index"] = index;
			ht["IISLogDir"] = logDir;
			ActionLog.Info("Web site {0} created: index {1}, {2}, pool {3}", (string)ht["SiteName"], site, string.Join(" ", (string[])bindings.ToArray(typeof(string))), pool);
			return site;
		}

		// Removes a site; its home folder too when it is still the one it was created with, and its log folder.
		static void RemoveSite(string site)
		{
			string name = (string)Metabase.Get(site, "ServerComment"), home = (string)Metabase.Get(site + "/root", "Path");
			string pool = (string)Metabase.Get(site + "/root", "AppPoolId");
			if (home == (string)Metabase.Get(site, "HomeDir"))
				LocalFiles.DeleteDir(home);
			LocalFiles.DeleteDir((string)Metabase.Get(site, "IISLogDir"));
			Metabase.Delete(site);
			DropPoolIfUnused(pool);
			ActionLog.Info("Web site {0} ({1}) removed", name, site);
		}

		static string SharedSslVdir(string host, string name, string home, string pool)
		{
			int index = Index(host);
			if (index == -1)
				throw new ArgumentException("The shared SSL host " + host + " does not exist");
			string key = index + "/root/" + name;
			NewVdir(key, home, pool);
			Metabase.Set(key, "AccessSSL", true);
			ActionLog.Info("Shared SSL: https://{0}/{1}", host, name);
			return "/w3svc/" + key;
		}

		// A shared pool per reseller when IISApplProtection is 0, else the site's own.
		static string PoolFor(Hashtable ht)
		{
			return Convert.ToInt32(ht["IISApplProtection"]) == 0 ? "Shared_" + ht["ResellerName"] : (string)ht["SiteName"];
		}

		static Hashtable Pool(string pool)
		{
			Hashtable node = pool == null ? null : Metabase.Node(c_pools + "/" + pool, false);
			if (node == null)
				throw new ArgumentException("The application pool " + pool + " does not exist");
			return node;
		}

		static void NewPool(string pool, string user)
		{
			string key = c_pools + "/" + pool;
			if (Metabase.Exists(key))
				return;
			Metabase.Set(key, "KeyType", "IIsApplicationPool");
			Metabase.Set(key, "AppPoolState", 2);
			Metabase.Set(key, "AppPoolIdentityType", user == "" ? 2 : 3);
			Metabase.Set(key, "WAMUserName", user);
			Metabase.Set(key, "PeriodicRestartTime", 1740);
			Metabase.Set(key, "IdleTimeout", 20);
			Metabase.Set(key, "MaxProcesses", 1);
			ActionLog.Info("Application pool {0} created", pool);
		}

		static void EnsurePool(Hashtable ht, string pool)
		{
			NewPool(pool, pool == (string)ht["SiteName"] ? (string)ht["AnonymousUserName"] : "IWAM_" + ht["ResellerName"]);
		}

		static void DropPoolIfUnused(string pool)
		{
			if (pool == null || string.Compare(pool, c_defaultPool, true) == 0)
				return;
			foreach (int i in Metabase.Sites())
				if (string.Compare((string)Metabase.Get(i + "/root", "AppPoolId"), pool, true) == 0)
					return;
			Metabase.Delete(c_pools + "/" + pool);
			ActionLog.Info("Application pool {0} removed", pool);
		}

		#endregion

		#region sites

		public int GetSiteIndex(string siteName)
		{
			return Index(siteName);
		}

		public string GetSiteName(int index)
		{
			return (string)Metabase.Get(Site(index), "ServerComment");
		}

		public void ProvisionW3SVC(ref Hashtable ht)
		{
			string name = (string)ht["SiteName"], ip = (string)ht["IPAddress"], home = (string)ht["HomeDir"];
			string sslHost = Convert.ToBoolean(ht["SharedSSL"]) ? (string)ht["SharedSSLHost"] : "";
			if (!string.IsNullOrEmpty(sslHost) && Index(sslHost) == -1)
				throw new ArgumentException("The shared SSL host " + sslHost + " does not exist");
			bool ipBased = Convert.ToBoolean(ht["IPBased"]);
			ArrayList bindings = new ArrayList { ip + ":80:" + name, ip + ":80:www." + name };
			if (ipBased)
				bindings.Add(ip + ":80:");
			string pool = PoolFor(ht);
			NewSite(ht, bindings, pool);
			EnsurePool(ht, pool);
			ht["AppPoolId"] = pool;
			if (ipBased)
				ht["PreviewURL"] = "http://" + ip;
			else
			{
				NewVdir("1/root/" + name, home, pool);
				Metabase.Set("1/root/" + name, "DefaultDoc", ht["DefaultDocument"]);
				ht["PreviewURL"] = "http://" + ip + "/" + name;
			}
			if (!string.IsNullOrEmpty(sslHost))
				ht["SharedSSLPath"] = SharedSslVdir(sslHost, name, home, pool);
		}

		// Removes the site, its sub-domains, its preview and shared SSL directories, its pool when unused, its folders.
		public void DestroyW3SVC(ref Hashtable ht)
		{
			string site = Site(ht["Index"]), name = (string)ht["SiteName"], subs = (string)ht["SubDomainList"];
			if (!string.IsNullOrEmpty(subs))
				foreach (string sub in subs.Split(','))
					if (Metabase.Exists(sub.Trim()))
						RemoveSite(sub.Trim());
			if (!string.IsNullOrEmpty(name))
			{
				Metabase.Delete("1/root/" + name);
				int host = ht["SharedSSLHost"] == null ? -1 : Index((string)ht["SharedSSLHost"]);
				if (host != -1)
					Metabase.Delete(host + "/root/" + name);
			}
			RemoveSite(site);
		}

		public void UpdateItemsW3SVC(ref Hashtable ht, ref ArrayList indexes)
		{
			ArrayList sites = new ArrayList();
			foreach (object index in indexes)
				sites.Add(Site(index));
			string main = Site(ht["Index"]), name = (string)ht["SiteName"];
			string pool = ht.ContainsKey("IISApplProtection") ? PoolFor(ht) : null;
			if (pool != null)
				EnsurePool(ht, pool);
			foreach (string site in sites)
			{
				Store(site, ht);
				if (pool != null)
				{
					string old = (string)Metabase.Get(site + "/root", "AppPoolId");
					Metabase.Set(site + "/root", "AppPoolId", pool);
					DropPoolIfUnused(old);
				}
				ActionLog.Info("Web site {0} updated", site);
			}
			if (pool != null)
				ht["AppPoolId"] = pool;
			if (Metabase.Exists("1/root/" + name))
			{
				if (pool != null)
					Metabase.Set("1/root/" + name, "AppPoolId", pool);
				if (ht.ContainsKey("DefaultDocument"))
					Metabase.Set("1/root/" + name, "DefaultDoc", ht["DefaultDocument"]);
			}
			if (Convert.ToBoolean(ht["OldSharedSSLHostFlag"]))
			{
				int old = Index(Convert.ToString(ht["OldSharedSSLHost"]));
				if (old != -1)
					Metabase.Delete(old + "/root/" + name);
			}
			string host = Convert.ToString(ht["SharedSSLHost"]);
			if (Convert.ToBoolean(ht["SharedSSL"]) && host != "")
			{
				ht["SharedSSLPath"] = SharedSslVdir(host, name, (string)Metabase.Get(main + "/root", "Path"), (string)Metabase.Get(main + "/root", "AppPoolId"));
				ht["SharedSSLURL"] = "https://" + host + "/" + name;
			}
			else
			{
				ht["SharedSSLPath"] = "";
				ht["SharedSSLURL"] = "";
			}
		}

		public void StartW3SVC(ref ArrayList indexes)
		{
			SetState(indexes, 2, "started");
		}

		public void StopW3SVC(ref ArrayList indexes)
		{
			SetState(indexes, 4, "stopped");
		}

		static void SetState(ArrayList indexes, int state, string text)
		{
			foreach (object index in indexes)
			{
				Metabase.Set(Site(index), "ServerState", state);
				ActionLog.Info("Web site {0} {1}", index.ToString(), text);
			}
		}

		#endregion

		#region sub-domains

		// A site of its own in the parent's pool.
		public void ProvisionW3SVCsubdomain(ref Hashtable ht)
		{
			string name = (string)ht["SiteName"], ip = (string)ht["IPAddress"], pool = (string)ht["AppPoolId"];
			Pool(pool);
			NewSite(ht, new ArrayList { ip + ":80:" + name, ip + ":80:www." + name }, pool);
		}

		public void DeleteSubDomain(string index)
		{
			RemoveSite(Site(index));
		}

		// "index,name" of each of the given sites.
		public ArrayList ListSubDomains(string indexes)
		{
			ArrayList list = new ArrayList();
			if (!string.IsNullOrEmpty(indexes))
				foreach (string index in indexes.Split(','))
					if (Metabase.Exists(index.Trim()))
						list.Add(index.Trim() + "," + Metabase.Get(index.Trim(), "ServerComment"));
			return list;
		}

		#endregion

		#region users

		static string UserDir(object rootDir, object userName)
		{
			return rootDir + @"\Inetpub\wwwroot\" + userName.ToString().Split('@')[0];
		}

		static string UserVdir(Hashtable ht, bool exists)
		{
			string key = Site(ht["SiteIndex"]) + "/root/" + ht["userName"].ToString().Split('@')[0];
			if (exists && !Metabase.Exists(key))
				throw new ArgumentException("The virtual directory " + key + " does not exist");
			return key;
		}

		// The user's folder RootDir\Inetpub\wwwroot\<user> and its virtual directory /<user>; sets HomeDir.
		public void ProvisionW3SVCUser(ref Hashtable ht)
		{
			string key = UserVdir(ht, false), dir = UserDir(ht["RootDir"], ht["userName"]);
			LocalFiles.EnsureDir(dir);
			NewVdir(key, dir, null);
			Metabase.Set(key, "AnonymousUserName", ht["AnonymousUserName"]);
			Metabase.Set(key, "AnonymousUserPass", ht["AnonymousUserPassword"]);
			ht["HomeDir"] = dir;
			ActionLog.Info("User {0}: folder {1}, virtual directory {2}, anonymous user {3}", (string)ht["userName"], dir, key, (string)ht["AnonymousUserName"]);
		}

		public void DestroyW3SVCUser(ref Hashtable ht)
		{
			string key = UserVdir(ht, false), dir = UserDir(ht["RootDir"], ht["userName"]);
			Metabase.Delete(key);
			LocalFiles.DeleteDir(dir);
			ActionLog.Info("User {0}: folder, virtual directory and anonymous user {1} removed", (string)ht["userName"], Convert.ToString(ht["AnonymousUserName"]));
		}

		public void StartW3SVCUser(ref Hashtable ht)
		{
			Metabase.Set(UserVdir(ht, true), "AccessRead", true);
		}

		public void StopW3SVCUser(ref Hashtable ht)
		{
			Metabase.Set(UserVdir(ht, true), "AccessRead", false);
		}

		public void CleanupUserDirs(string userName, string anonymousUserName, string domainPath, string shortSiteName)
		{
			LocalFiles.DeleteDir(UserDir(domainPath, userName));
			ActionLog.Info("User {0} of {1}: folder and anonymous user {2} removed", userName, shortSiteName, anonymousUserName);
		}

		#endregion

		#region application pools

		// Pool -> the indexes of its sites ("5,7").
		public Hashtable GetApplicationPoolList()
		{
			Hashtable pools = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach (string pool in Metabase.Children(c_pools))
				pools[pool] = "";
			foreach (int i in Metabase.Sites())
			{
				string pool = (string)Metabase.Get(i + "/root", "AppPoolId");
				if (pool != null && pools.ContainsKey(pool))
					pools[pool] = ((string)pools[pool] == "" ? "" : pools[pool] + ",") + i;
			}
			return new Hashtable(pools);
		}

		public Hashtable GetApplicationPoolProperties(string pool)
		{
			return new Hashtable(Pool(pool));
		}

		public void SetApplicationPoolProperties(string pool, ref Hashtable properties)
		{
			Hashtable node = Pool(pool);
			foreach (DictionaryEntry entry in properties)
			{
				node[entry.Key] = entry.Value;
				ActionLog.Info("Application pool {0}: {1} = {2}", pool, entry.Key.ToString(), Convert.ToString(entry.Value));
			}
		}

		#endregion
	}
}
