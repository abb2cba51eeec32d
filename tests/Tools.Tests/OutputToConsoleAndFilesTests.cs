/*
 * Runs the copying tool with text on standard input and file names and switches as arguments. The
 * tests check what it echoes to the console, what lands in each file, and its exit code.
 */
using System;
using System.IO;
using Xunit;

namespace Tools.Tests
{
    public class OutputToConsoleAndFilesTests
    {
        [Fact]
        public void CopiesStandardInputToTheConsoleAndEachFile()
        {
            // A 1500-character line followed by a last line without a line end. The files must
            // hold exactly this text, so nothing may be added or lost at the end.
            var input = new string('x', 1500) + Environment.NewLine + "last line";
            var first = Path.GetTempFileName();
            var second = Path.GetTempFileName();

            var exitCode = Programs.Run("OutputToConsoleAndFiles.exe", input, out var output, first, second, "/s", "0");

            Assert.Equal(0, exitCode);
            Assert.Contains(input, output);
            Assert.Contains("Success!", output);
            Assert.Equal(input, File.ReadAllText(first));
            Assert.Equal(input, File.ReadAllText(second));
        }

        [Fact]
        public void AFileNamedTwiceEndsAsAnError()
        {
            var file = Path.GetTempFileName();

            // Naming the same file twice makes its second open fail, which the tool reports and
            // ends with exit code 1.
            var exitCode = Programs.Run("OutputToConsoleAndFiles.exe", "text", out var output, file, file, "/e", "0");

            Assert.Equal(1, exitCode);
            Assert.Contains($"Error opening file '{file}'", output);
        }
    }
}
