using System;
using System.Diagnostics;

namespace Continua.Shared.Logging
{
    /// <summary>
    /// The program's log. Log.Write is the logger every part writes to.
    /// </summary>
    public static class Log
    {
        public static Logger Write { get; } = new Logger();
    }

    /// <summary>
    /// The logger a program resolves from its container.
    /// </summary>
    public interface ILogger
    {
        void Debug(string category, string format, params object[] args);

        void Information(string category, string format, params object[] args);

        void Warning(string category, string format, params object[] args);

        void Error(string category, string format, params object[] args);
    }

    /// <summary>
    /// Writes categorised, formatted lines to the trace listeners the program has set up.
    /// </summary>
    public class Logger : ILogger
    {
        public void Debug(string category, string format, params object[] args)
        {
            WriteLine("DEBUG", category, format, args);
        }

        public void Information(string category, string format, params object[] args)
        {
            WriteLine("INFO", category, format, args);
        }

        public void Warning(string category, string format, params object[] args)
        {
            WriteLine("WARN", category, format, args);
        }

        public void Error(string category, string format, params object[] args)
        {
            WriteLine("ERROR", category, format, args);
        }

        private static void WriteLine(string level, string category, string format, object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{category}] {message}");
        }
    }
}
