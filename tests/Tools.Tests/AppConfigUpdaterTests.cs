/*
 * Tests the config updater. Each test writes an empty Server.exe and its Server.exe.config into a
 * new temporary folder, runs the tool on the exe path, and reads the appSettings back through
 * ConfigurationManager from the mapped config file.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace Tools.Tests
{
    public class AppConfigUpdaterTests
    {
        /// <summary>
        /// appSettings is inserted as raw text between the tags, so callers pass complete add
        /// elements including indentation and line ends.
        /// </summary>
        private static string MakeProgram(string appSettings)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var exe = Path.Combine(folder, "Server.exe");
            File.WriteAllText(exe, string.Empty);
            File.WriteAllText(exe + ".config", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" + appSettings + "  </appSettings>\n</configuration>\n");
            return exe;
        }

        private static KeyValueConfigurationCollection Settings(string exe)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = exe + ".config" };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
        }

        [Fact]
        public void AddsMissingAndBlankKeysAndKeepsOneThatIsSet()
        {
            // A key whose value is a single space counts as blank and is filled. The salt has a
            // value and must stay. The encryption vector is absent and must be added.
            var exe = MakeProgram("    <add key=\"Continua.SymmetricEncryptionKey\" value=\" \" />\n    <add key=\"Continua.HashSalt\" value=\"kept\" />\n");

            var exitCode = Programs.Run("AppConfigUpdater.exe", null, out var output, exe);

            Assert.Equal(0, exitCode);
            // A successful run prints nothing at all.
            Assert.Equal(string.Empty, output.Trim());
            var settings = Settings(exe);
            // Only the lengths of the generated values are checked: the vector is a 24-character
            // string and the key decodes from base64 to 256 bytes.
            Assert.Equal(24, settings["Continua.SymmetricEncryptionVector"].Value.Length);
            Assert.Equal(256, Convert.FromBase64String(settings["Continua.SymmetricEncryptionKey"].Value).Length);
            Assert.Equal("kept", settings["Continua.HashSalt"].Value);
        }

        [Fact]
        public void AMissingProgramIsReported()
        {
            // The exit code is not checked here; only the message naming the missing path is.
            Programs.Run("AppConfigUpdater.exe", null, out var output, "/no/such/Server.exe");

            Assert.Contains("Executable file /no/such/Server.exe does not exist.", output);
        }
    }
}
