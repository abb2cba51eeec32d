using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Importers.Tests
{
    /// <summary>
    /// Starts an importer the way the README does (mono ImportJenkins/bin/Debug/ImportJenkins.exe ...)
    /// and gives back the lines it printed.
    /// </summary>
    internal static class Programs
    {
        /// <summary>
        /// The paths are relative to the folder holding Continua.sln and point at the Debug build.
        /// </summary>
        public const string Jenkins = "ImportJenkins/bin/Debug/ImportJenkins.exe";
        public const string FBS = "ImportFBS/bin/Debug/ImportFBS.exe";

        public static string[] Run(string program, params string[] args)
        {
            return Start(Path.Combine(RepositoryFolder(), program), args);
        }

        /// <summary>
        /// Runs a copy of the program whose configuration points it at a port on 127.0.0.1 where no
        /// server listens.
        /// </summary>
        public static string[] RunWithoutServer(string program, params string[] args)
        {
            return RunOnPort(FreePort(), program, args);
        }

        /// <summary>
        /// Runs a copy of the program whose configuration points it at the given port on 127.0.0.1.
        /// </summary>
        public static string[] RunOnPort(int port, string program, params string[] args)
        {
            // The whole program folder is copied so that the port can be written into the copy's
            // config without touching the built one. The copy is deleted even when Start throws.
            var source = Path.GetDirectoryName(Path.Combine(RepositoryFolder(), program));
            var copy = Path.Combine(Path.GetTempPath(), "importer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(copy);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

            SetPort(Path.Combine(copy, Path.GetFileName(program) + ".config"), port);

            try
            {
                return Start(Path.Combine(copy, Path.GetFileName(program)), args);
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }

        /// <summary>
        /// Creates appSettings and the add element when they are missing, and overwrites an
        /// existing entry. Running it twice leaves one Continua.Endpoints.Port setting.
        /// </summary>
        public static void SetPort(string config, int port)
        {
            var document = new XmlDocument();
            document.Load(config);
            var settings = document.DocumentElement["appSettings"] ?? (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("appSettings"));
            var setting = (XmlElement)settings.SelectSingleNode("add[@key='Continua.Endpoints.Port']") ?? (XmlElement)settings.AppendChild(document.CreateElement("add"));
            setting.SetAttribute("key", "Continua.Endpoints.Port");
            setting.SetAttribute("value", port.ToString());
            document.Save(config);
        }

        public static string Output(string project)
        {
            // The test assembly's own folder name (e.g. Debug) is taken as the build
            // configuration. Trimming the trailing separator keeps DirectoryInfo.Name from being
            // empty.
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Name;
            return Path.Combine(RepositoryFolder(), project, "bin", configuration);
        }

        public static string[] Start(string exe, string[] args)
        {
            // Each argument is wrapped in quotes so that paths with spaces stay one argument.
            var startInfo = new ProcessStartInfo("mono")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath(),
                Arguments = "\"" + exe + "\"" + string.Concat(args.Select(x => " \"" + x + "\""))
            };
            using (var process = Process.Start(startInfo))
            {
                // With standard input closed, a program that waits for a key sees end of input and
                // does not hang.
                process.StandardInput.Close();
                // Standard error is drained while standard output is read, so neither pipe fills
                // and blocks the process. Error lines come after all output lines.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                // Blank lines are dropped, and the trailing CR of CRLF line endings is trimmed.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.TrimEnd('\r')).ToArray();
            }
        }

        private static string RepositoryFolder()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // If no Continua.sln is found up to the root, GetDirectoryName returns null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "Continua.sln")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        // A port that was free a moment ago: nothing listens there, so the connection is refused.
        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back before the listener
            // stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
