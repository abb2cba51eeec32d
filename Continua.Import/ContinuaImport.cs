using System;
using System.Xml.XPath;
using Continua.Import.Utilities;
using Continua.Shared.WCF.Client;

namespace Continua.Import
{
	/// <summary>
	/// Base of every importer and helper: the log, the HTML report, the document being imported and
	/// calls to the server's services as the connected user.
	/// </summary>
	public abstract class ContinuaImport
	{
		readonly ContinuaConnection _connection;

		protected ContinuaImport(ContinuaConnection conn, string logPath, string htmlPath)
		{
			_connection = conn;
			Log = new ImportWriter(logPath, true);
			HtmlWriter = new ImportWriter(htmlPath, false);
		}

		protected ContinuaConnection Connection
		{
			get { return _connection; }
		}

		protected XPathDocument XmlDoc { get; set; }

		protected ImportWriter Log { get; private set; }

		protected ImportWriter HtmlWriter { get; private set; }

		/// <summary>
		/// Opens a proxy to the service for this one call and closes it when the action returns.
		/// </summary>
		public void With<TService>(Action<TService> action) where TService : class
		{
			using (var client = ServiceClientFactory<TService>.CreateClient(_connection.Identity))
			{
				action(client.Proxy);
			}
		}
	}
}
