using System;
using System.Collections.Generic;
using System.IO;

namespace Continua.Import.Utilities
{
	/// <summary>
	/// Appends lines to the import log or the HTML report. Every importer writes through its own
	/// writer, so each line is appended and the file closed again straight away. Log lines are shown
	/// on the console as well.
	/// </summary>
	public class ImportWriter
	{
		// Files that could not be written; the import goes on without them, and says so once.
		static readonly HashSet<string> FailedPaths = new HashSet<string>();

		readonly string _path;
		readonly bool _toConsole;

		public ImportWriter(string path, bool toConsole)
		{
			_path = path;
			_toConsole = toConsole;
		}

		public void WriteLine(string format, params object[] args)
		{
			// Text without arguments is written as it is, so braces in it need no escaping.
			var line = args == null || args.Length == 0 ? format : string.Format(format, args);

			if (_toConsole)
			{
				Console.WriteLine(line);
			}

			if (string.IsNullOrEmpty(_path) || FailedPaths.Contains(_path))
			{
				return;
			}

			try
			{
				File.AppendAllText(_path, line + Environment.NewLine);
			}
			catch (Exception ex)
			{
				FailedPaths.Add(_path);
				Console.WriteLine("Unable to write to '{0}': {1}", _path, ex.Message);
			}
		}
	}
}
