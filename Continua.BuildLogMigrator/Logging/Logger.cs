/*
 * Writes timestamped log lines to a UTF-8 file opened by Open, and queues lines in memory while no
 * file is open or after a write has failed. Each line holds the time, the upper-cased kind, the
 * bracketed category and the message; queued lines are written ahead of the next line once writing
 * works. Level decides which calls reach WriteLine, and Dispose closes the writer and the stream,
 * after which lines queue again.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;

namespace Continua.BuildLogMigrator.Logging
{
	public class Logger : ILogger, IDisposable
	{
		private StreamWriter _writer;
		private Stream _fileStream;
		private readonly object _writerLock = new object();
		private bool _isFaulted;
		private Queue<string> _queue;

		public Logger()
		{
			_writer = null;
			_fileStream = null;
			_isFaulted = false;
			_queue = new Queue<string>();
		}

		public void Open(string logFile, string action)
		{
			if (string.IsNullOrWhiteSpace(logFile)) return;

			// "###" in the path becomes "-<action>-<yyyyMMdd-hhmmss.fff>-<first 8 hex digits of a
			// new Guid>", so repeated runs get distinct files; a path without "###" is used as
			// given.
			logFile = logFile.Replace("###", "-" + action + "-" + DateTime.Now.ToString("yyyyMMdd-hhmmss.fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));

			try
			{
				string dirName = Path.GetDirectoryName(logFile);
				if (!string.IsNullOrWhiteSpace(dirName))
				{
#pragma warning disable CA1416
					Directory.CreateDirectory(dirName);
#pragma warning restore CA1416 
				}

#pragma warning disable CA1416
				// FileMode.Create overwrites an existing file, and FileShare.Read lets other
				// readers open the log while it is being written.
				_fileStream = File.Open(logFile, FileMode.Create, FileAccess.Write, FileShare.Read);
#pragma warning restore CA1416 
				_writer = new StreamWriter(_fileStream, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				throw new IOException($"An error occurred while opening the log file at '{logFile}': {ex.Message}", ex);
			}
		}

		private void WriteLine(string messageType, string category, string message)
		{
			// _isFaulted is never cleared, so after one failed write every later line only queues.
			if (!Enabled || _isFaulted)
			{
				_queue.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + ": " + messageType.ToUpper() + " [" + category + "] " + message);
				return;
			}

			lock (_writerLock)
			{
				if (_writer == null) return;

				try
				{
					while (_queue.Count > 0)
					{
						string queuedErrorMessage = _queue.Dequeue();
						_writer.WriteLine(queuedErrorMessage);
					}

					string timeStamp = DateTime.Now.ToString("HH:mm:ss.fff");
					_writer.WriteLine(timeStamp + ": " + messageType.ToUpper() + " [" + category + "] " + message);
					_writer.Flush();
				}
				catch
				{
					// The write error is swallowed so it does not reach the logging caller.
					_isFaulted = true;
				}
			}
		}

		#region ILogger Members

		public bool Enabled
		{
			get
			{
				return _fileStream != null;
			}
		}

		public Level Level { get; set; }

		public string Options { private get; set; }

		private bool disposedValue;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_writer?.Dispose();
					_fileStream?.Dispose();
				}

				_writer = null;
				_fileStream = null;
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
		}

		public void SetUp(string applicationName)
		{
		}

		public void Debug(string category, string format, params object[] args)
		{
			// Debug lines need Level Debug; Information needs Normal or above, and Warning, Error
			// and Fatal pass at every defined level.
			if (Level >= Level.Debug)
			{
				WriteLine("DEBUG", category, string.Format(format, args));
			}
		}
		public void Information(string category, string format, params object[] args)
		{
			if (Level >= Level.Normal)
			{
				WriteLine("INFO", category, string.Format(format, args));
			}
		}
		public void Warning(string category, string format, params object[] args)
		{
			if (Level >= Level.Quiet)
			{
				WriteLine("WARNING", category, string.Format(format, args));
			}
		}
		public void Error(string category, string format, params object[] args)
		{
			if (Level >= Level.Quiet)
			{
				WriteLine("ERROR", category, string.Format(format, args));
			}
		}
		public void Fatal(string category, string format, params object[] args)
		{
			if (Level >= Level.Quiet)
			{
				WriteLine("FATAL", category, string.Format(format, args));
			}
		}

		#endregion
	}
}
