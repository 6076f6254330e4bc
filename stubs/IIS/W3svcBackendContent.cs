// Stand-in for the IIS backend agent's w3svc server, second part: virtual directories, bindings, MIME map, custom
// errors, ASP components, traffic statistics from the W3C logs, the bandwidth limit page and permissions.
using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Text;
using IISOle;
using Minonex.Lib.Backend;

namespace Minonex.Services.w3svc
{
	public partial class w3svcBackendServer
	{
		const string c_helpDir = @"C:\WINDOWS\help\iisHelp\common\";
		const string c_limitPage = "bwlimit.htm";
		static readonly string[] c_errorCodes = { "400", "401", "403", "404", "500" };
		// Registered ASP components: local path -> path as given.
		static Hashtable m_components = new Hashtable(StringComparer.OrdinalIgnoreCase);

		#region virtual directories

		static string Vdir(int index, string parentPath, string name, bool exists)
		{
			string key = Metabase.Key(Site(index) + "/root/" + parentPath + "/" + name);
			if (exists && !Metabase.Exists(key))
				throw new ArgumentException("The virtual directory " + key + " does not exist");
			return key;
		}

		public ArrayList ListVirtualDirectory(int index, string curdir, string domainPath)
		{
			string key = Vdir(index, curdir, "", true);
			ArrayList list = new ArrayList();
			foreach (string child in Metabase.Children(key))
				if (c_vdir.Equals(Metabase.Get(key + "/" + child, "KeyType")))
					list.Add(child);
			return list;
		}

		public string GetVirtualDirectoryPath(int index, string parentPath, string name)
		{
			return (string)Metabase.Get(Vdir(index, parentPath, name, true), "Path");
		}

		public void SetVirtualDirectoryPath(int index, string name, string domainPath, string path)
		{
			string key = Vdir(index, "", name, true);
			LocalFiles.EnsureDir(path);
			Metabase.Set(key, "Path", path);
			ActionLog.Info("Virtual directory {0} -> {1}", key, path);
		}

		public void CreateVirtualDirectory(int index, string parentPath, string name, string domainPath, string path)
		{
			Vdir(index, parentPath, "", true);
			string key = Vdir(index, parentPath, name, false);
			if (Metabase.Exists(key) || name.Trim('/', '\\') == "")
				throw new ArgumentException("The virtual directory " + key + " already exists");
			LocalFiles.EnsureDir(path);
			NewVdir(key, path, null);
			ActionLog.Info("Virtual directory {0} -> {1}", key, path);
		}

		public void RemoveVirtualDirectory(int index, string parentPath, string name)
		{
			string key = Vdir(index, parentPath, name, true);
			if (name.Trim('/', '\\') == "")
				throw new ArgumentException("The root of a web site is no virtual directory to remove");
			Metabase.Delete(key);
			ActionLog.Info("Virtual directory {0} removed", key);
		}

		#endregion

		#region bindings ("ip:port:host")

		public void AddHostHeader(int index, string ip, string binding)
		{
			ArrayList bindings = List(Site(index), "ServerBindings");
			CheckBinding(binding);
			bindings.Add(binding);
			ActionLog.Info("Web site {0}: binding {1} added", index.ToString(), binding);
		}

		static int FindBinding(ArrayList bindings, int index, string binding)
		{
			int at = Find(bindings, binding);
			if (at < 0)
				throw new ArgumentException("The web site " + index + " has no binding " + binding);
			return at;
		}

		public void RemoveHostHeader(int index, string ip, string binding)
		{
			ArrayList bindings = List(Site(index), "ServerBindings");
			bindings.RemoveAt(FindBinding(bindings, index, binding));
			ActionLog.Info("Web site {0}: binding {1} removed", index.ToString(), binding);
		}

		public void EditHostHeader(int index, string ip, string oldBinding, string newBinding)
		{
			ArrayList bindings = List(Site(index), "ServerBindings");
			int at = FindBinding(bindings, index, oldBinding);
			CheckBinding(newBinding);
			bindings[at] = newBinding;
			ActionLog.Info("Web site {0}: binding {1} now {2}", index.ToString(), oldBinding, newBinding);
		}

		public ArrayList ListHostHeader(int index, string ip)
		{
			return ListHostHeader(index, ip, false);
		}

		// The bindings on ip ("" = any); those without a host name only when all.
		public ArrayList ListHostHeader(int index, string ip, bool all)
		{
			ArrayList list = new ArrayList();
			foreach (string binding in List(Site(index), "ServerBindings"))
			{
				string[] parts = binding.Split(':');
				if ((string.IsNullOrEmpty(ip) || parts[0] == ip) && (all || parts.Length > 2 && parts[2] != ""))
					list.Add(binding);
			}
			return list;
		}

		#endregion

		#region MIME map (".ext,type" on the root node)

		static string Extension(string extension)
		{
			return extension.StartsWith(".") ? extension : "." + extension;
		}

		public void AddMimeMap(string extension, string mimeType, int index)
		{
			ArrayList map = List(Site(index) + "/root", "MimeMap");
			extension = Extension(extension);
			if (Find(map, extension) >= 0)
				throw new InvalidOperationException("The extension " + extension + " already has a MIME type");
			map.Add(extension + "," + mimeType);
			ActionLog.Info("Web site {0}: MIME type {1} {2} added", index.ToString(), extension, mimeType);
		}

		public void RemoveMimeMap(string extension, string mimeType, int index)
		{
			ArrayList map = List(Site(index) + "/root", "MimeMap");
			int at = Find(map, Extension(extension) + "," + mimeType);
			if (at < 0)
				throw new ArgumentException("The web site " + index + " has no MIME type " + extension + " " + mimeType);
			map.RemoveAt(at);
			ActionLog.Info("Web site {0}: MIME type {1} {2} removed", index.ToString(), extension, mimeType);
		}

		// As ADSI answers: a PropertyValueCollection (internal constructor, reached as Mono allows) of IISMimeType.
		public PropertyValueCollection ListMimeMap(int index)
		{
			ArrayList map = List(Site(index) + "/root", "MimeMap");
			ConstructorInfo ctor = typeof(PropertyValueCollection).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(DirectoryEntry) }, null);
			PropertyValueCollection values = (PropertyValueCollection)ctor.Invoke(new object[] { new DirectoryEntry() });
			foreach (string entry in map)
			{
				IISMimeType type = new IISMimeType();
				type.Extension = entry.Substring(0, entry.IndexOf(','));
				type.MimeType = entry.Substring(entry.IndexOf(',') + 1);
				values.Add(type);
			}
			return values;
		}

		#endregion

		#region custom errors ("404,*,FILE,path" / "404,*,URL,/url" on the root node)

		static string DefaultError(string code)
		{
			return code + ",*,FILE," + c_helpDir + code + ".htm";
		}

		// "404" means "404,*".
		static string ErrorCode(string code)
		{
			return code.IndexOf(',') < 0 ? code + ",*" : code;
		}

		static ArrayList Errors(int index)
		{
			return List(Site(index) + "/root", "HttpErrors");
		}

		static void SetError(int index, string code, string entry)
		{
			ArrayList errors = Errors(index);
			int at = Find(errors, ErrorCode(code));
			if (entry == null && at >= 0)
				errors.RemoveAt(at);
			else if (entry != null && at >= 0)
				errors[at] = entry;
			else if (entry != null)
				errors.Add(entry);
			ActionLog.Info("Web site {0}: custom error {1} {2}", index.ToString(), ErrorCode(code), entry == null ? "removed" : entry);
		}

		public ArrayList ListCustomErrors(int index)
		{
			return new ArrayList(Errors(index));
		}

		public string GetCustomError(int index, string code)
		{
			ArrayList errors = Errors(index);
			int at = Find(errors, ErrorCode(code));
			if (at < 0)
				throw new ArgumentException("The web site " + index + " has no custom error " + code);
			return (string)errors[at];
		}

		public void SetCustomErrorFile(int index, string code, string path, string domainPath, ref Hashtable ht)
		{
			SetError(index, code, ErrorCode(code) + ",FILE," + path);
		}

		public void SetCustomErrorURL(int index, string code, string url, string domainPath)
		{
			SetError(index, code, ErrorCode(code) + ",URL," + url);
		}

		// Back to IIS's default for that code, or no entry when IIS has none.
		public void RemoveCustomError(int index, string code)
		{
			string number = ErrorCode(code).Split(',')[0];
			bool known = Array.IndexOf(c_errorCodes, number) >= 0 && ErrorCode(code).EndsWith(",*");
			SetError(index, code, known ? DefaultError(number) : null);
		}

		#endregion

		#region files and ASP components

		public void CreateCustomErrorFile(string folder, string name, byte[] bytes)
		{
			LocalFiles.Write(folder, name, bytes);
			ActionLog.Info("Wrote {0} ({1} bytes) in {2}", name, bytes.Length.ToString(), folder);
		}

		public bool RegisterComponent(string path)
		{
			string file = LocalFiles.Local(path);
			if (!File.Exists(file))
				return false;
			m_components[file] = path;
			ActionLog.Info("Component {0} registered", path);
			return true;
		}

		public bool UnRegisterComponent(string path)
		{
			string file = LocalFiles.Local(path);
			if (!File.Exists(file) || !m_components.ContainsKey(file))
				return false;
			m_components.Remove(file);
			ActionLog.Info("Component {0} unregistered", path);
			return true;
		}

		#endregion

		#region statistics, bandwidth limit, permissions

		// Bytes sent: the sc-bytes column of the W3C log files (*.log) in the site's log folder.
		public long GetW3SVCStat(string siteName)
		{
			int index = Index(siteName);
			if (index == -1)
				throw new ArgumentException("The web site " + siteName + " does not exist");
			string logDir = (string)Metabase.Get(index.ToString(), "IISLogDir");
			long total = 0;
			if (logDir == null || !Directory.Exists(LocalFiles.Local(logDir)))
				return 0;
			foreach (string file in Directory.GetFiles(LocalFiles.Local(logDir), "*.log"))
			{
				int column = -1;
				foreach (string line in File.ReadAllLines(file))
				{
					string[] fields = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					long bytes;
					if (line.StartsWith("#Fields:"))
						column = Array.IndexOf(fields, "sc-bytes") - 1;
					else if (!line.StartsWith("#") && column >= 0 && column < fields.Length && long.TryParse(fields[column], out bytes))
						total += bytes;
				}
			}
			return total;
		}

		// Sets (or clears) the site's redirect to a limit page written in its wwwroot, itself served unredirected.
		public void SetBandwidthLimitingPage(string index, string wwwroot, bool set)
		{
			string root = Site(index) + "/root", page = root + "/" + c_limitPage;
			if (set)
			{
				LocalFiles.Write(wwwroot, c_limitPage, Encoding.ASCII.GetBytes("<html><head><title>Bandwidth limit exceeded</title></head>"
					+ "<body><h1>Bandwidth limit exceeded</h1><p>This web site has used its bandwidth allowance. Please try again later.</p></body></html>\r\n"));
				Metabase.Set(root, "HttpRedirect", "/" + c_limitPage);
				Metabase.Set(page, "KeyType", "IIsWebFile");
				Metabase.Set(page, "HttpRedirect", "");
			}
			else
			{
				Metabase.Node(root, false).Remove("HttpRedirect");
				Metabase.Delete(page);
				string file = LocalFiles.Local(wwwroot + @"\" + c_limitPage);
				if (File.Exists(file))
					File.Delete(file);
			}
			ActionLog.Info("Web site {0}: bandwidth limit page {1}", index, set ? "on" : "off");
		}

		public void SetSitePermissions(string dir, string anonymousUserName, string[] vtiDirs)
		{
			SetPermissions(dir, null, anonymousUserName, vtiDirs);
		}

		public void SetUserPermissions(string dir, string userName, string anonymousUserName, string[] vtiDirs)
		{
			SetPermissions(dir, userName, anonymousUserName, vtiDirs);
		}

		// NTFS ACLs don't exist here: recorded on the node "Permissions" (folder -> access) and logged.
		static void SetPermissions(string dir, string userName, string anonymousUserName, string[] vtiDirs)
		{
			string access = (userName == null ? "" : userName + ": full control; ") + anonymousUserName + ": read; "
				+ string.Join(",", vtiDirs ?? new string[0]) + ": no access for " + anonymousUserName;
			Metabase.Set("Permissions", dir ?? "", access);
			ActionLog.Info("Permissions of {0}: {1}", dir, access);
		}

		#endregion
	}
}
