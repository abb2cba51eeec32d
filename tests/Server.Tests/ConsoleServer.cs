using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Continua.Shared.WCF.Client;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The server started in a console (-c) for the tests of a class; Enter stops it.
    /// </summary>
    public class ConsoleServer : IDisposable
    {
        private readonly ServerProgram _program;
        private readonly Process _process;

        public ConsoleServer() : this("Continua")
        {
        }

        protected ConsoleServer(string authenticationMode)
        {
            _program = new ServerProgram(authenticationMode: authenticationMode);
            _process = _program.Start("-c");
            var started = Task.Run(() =>
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    if (line.Contains("is running"))
                        return true;
                }
                return false;
            });
            if (!started.Wait(TimeSpan.FromMinutes(1)) || !started.Result)
            {
                if (!_process.HasExited)
                    _process.Kill();
                Assert.Fail("The server did not start: " + _process.StandardError.ReadToEnd());
            }
            _process.StandardOutput.BaseStream.CopyToAsync(System.IO.Stream.Null);
        }

        public void Dispose()
        {
            _process.StandardInput.WriteLine();
            if (!_process.WaitForExit(30000))
                _process.Kill();
            _process.Dispose();
            _program.Dispose();
        }
    }

    /// <summary>
    /// The console server in Windows mode, where only directory users log in.
    /// </summary>
    public sealed class WindowsConsoleServer : ConsoleServer
    {
        public WindowsConsoleServer() : base("Windows")
        {
        }
    }

    /// <summary>
    /// One call of a contract through a client of its own, as the web front end makes it.
    /// </summary>
    internal static class Services
    {
        public static T Call<T, TService>(Func<TService, T> call) where TService : class
        {
            using (var client = ServiceClientFactory<TService>.CreateClient())
                return call(client.Proxy);
        }
    }
}
