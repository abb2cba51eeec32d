using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.WCF.Client;
using Xunit;

namespace Importers.Tests
{
    /// <summary>
    /// A copy of the server on the tests' port (`mono Continua.Server.Service.exe -c`, its keys written by the
    /// AppConfigUpdater as the README says), with its first user made, who is its administrator.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        public const string AdminUserName = "admin";
        public const string AdminPassword = "s3cret";

        /// <summary>
        /// As a class fixture, one server runs per test class in its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "importers-server-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public RunningServer()
        {
            Directory.CreateDirectory(_folder);
            // The build output is copied so that the config edits stay in the copy.
            foreach (var file in Directory.GetFiles(Programs.Output("Continua.Server.Service")))
                File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
            var exe = Path.Combine(_folder, "Continua.Server.Service.exe");
            Programs.SetPort(exe + ".config", ServiceEndpoints.Port);
            // The port is written first, then AppConfigUpdater adds its keys to the same config
            // before the server starts.
            Programs.Start(Path.Combine(Programs.Output("AppConfigUpdater"), "AppConfigUpdater.exe"), new[] { exe });

            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" -c")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = _folder
            });
            // Gives false when output ends without the running line, which means the process
            // exited.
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
            // Waits at most one minute. On failure the process is killed and the test fails with
            // its error output.
            if (!started.Wait(TimeSpan.FromMinutes(1)) || !started.Result)
            {
                if (!_process.HasExited)
                    _process.Kill();
                Assert.Fail("The server did not start: " + _process.StandardError.ReadToEnd());
            }
            // Both streams are drained from here on so that the server never blocks on a full
            // pipe.
            _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            _process.StandardError.BaseStream.CopyToAsync(Stream.Null);

            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
                client.Proxy.CreateUser(new UserDTO { UserName = AdminUserName, FirstName = "Ada", LastName = "Admin", Email = "admin@ci.test", Password = AdminPassword, Enabled = true });
        }

        public void Dispose()
        {
            // A line on standard input asks the console server to stop. It is killed if still
            // running after 30 seconds.
            _process.StandardInput.WriteLine();
            if (!_process.WaitForExit(30000))
                _process.Kill();
            _process.Dispose();
            try
            {
                // A failed cleanup of the temp folder does not fail the test class.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
