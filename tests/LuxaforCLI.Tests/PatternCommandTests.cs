using System.Diagnostics;
using Xunit;

namespace LuxaforCLI.Tests
{
    public class PatternCommandTests
    {
        [Fact]
        public void PatternPoliceIsCarriedOutByTheLight()
        {
            var cli = new LuxaforCLI();

            Assert.Equal(0, cli.Run(out _, "pattern", "police"));

            // Police is sent as one built-in pattern command with a count of 4.
            Assert.Equal(new[] { "RequestSerialNumber", "CarryOutPattern Police count 4" }, cli.LightCommands);
        }

        [Fact]
        public void APatternByIdPlaysAndWaitEndsOnTheLightsReport()
        {
            var cli = new LuxaforCLI();
            var watch = Stopwatch.StartNew();

            // Without the light's pattern-ended report the wait would last 15 seconds.
            Assert.Equal(0, cli.Run(out _, "pattern", "-w", "101"));

            // The 10-second bound sits well below the 15-second fallback, so passing shows the
            // report ended the wait.
            Assert.True(watch.Elapsed.TotalSeconds < 10, watch.Elapsed.ToString());
            Assert.Equal(new[] { "RequestSerialNumber", "Blink All 255,0,0 speed 10 count 3" }, cli.LightCommands);
        }

        [Fact]
        public void AWavePatternSetsItsStartColourFirst()
        {
            var cli = new LuxaforCLI();

            Assert.Equal(0, cli.Run(out _, "pattern", "203"));

            // A wave pattern sends two commands after the serial request: the start colour, then
            // the wave.
            Assert.Equal(new[] { "RequestSerialNumber", "SetColor All 255,0,255", "Wave OverlappingShort 0,255,0 speed 5 count 5" }, cli.LightCommands);
        }

        [Fact]
        public void AnUnknownPatternNameOrIdEndsWithTheHelp()
        {
            var cli = new LuxaforCLI();

            Assert.Equal(255, cli.Run(out var output, "pattern", "disco"));
            Assert.Contains("Supplied pattern is not valid", output);
            Assert.Contains("Expected usage: pattern <options> <pattern name or id>", output);

            // An unknown numeric id is rejected the same way as an unknown name.
            Assert.Equal(255, cli.Run(out output, "pattern", "999"));
            Assert.Contains("Supplied pattern is not valid", output);

            Assert.Empty(cli.LightCommands);
        }
    }
}
