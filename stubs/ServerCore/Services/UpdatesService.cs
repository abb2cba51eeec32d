// Stand-in for the server core: fetches the updates feed the web front end names and picks the releases that are
// newer than the running server.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Continua.Common.Services.Contracts;

namespace Continua.Server.Services
{
	public class UpdatesService : IUpdatesService
	{
		public string GetUpdates(string url, string proxyAddress, string proxyUserName, string proxyPassword, int? timeoutInSeconds)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = (timeoutInSeconds ?? 30) * 1000;
			if (!string.IsNullOrEmpty(proxyAddress))
			{
				request.Proxy = new WebProxy(proxyAddress) { Credentials = string.IsNullOrEmpty(proxyUserName) ? null : new NetworkCredential(proxyUserName, proxyPassword) };
			}
			using (var response = request.GetResponse())
			using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// The feed is a JSON array of releases, each with a "version" and an optional "beta" flag; the result is the
		/// array of those newer than this server, newest first, without betas unless they are asked for.
		/// </summary>
		public string ParseUpdates(string updatesJson, bool showBetaVersions)
		{
			var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
			var releases = JArray.Parse(updatesJson).OfType<JObject>()
				.Where(r => showBetaVersions || !(r.Value<bool?>("beta") ?? false))
				.Select(r => new { release = r, version = Version.TryParse(r.Value<string>("version"), out var v) ? v : null })
				.Where(r => r.version != null && r.version > current)
				.OrderByDescending(r => r.version)
				.Select(r => r.release);
			return new JArray(releases).ToString(Newtonsoft.Json.Formatting.None);
		}
	}
}
