using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Importers.Tests
{
    // What the importers do before they reach the server; their imports are tested against the
    // running server.
    public class ImporterTests
    {
        [Theory]
        [InlineData(Programs.Jenkins, "/jenkinsfolder")]
        [InlineData(Programs.FBS, "/fbsprojectfolder")]
        public void HelpListsTheParameters(string program, string folderSwitch)
        {
            // "/?" prints the help even with other switches present, and its first line is the
            // header.
            var output = Programs.Run(program, "/?", folderSwitch + "=/tmp", "/username=admin");

            Assert.Equal("parameters:", output.First());
            Assert.Contains(output, x => x.StartsWith(folderSwitch + ":"));
            Assert.Contains(output, x => x.StartsWith("/defaultpassword:") && x.EndsWith("'Temp123'"));
        }

        [Theory]
        [InlineData(Programs.Jenkins, "/jenkinsfolder")]
        [InlineData(Programs.FBS, "/fbsprojectfolder")]
        public void AMissingFolderEndsTheImport(string program, string folderSwitch)
        {
            // A fresh path that is never created, so the folder check fails before any login is
            // tried.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            var output = Programs.Run(program, folderSwitch + "=" + folder, "/username=admin", "/password=secret");

            Assert.Equal($"The folder '{folder}' given with {folderSwitch} does not exist. Use /? to see all parameters.", output.Last());
        }

        [Theory]
        [InlineData(Programs.Jenkins, "/jenkinsfolder")]
        [InlineData(Programs.FBS, "/fbsprojectfolder")]
        public void AUserNameWithoutAPasswordEndsTheImport(string program, string folderSwitch)
        {
            // The temp folder exists, so the only error left is the missing password.
            var output = Programs.Run(program, folderSwitch + "=" + Path.GetTempPath(), "/username=admin");

            Assert.Equal("Both /username and /password are needed to log in to Continua. Use /? to see all parameters.", output.Last());
        }

        [Theory]
        [InlineData(Programs.Jenkins, "/jenkinsfolder")]
        [InlineData(Programs.FBS, "/fbsprojectfolder")]
        public void NoServerEndsTheImport(string program, string folderSwitch)
        {
            // Only the start of the message is fixed, because the connection error text follows
            // it.
            var output = Programs.RunWithoutServer(program, folderSwitch + "=" + Path.GetTempPath(), "/username=admin", "/password=secret");

            Assert.StartsWith("Unable to connect to the Continua server. Please check that the Continua server is running: ", output.Last());
        }
    }
}
