// Stand-in for IIS: one ASP.NET application (a virtual path and its folder), hosted in its own app domain.
using System;
using System.IO;
using System.Web.Hosting;

namespace WebHost
{
	internal class Application
	{
		private readonly object _lock = new object();
		private AppHost _host;

		public Application(string physicalPath, string virtualPath)
		{
			PhysicalPath = physicalPath;
			VirtualPath = virtualPath;
		}

		public string PhysicalPath { get; }

		public string VirtualPath { get; set; }

		public bool Serves(string path)
		{
			if (VirtualPath == "/")
				return true;
			return path.StartsWith(VirtualPath, StringComparison.OrdinalIgnoreCase)
				&& (path.Length == VirtualPath.Length || path[VirtualPath.Length] == '/');
		}

		public ResponseData Process(RequestData request)
		{
			var host = Host;
			try
			{
				return host.Process(request);
			}
			catch (AppDomainUnloadedException)
			{
				// ASP.NET unloads the app domain when the application's files change; start it anew
				lock (_lock)
					if (_host == host)
						_host = null;
				return Host.Process(request);
			}
		}

		private AppHost Host
		{
			get
			{
				lock (_lock)
					return _host ?? (_host = Create());
			}
		}

		private AppHost Create()
		{
			// ApplicationHost loads the host's assembly in the new app domain from the application's bin/
			var bin = Path.Combine(PhysicalPath, "bin");
			Directory.CreateDirectory(bin);
			var self = typeof(AppHost).Assembly.Location;
			var copy = Path.Combine(bin, Path.GetFileName(self));
			if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) != File.GetLastWriteTimeUtc(self))
			{
				File.Copy(self, copy, true);
				File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(self));
			}
			// Mono's ASP.NET compares virtual paths without regard to case (as on Windows) when MONO_IOMAP asks it to
			Environment.SetEnvironmentVariable("MONO_IOMAP", "case");
			return (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), VirtualPath, PhysicalPath);
		}
	}
}
