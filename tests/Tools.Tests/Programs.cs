using System.Diagnostics;
using System.IO;

namespace Tools.Tests
{
    /// <summary>
    /// Starts a program of the build the way the README does (mono PROGRAM.exe ...) and gives back
    /// its exit code and what it printed.
    /// </summary>
    internal static class Programs
    {
        public static int Run(string exe, string input, out string output, params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath()
            };
            startInfo.Arguments = "\"" + Path.Combine(Directory.GetCurrentDirectory(), exe) + "\"";
            foreach (var arg in args)
                startInfo.Arguments += " \"" + arg + "\"";
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(input ?? string.Empty);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
