// Stand-in for IIS: lives in the application's app domain and runs each request through ASP.NET.
using System;
using System.Web;

namespace WebHost
{
	public class AppHost : MarshalByRefObject
	{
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
}
