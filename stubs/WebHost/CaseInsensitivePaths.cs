// Stand-in for IIS: like IIS on Windows, a virtual path finds its file or folder without regard to letter case.
using System;
using System.IO;
using System.Linq;
using System.Web;

namespace WebHost
{
	internal static class CaseInsensitivePaths
	{
		/// <summary>
		/// Maps a virtual path of this application to the file or folder it names; null for a path outside it.
		/// </summary>
		public static string Map(string virtualPath)
		{
			var appPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
			if (virtualPath.StartsWith("~"))
				virtualPath = appPath + virtualPath.Substring(1);
			if (!virtualPath.StartsWith(appPath + "/", StringComparison.OrdinalIgnoreCase) && !virtualPath.Equals(appPath, StringComparison.OrdinalIgnoreCase))
				return null;
			var relative = virtualPath.Substring(appPath.Length).TrimStart('/');
			return Find(Path.Combine(HttpRuntime.AppDomainAppPath, relative.Replace('/', Path.DirectorySeparatorChar)));
		}

		/// <summary>
		/// The file or folder at the path, each part of the path matched without regard to case where no exact match exists.
		/// </summary>
		private static string Find(string path)
		{
			if (File.Exists(path) || Directory.Exists(path))
				return path;
			var trimmed = path.TrimEnd(Path.DirectorySeparatorChar);
			var parent = Path.GetDirectoryName(trimmed);
			if (string.IsNullOrEmpty(parent) || trimmed.Length == 0)
				return path;
			parent = Find(parent);
			var name = Path.GetFileName(trimmed);
			var found = Directory.Exists(parent)
				? Directory.EnumerateFileSystemEntries(parent).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase))
				: null;
			return (found ?? Path.Combine(parent, name)) + path.Substring(trimmed.Length);
		}
	}
}
