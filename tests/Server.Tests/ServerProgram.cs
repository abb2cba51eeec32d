using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Continua.Shared.WCF.Client;

namespace Server.Tests
{
    /// <summary>
    /// A copy of the server program in a folder of its own with the port of the tests and the given connection string,
    /// its keys written by the AppConfigUpdater as the README says, started with `mono Continua.Server.Service.exe`.
    /// </summary>
    internal sealed class ServerProgram : IDisposable
    {
        /// <summary>
        /// This is the connection string used unless a test passes another.
        /// </summary>
        public const string PostgreSqlConnectionString = "Host=127.0.0.1;Port=5432;Database=continua;Username=continua;Password=continua";

        public ServerProgram(bool withKeys = true, string connectionString = PostgreSqlConnectionString, string authenticationMode = "Continua")
        {
            // Each instance gets its own folder, so config edits never touch the build output or
            // another test's server.
            Folder = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Only top-level .dll, .exe and .exe.config files are copied. Subfolders are left
            // behind.
            foreach (var file in Directory.GetFiles(Directory.GetCurrentDirectory()))
            {
                if (file.EndsWith(".dll") || file.EndsWith(".exe") || file.EndsWith(".exe.config"))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }

            var config = ConfigurationManager.OpenExeConfiguration(Exe);
            // The keys are blanked first, so a program made with withKeys false has none.
            // ConsoleRunNeedsTheEncryptionKeys depends on this.
            foreach (var key in new[] { "Continua.SymmetricEncryptionVector", "Continua.SymmetricEncryptionKey", "Continua.HashSalt" })
                config.AppSettings.Settings[key].Value = string.Empty;
            config.AppSettings.Settings[ServiceEndpoints.PortSettingKey].Value = ServiceEndpoints.Port.ToString();
            config.ConnectionStrings.ConnectionStrings["Continua"].ConnectionString = connectionString;
            config.AppSettings.Settings["Continua.Authentication.Mode"].Value = authenticationMode;
            config.Save();

            if (withKeys)
            {
                // The updater is given the server exe's path and writes the keys into its config.
                // Its exit code and output are ignored.
                Run("AppConfigUpdater.exe", out _, Exe);
            }
        }

        public string Folder { get; }

        public string Exe
        {
            get { return Path.Combine(Folder, "Continua.Server.Service.exe"); }
        }

        public void Dispose()
        {
            // An IOException, such as one from a still-running server holding files, leaves the
            // temp folder behind rather than failing the test.
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        public int Run(out string output, params string[] args)
        {
            return Run("Continua.Server.Service.exe", out output, args);
        }

        public Process Start(params string[] args)
        {
            return Process.Start(StartInfo("Continua.Server.Service.exe", args));
        }

        private int Run(string program, out string output, params string[] args)
        {
            using (var process = Process.Start(StartInfo(program, args)))
            {
                // Closing input means a program that reads the console sees end of input instead
                // of waiting.
                process.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read, so neither
                // pipe fills and blocks the child. The output is all of stdout followed by all of
                // stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private ProcessStartInfo StartInfo(string program, string[] args)
        {
            var startInfo = new ProcessStartInfo("mono")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            // The program path and each argument are wrapped in quotes so that spaces in temp
            // paths survive.
            startInfo.Arguments = "\"" + Path.Combine(Folder, program) + "\"";
            foreach (var arg in args)
                startInfo.Arguments += " \"" + arg + "\"";
            return startInfo;
        }
    }
}
