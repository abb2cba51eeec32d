using System;
using System.IO;
using System.Net;
using Continua.Import.Utilities;

namespace Continua.Import
{
	/// <summary>
	/// The steps around an import that need no server: the log and report files, the folder to
	/// import from, the credentials, and where to find the report afterwards.
	/// </summary>
	public class ImportHelper
	{
		readonly string _htmlPath;
		readonly ImportWriter _log;

		public ImportHelper(string logPath, string htmlPath)
		{
			_htmlPath = htmlPath;
			_log = new ImportWriter(logPath, true);

			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(logPath));
				Directory.CreateDirectory(Path.GetDirectoryName(htmlPath));

				// The report is started once; later imports add their sections to the same page.
				if (!File.Exists(htmlPath))
				{
					File.WriteAllText(htmlPath, @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"" />
<title>Continua Import Report</title>
<style>
	body { font-family: Arial, Helvetica, sans-serif; font-size: 14px; }
	h1.beginImport { border-top: 1px solid #888; padding-top: 12px; }
	h2 { font-size: 16px; }
</style>
</head>
<body>
");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Unable to create the import log and report: {0}", ex.Message);
			}
		}

		public bool ValidateFolder(string folder, string argName)
		{
			if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
			{
				return true;
			}

			_log.WriteLine("The folder '{0}' given with /{1} does not exist. Use /? to see all parameters.", folder, argName.ToLower());
			return false;
		}

		/// <summary>
		/// The username and password are given together. With neither, the user running the
		/// import is used, which works when Continua is using LDAP.
		/// </summary>
		public bool CreateNetworkCredential(string userName, string password, out NetworkCredential credential)
		{
			credential = null;

			if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
			{
				credential = CredentialCache.DefaultNetworkCredentials;
				return true;
			}

			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
			{
				_log.WriteLine("Both /username and /password are needed to log in to Continua. Use /? to see all parameters.");
				return false;
			}

			credential = new NetworkCredential(userName, password);
			return true;
		}

		public void DisplayHtmlInstructions()
		{
			_log.WriteLine("The import has finished. The steps needed to complete the imported projects are listed in '{0}'.", _htmlPath);
		}
	}
}
