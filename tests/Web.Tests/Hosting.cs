/*
 * Helpers shared by the web fixtures. They find the repository and the built projects' output
 * folders, copy folder trees, change one appSettings value, and pick and wait on local TCP ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace Web.Tests
{
    /// <summary>
    /// What the fixtures that start the server and the web share (also compiled into WebBuilds.Tests).
    /// </summary>
    internal static class Hosting
    {
        /// <summary>
        /// The folder of Continua.sln above the tests' output.
        /// </summary>
        public static string Repository
        {
            get
            {
                // Walks up from the tests' base directory until a folder containing Continua.sln
                // is found.
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "Continua.sln")))
                    folder = folder.Parent;
                return folder.FullName;
            }
        }

        /// <summary>
        /// The output folder of the project, in the tests' configuration.
        /// </summary>
        public static string Output(string project)
        {
            // The configuration name is the last folder of the base directory. The trailing
            // separator is trimmed first so Name is not empty, e.g. ".../bin/Debug/" gives "Debug"
            // and the result is <repository>/<project>/bin/Debug.
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Name;
            return Path.Combine(Repository, project, "bin", configuration);
        }

        public static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // A recursive copy that uses File.Copy without overwrite, so none of the target files
            // may already exist.
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public static void SetAppSetting(string configFile, string key, string value)
        {
            var document = new XmlDocument();
            document.Load(configFile);
            // The key is placed into the XPath as it stands. The add element must already exist in
            // the file, or the cast yields null and SetAttribute fails.
            var setting = (XmlElement)document.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
            setting.SetAttribute("value", value);
            document.Save(configFile);
        }

        /// <summary>
        /// The first of count free ports in a row on 127.0.0.1.
        /// </summary>
        public static int FreePorts(int count)
        {
            var random = new Random();
            while (true)
            {
                // The upper bound 60000 - count keeps the whole run of ports below 60000. A start
                // is drawn again until every port in the run can be bound.
                var first = random.Next(20000, 60000 - count);
                if (Enumerable.Range(first, count).All(IsFree))
                    return first;
            }
        }

        public static bool IsFree(int port)
        {
            // A port counts as free when a listener can be started on it on 127.0.0.1.
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitForPort(int port)
        {
            // Tries to connect every 100 ms. The exception filter swallows failures only while
            // attempt < 300, so after about 30 seconds of waiting the next SocketException is
            // thrown to the caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (attempt < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
