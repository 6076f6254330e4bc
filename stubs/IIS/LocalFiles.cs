// Stand-in for the Windows file system under IIS: Windows paths made local and resolved case-insensitively, as Windows would.
using System;
using System.Collections;
using System.IO;

namespace Minonex.Services.w3svc
{
	internal static class LocalFiles
	{
		// '\' separates, "\\server\local-path" names local-path, and each existing component matches regardless of case.
		public static string Local(string path)
		{
			if (path.StartsWith(@"\\"))
			{
				int slash = path.IndexOf('\\', 2);
				path = slash < 0 ? "/" : "/" + path.Substring(slash + 1);
			}
			path = Path.GetFullPath(path.Replace('\\', '/'));
			string result = "/";
			foreach (string part in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string next = Path.Combine(result, part);
				if (!Directory.Exists(next) && !File.Exists(next) && Directory.Exists(result))
				{
					foreach (string entry in Directory.GetFileSystemEntries(result))
					{
						// Windows keeps at most one entry per case-insensitive name, but this file
						// system can hold several, such as Logs and logs; then the first one
						// listed is taken, and a name already present in the exact case is used
						// without this scan.
						if (string.Compare(Path.GetFileName(entry), part, true) == 0)
						{
							next = entry;
							break;
						}
					}
				}
				result = next;
			}
			return result;
		}

		public static void EnsureDir(string path)
		{
			Directory.CreateDirectory(Local(path));
		}

		public static void DeleteDir(string path)
		{
			if (string.IsNullOrEmpty(path))
				return;
			string dir = Local(path);
			if (dir != "/" && Directory.Exists(dir))
				Directory.Delete(dir, true);
		}

		public static void Write(string folder, string name, byte[] bytes)
		{
			string file = Local(folder + @"\" + name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllBytes(file, bytes);
		}

		// Copies the tree src into dest (merging), skipping the paths in exclude (null entries allowed).
		public static void Copy(string src, string dest, string[] exclude)
		{
			Hashtable skip = new Hashtable(StringComparer.OrdinalIgnoreCase);
			if (exclude != null)
				foreach (string path in exclude)
					if (!string.IsNullOrEmpty(path))
						skip[Local(path).TrimEnd('/')] = true;
			Copy(Local(src), Local(dest), skip);
		}

		static void Copy(string src, string dest, Hashtable skip)
		{
			if (!Directory.Exists(src))
				throw new DirectoryNotFoundException("Could not find a part of the path " + src);
			Directory.CreateDirectory(dest);
			foreach (string file in Directory.GetFiles(src))
				if (!skip.ContainsKey(file))
					File.Copy(file, Local(Path.Combine(dest, Path.GetFileName(file))), true);
			foreach (string dir in Directory.GetDirectories(src))
				if (!skip.ContainsKey(dir))
					Copy(dir, Local(Path.Combine(dest, Path.GetFileName(dir))), skip);
		}
	}
}
