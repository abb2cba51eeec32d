// Stand-in for the outside HTTP services of the notification and build event handler plug-ins, as a program:
// mono HttpServices.exe [--port=5080] serves them on http://127.0.0.1:port/ until Enter or Ctrl-C.
using System;
using System.Linq;
using System.Threading;

namespace HttpServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 5080;
            var portArgument = args.FirstOrDefault(a => a.StartsWith("--port="));
            if (portArgument != null && !int.TryParse(portArgument.Substring(7), out port))
            {
                Console.Error.WriteLine("Usage: HttpServices.exe [--port=5080]");
                return 1;
            }

            using (var host = new HttpServicesHost(port))
            {
                host.Start();
                Console.WriteLine(host.BaseUrl + "/");
                Console.WriteLine("Received requests: GET " + host.BaseUrl + "/_received. Press Enter or Ctrl-C to stop.");

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                // With no console input (started in the background), only Ctrl-C or a signal stops it.
                new Thread(() =>
                {
                    if (Console.ReadLine() != null)
                        stop.Set();
                }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
