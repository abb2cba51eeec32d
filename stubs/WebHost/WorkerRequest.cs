// Stand-in for IIS: what ASP.NET asks the web server about a request (method, URL, headers, body, client, login)
// and what it sends back (status, headers, body), which is collected and handed back to the listener.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Win32.SafeHandles;

namespace WebHost
{
	internal class WorkerRequest : HttpWorkerRequest
	{
		private readonly RequestData _request;
		private readonly ResponseData _response = new ResponseData();
		private readonly MemoryStream _body = new MemoryStream();
		private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();

		public WorkerRequest(RequestData request)
		{
			_request = request;
		}

		public ResponseData WaitForResponse()
		{
			_ended.Wait();
			_response.Body = _body.ToArray();
			return _response;
		}

		public override string GetHttpVerbName() => _request.Method;
		public override string GetHttpVersion() => _request.Protocol;
		public override string GetRawUrl() => _request.RawUrl;
		public override string GetUriPath() => _request.Path;
		public override string GetFilePath() => _request.Path;
		/// <summary>
		/// Path info is always empty here, so a URL such as /a.aspx/more is taken whole as the file
		/// path, unlike IIS, which splits the extra part off.
		/// </summary>
		public override string GetPathInfo() => "";
		public override string GetQueryString() => _request.Query;
		public override byte[] GetQueryStringRawBytes() => Encoding.UTF8.GetBytes(_request.Query);
		public override string GetRemoteAddress() => _request.RemoteAddress;
		public override int GetRemotePort() => _request.RemotePort;
		public override string GetLocalAddress() => _request.LocalAddress;
		public override int GetLocalPort() => _request.LocalPort;
		public override string GetServerName() => _request.ServerName;
		public override string GetAppPath() => HttpRuntime.AppDomainAppVirtualPath;
		public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;
		public override string GetFilePathTranslated() => MapPath(GetFilePath());
		public override string MapPath(string virtualPath) => CaseInsensitivePaths.Map(virtualPath);

		public override string GetKnownRequestHeader(int index) => GetUnknownRequestHeader(GetKnownRequestHeaderName(index));

		public override string GetUnknownRequestHeader(string name) =>
			_request.Headers.FirstOrDefault(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))?[1];

		public override string[][] GetUnknownRequestHeaders() =>
			_request.Headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();

		public override byte[] GetPreloadedEntityBody() => _request.Body;
		public override int GetPreloadedEntityBodyLength() => _request.Body.Length;
		public override int GetTotalEntityBodyLength() => _request.Body.Length;
		public override bool IsEntireEntityBodyIsPreloaded() => true;
		/// <summary>
		/// The whole body is always preloaded, so nothing is ever left to read here.
		/// </summary>
		public override int ReadEntityBody(byte[] buffer, int size) => 0;

		/// <summary>
		/// Only these two names give a value and every other server variable gives null, where IIS
		/// answers many more.
		/// </summary>
		public override string GetServerVariable(string name)
		{
			// the login IIS gives a request of an application with Windows authentication (Mono's ASP.NET takes
			// AUTH_USER and AUTH_TYPE from HttpContext.User, not from here)
			return name == "LOGON_USER" || name == "REMOTE_USER" ? _request.WindowsUser : null;
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			_response.Status = statusCode;
			_response.StatusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value) =>
			SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);

		public override void SendUnknownResponseHeader(string name, string value) =>
			_response.Headers.Add(new[] { name, value });

		public override void SendResponseFromMemory(byte[] data, int length) => _body.Write(data, 0, length);

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (var file = File.OpenRead(filename))
				Send(file, offset, length);
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			using (var file = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
				Send(file, offset, length);
		}

		private void Send(Stream file, long offset, long length)
		{
			file.Seek(offset, SeekOrigin.Begin);
			var buffer = new byte[81920];
			for (var left = length < 0 ? file.Length - offset : length; left > 0;)
			{
				var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
				if (read == 0)
					break;
				_body.Write(buffer, 0, read);
				left -= read;
			}
		}

		/// <summary>
		/// Nothing reaches the client before the request ends, because the output is collected
		/// whole, whereas IIS sends what is buffered on each flush.
		/// </summary>
		public override void FlushResponse(bool finalFlush)
		{
		}

		public override void EndOfRequest() => _ended.Set();

		// Mono's ASP.NET ends a request that failed before the pipeline ran this way, without EndOfRequest
		public override void CloseConnection() => _ended.Set();
	}
}
