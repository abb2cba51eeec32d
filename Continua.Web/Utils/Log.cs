/*
 * Sends debug messages to the server's log through IServerStatusService, but only when the
 * Continua.Web.Debug app setting parses as true. The setting is read once, in the static
 * constructor.
 */
using System;
using System.Configuration;
using Continua.Common.Services.Contracts;
using Continua.Shared.WCF.Client;

namespace Continua.Web.Utils
{
    public static class Log
    {

        private static readonly bool _loggingEnabled;

        static Log()
        {
            var loggingEnabled = ConfigurationManager.AppSettings["Continua.Web.Debug"];
            if (!string.IsNullOrWhiteSpace(loggingEnabled))
            {
                // A missing or unparsable setting leaves _loggingEnabled false, so logging stays
                // off.
                bool.TryParse(loggingEnabled.ToLower(), out _loggingEnabled);
            }

        }

        public static bool LoggingEnabled
        {
            get { return _loggingEnabled; }
        }

        public static void Debug(string message)
        {
            try
            {
                if (!_loggingEnabled)
                {
                    return;
                }

                // A new client is created and disposed for each message, and the text is prefixed
                // with the managed thread id, as in "[Web (T12)] message". The empty catch
                // swallows every failure, so logging never throws to the caller.
                using (var serverClient = ServiceClientFactory<IServerStatusService>.CreateClient())
                {
                    serverClient.Proxy.LogDebug(String.Format("[Web (T{0})] {1}", System.Threading.Thread.CurrentThread.ManagedThreadId, message));
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
