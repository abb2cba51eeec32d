using System.Linq;
using QuaveBex.Devices.SignalBridge.Helpers;
using Xunit;

namespace BusyLight.Tests
{
    public class SignalPatternsTests
    {
        [Fact]
        public void ARandomPatternBecomesOneCommandOfNineLines()
        {
            var command = SignalPatterns.CreateCommand(SignalPatterns.GetRandomPattern("ff0000"));

            Assert.StartsWith("AT+CPD=+CP:4095,000000,10,10\r\n", command);
            var lines = command.Substring("AT+CPD=".Length).Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            Assert.Equal(9, lines.Length);
            for (var i = 0; i < 8; i++)
            {
                var fields = lines[i].Substring("+CP:".Length).Split(',');
                var bits = int.Parse(fields[0]);
                if (i % 2 == 0)
                    Assert.Equal("+CP:4095,000000,10,10", lines[i]);
                else
                    Assert.True(bits >= 1 && bits < 4095 && fields.Skip(1).SequenceEqual(new[] { "ff0000", "10", "10" }), lines[i]);
            }
            Assert.Equal("+CP:0,000000,25,0", lines[8]);
        }
    }
}
