// Stand-in for IIS: serves ASP.NET applications on 127.0.0.1 under Mono. An HttpListener takes each request and
// hands it to ASP.NET in the application's own app domain (see AppHost); like IIS on Windows, files are found
// without regard to letter case. Only what a request to an MVC application needs.
//
//   mono stubs/WebHost/bin/Debug/WebHost.exe --root=DIR [--vpath=/] [--root=DIR2 --vpath=/sub] [--port=8080]
//        [--windows-user=DOMAIN\name] [--no-input]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace WebHost
{
	public static class Program
	{
		private static readonly List<Application> Applications = new List<Application>();
		/// <summary>
		/// Every request carries this one login, given by --windows-user on the command line,
		/// unlike IIS, which takes it from each client's own Windows authentication.
		/// </summary>
		private static string _windowsUser = "";

		public static int Main(string[] args)
		{
			var port = 8080;
			var noInput = false;
			foreach (var arg in args)
			{
				var split = arg.IndexOf('=');
				var name = split < 0 ? arg : arg.Substring(0, split);
				var value = split < 0 ? "" : arg.Substring(split + 1);
				switch (name)
				{
					case "--root":
						Applications.Add(new Application(Path.GetFullPath(value), "/"));
						break;
					case "--vpath" when Applications.Count > 0:
						Applications[Applications.Count - 1].VirtualPath = "/" + value.Trim('/');
						break;
					case "--port":
						port = int.Parse(value);
						break;
					case "--windows-user":
						_windowsUser = value;
						break;
					case "--no-input":
						noInput = true;
						break;
					default:
						Console.Error.WriteLine("Unknown option " + arg);
						return Usage();
				}
			}
			if (Applications.Count == 0 || Applications.Any(a => !Directory.Exists(a.PhysicalPath)))
				return Usage();

			// Requests are served on pool threads and wait there for the server's answers; Mono's pool, slow to add threads
			// past its minimum, held some for minutes.
			ThreadPool.GetMinThreads(out var workers, out var completionPorts);
			ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(completionPorts, 32));
			var listener = new HttpListener();
			// Only the loopback address on one port is listened on, unlike IIS, whose site
			// bindings choose the addresses, ports and host names.
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() => Listen(listener)) { IsBackground = true }.Start();

			foreach (var application in Applications)
				Console.WriteLine("http://127.0.0.1:" + port + application.VirtualPath.TrimEnd('/') + "/ serves " + application.PhysicalPath);

			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
			if (noInput)
				Console.WriteLine("Press Ctrl-C to stop.");
			else
			{
				Console.WriteLine("Press Enter or Ctrl-C to stop.");
				new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
			}
			stop.WaitOne();
			listener.Close();
			Environment.Exit(0);
			return 0;
		}

		private static int Usage()
		{
			Console.Error.WriteLine(@"Usage: WebHost.exe --root=DIR [--vpath=/] [--root=DIR --vpath=/sub ...] [--port=8080] [--windows-user=DOMAIN\name] [--no-input]");
			Console.Error.WriteLine("  --root          an ASP.NET application folder (with its bin/); may be repeated");
			Console.Error.WriteLine("  --vpath         the virtual path of the --root before it (default /)");
			Console.Error.WriteLine("  --windows-user  the Windows login each request comes with (server variables LOGON_USER, REMOTE_USER; the");
			Console.Error.WriteLine("                  signed-in identity of an application with Windows authentication)");
			Console.Error.WriteLine("  --no-input      do not stop when standard input ends or Enter is pressed; only Ctrl-C stops");
			return 2;
		}

		private static void Listen(HttpListener listener)
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
		}

		private static void Serve(HttpListenerContext context)
		{
			try
			{
				_ = context.Request.RemoteEndPoint;
			}
			catch (NullReferenceException)
			{
				// Mono's listener answered the request itself (411 for a POST with no length) and closed it
				return;
			}
			try
			{
				Send(context.Response, Process(context.Request));
			}
			catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
			{
				// the client went away
			}
		}

		private static ResponseData Process(HttpListenerRequest request)
		{
			var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
			var application = Applications.Where(a => a.Serves(path)).OrderByDescending(a => a.VirtualPath.Length).FirstOrDefault();
			if (application == null)
				return ResponseData.Text(404, "Not Found", "No application at " + path);

			var body = new MemoryStream();
			request.InputStream.CopyTo(body);
			// the application's part of the path spelt as the application is, as Mono's ASP.NET compares it case by case
			var appPath = application.VirtualPath.TrimEnd('/');
			path = appPath + path.Substring(appPath.Length);
			var rawUrl = request.RawUrl;
			if (rawUrl.StartsWith(appPath, StringComparison.OrdinalIgnoreCase))
				rawUrl = appPath + rawUrl.Substring(appPath.Length);
			var query = rawUrl.IndexOf('?');
			var requestData = new RequestData
			{
				Method = request.HttpMethod,
				RawUrl = rawUrl,
				Path = path,
				Query = query < 0 ? "" : rawUrl.Substring(query + 1),
				Protocol = "HTTP/" + request.ProtocolVersion,
				Headers = request.Headers.AllKeys.Select(k => new[] { k, request.Headers[k] }).ToArray(),
				Body = body.ToArray(),
				RemoteAddress = request.RemoteEndPoint.Address.ToString(),
				RemotePort = request.RemoteEndPoint.Port,
				LocalAddress = request.LocalEndPoint.Address.ToString(),
				LocalPort = request.LocalEndPoint.Port,
				ServerName = request.Url.Host,
				WindowsUser = _windowsUser
			};
			try
			{
				return application.Process(requestData);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				return ResponseData.Text(500, "Internal Server Error", e.ToString());
			}
		}

		private static void Send(HttpListenerResponse response, ResponseData data)
		{
			response.StatusCode = data.Status;
			response.StatusDescription = data.StatusDescription;
			foreach (var header in data.Headers)
			{
				switch (header[0].ToLowerInvariant())
				{
					case "content-length":
					case "transfer-encoding":
					case "connection":
					case "keep-alive":
						break;
					case "content-type":
						response.ContentType = header[1];
						break;
					case "location":
						response.RedirectLocation = header[1];
						break;
					default:
						response.Headers.Add(header[0], header[1]);
						break;
				}
			}
			response.ContentLength64 = data.Body.Length;
			response.OutputStream.Write(data.Body, 0, data.Body.Length);
			response.Close();
		}
	}
}
