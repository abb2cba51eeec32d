using Xunit;

namespace LuxaforCLI.Tests
{
    public class ColorCommandTests
    {
        /// <summary>
        /// The command's usage errors return -1, which the shell sees as 255.
        /// </summary>
        private const int HelpExitCode = 255;

        [Fact]
        public void ColorRedSetsHalfRedAtTheDefaultBrightness()
        {
            var cli = new LuxaforCLI();

            var exitCode = cli.Run(out _, "color", "red");

            Assert.Equal(0, exitCode);
            // Every command first asks for the serial number. Red scaled as 255 × 50 / 100 = 127.5
            // rounds to the even 128.
            Assert.Equal(new[] { "RequestSerialNumber", "SetColor All 128,0,0" }, cli.LightCommands);
        }

        [Fact]
        public void FullBrightnessIsGivenAttachedToTheOption()
        {
            var cli = new LuxaforCLI();

            Assert.Equal(0, cli.Run(out _, "color", "-b=100", "Red"));
            Assert.Equal("SetColor All 255,0,0", cli.LightCommands[1]);

            // The brightness value is optional ("b|brightness:"), so "-b 100" leaves 100 as an argument.
            var exitCode = cli.Run(out var output, "color", "-b", "100", "red");

            Assert.Equal(HelpExitCode, exitCode);
            Assert.Contains("Extra parameters specified: red", output);
            // The failed run sent nothing, so the only two commands are from the first run.
            Assert.Equal(2, cli.LightCommands.Length);
        }

        [Fact]
        public void HexColoursAreBrightenedByTheirValue()
        {
            var cli = new LuxaforCLI();

            // At the default, 0,255,128 becomes 0,127.5,64, which rounds to 0,128,64.
            Assert.Equal(0, cli.Run(out _, "color", "#00ff80"));
            // f80 is 255,136,0; at 30 red is 76.5, which Decimal.Round takes to the even 76.
            Assert.Equal(0, cli.Run(out _, "color", "-b=30", "f80"));

            Assert.Equal(new[] { "RequestSerialNumber", "SetColor All 0,128,64", "RequestSerialNumber", "SetColor All 76,41,0" }, cli.LightCommands);
        }

        [Fact]
        public void AnUnknownColourOrBrightnessEndsWithTheHelp()
        {
            var cli = new LuxaforCLI();

            Assert.Equal(HelpExitCode, cli.Run(out var output, "color", "purple"));
            Assert.Contains("Supplied color is not valid", output);
            Assert.Contains("Expected usage: color <options> <color>", output);

            Assert.Equal(HelpExitCode, cli.Run(out output, "color", "-b=101", "red"));
            Assert.Contains("Supplied brightness is not valid", output);

            // With no colour given, the help lists the available colours.
            Assert.Equal(HelpExitCode, cli.Run(out output, "color"));
            Assert.Contains("Available colors: \n\"Red\"\n", output);

            // Every error is caught before anything is sent to the light.
            Assert.Empty(cli.LightCommands);
        }

        [Fact]
        public void WithNoLightAttachedNothingIsSentAndTheCommandSucceeds()
        {
            // Without a light, both commands succeed, print nothing and send nothing.
            var cli = new LuxaforCLI { LightAttached = false };

            Assert.Equal(0, cli.Run(out var output, "color", "red"));
            Assert.Equal(0, cli.Run(out output, "pattern", "police"));

            Assert.Equal("", output);
            Assert.Empty(cli.LightCommands);
        }
    }
}
