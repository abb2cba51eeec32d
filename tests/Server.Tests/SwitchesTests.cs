using Xunit;

namespace Server.Tests
{
    public class SwitchesTests
    {
        [Fact]
        public void HelpPrintsTheOptions()
        {
            string output;
            int exitCode;
            // Help needs no keys, so the updater is not run.
            using (var program = new ServerProgram(withKeys: false))
                exitCode = program.Run(out output, "-h");

            Assert.Equal(0, exitCode);
            Assert.Contains("-m, --migrate", output);
            Assert.Contains("-o, --output=VALUE", output);
            Assert.Contains("-c, --console", output);
        }

        /// <summary>
        /// In the second case migrate is given but console comes last, and only the last mode
        /// counts.
        /// </summary>
        [Theory]
        [InlineData("-o=script.sql")]
        [InlineData("--migrate", "--console", "--output=script.sql")]
        public void OutputIsRefusedUnlessTheLastModeIsMigrate(params string[] args)
        {
            string output;
            int exitCode;
            using (var program = new ServerProgram(withKeys: false))
                exitCode = program.Run(out output, args);

            Assert.Equal(1, exitCode);
            Assert.Contains("You can only output a migration script when using the -migrate switch.", output);
        }

        [Fact]
        public void InstallEndsWithoutAServiceManager()
        {
            string output;
            int exitCode;
            using (var program = new ServerProgram(withKeys: false))
                exitCode = program.Run(out output, "-i", "--user=ci", "--password=secret");

            // Install fails with exit code 1 on a host without Windows services.
            Assert.Equal(1, exitCode);
            Assert.Contains("The service 'ContinuaServer' could not be installed: Windows services exist only on Windows.", output);
        }

        [Fact]
        public void ConsoleRunNeedsTheEncryptionKeys()
        {
            string output;
            int exitCode;
            using (var program = new ServerProgram(withKeys: false))
                exitCode = program.Run(out output, "-c");

            Assert.Equal(1, exitCode);
            Assert.Contains("The app setting 'Continua.SymmetricEncryptionKey' is missing", output);
            // The check fails before the server reports that it is running.
            Assert.DoesNotContain("is running", output);
        }
    }
}
