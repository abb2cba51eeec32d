// Stand-in for IIS: a request and its response as they cross from the listener to the application's app domain.
using System;
using System.Collections.Generic;
using System.Text;

namespace WebHost
{
	[Serializable]
	public class RequestData
	{
		public string Method;
		public string RawUrl;
		public string Path;
		public string Query;
		public string Protocol;
		public string[][] Headers;
		public byte[] Body;
		public string RemoteAddress;
		public int RemotePort;
		public string LocalAddress;
		public int LocalPort;
		public string ServerName;
		public string WindowsUser;
	}

	[Serializable]
	public class ResponseData
	{
		public int Status = 200;
		public string StatusDescription = "OK";
		public List<string[]> Headers = new List<string[]>();
		public byte[] Body;

		public static ResponseData Text(int status, string description, string text)
		{
			var response = new ResponseData { Status = status, StatusDescription = description, Body = Encoding.UTF8.GetBytes(text) };
			response.Headers.Add(new[] { "Content-Type", "text/plain; charset=utf-8" });
			return response;
		}
	}
}
