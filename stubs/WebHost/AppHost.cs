// Stand-in for IIS: lives in the application's app domain and runs each request through ASP.NET.
using System;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;

namespace WebHost
{
	public class AppHost : MarshalByRefObject
	{
		public AppHost()
		{
			// ASP.NET reads the modules of the application's path when it makes its first HttpApplication, after this
			var path = HttpRuntime.AppDomainAppVirtualPath;
			var authentication = (AuthenticationSection)WebConfigurationManager.GetSection("system.web/authentication", path);
			if (authentication.Mode == AuthenticationMode.Windows)
			{
				var modules = (HttpModulesSection)WebConfigurationManager.GetSection("system.web/httpModules", path);
				modules.Modules.Add(new HttpModuleAction("WindowsLogin", typeof(WindowsLogin).AssemblyQualifiedName));
			}
		}

		public ResponseData Process(RequestData request)
		{
			var worker = new WorkerRequest(request);
			HttpRuntime.ProcessRequest(worker);
			return worker.WaitForResponse();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>
	/// What IIS does for an application with Windows authentication: the request comes signed in as its Windows login
	/// (LOGON_USER). Mono's WindowsIdentity carries no domain login and no SID (its User is not implemented), so the
	/// identity is a Negotiate one of that name, whose SID the application finds in the directory.
	/// </summary>
	public class WindowsLogin : IHttpModule
	{
		public void Init(HttpApplication application)
		{
			application.AuthenticateRequest += (sender, e) =>
			{
				var login = application.Request.ServerVariables["LOGON_USER"];
				if (!string.IsNullOrEmpty(login))
					application.Context.User = new GenericPrincipal(new GenericIdentity(login, "Negotiate"), new string[0]);
			};
		}

		public void Dispose()
		{
		}
	}
}
