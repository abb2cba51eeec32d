using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Windows.Media;
using PluginSmartButton;
using QuaveBex.PluginContracts;
using Xunit;

namespace BusyLight.Tests
{
    public class SmartButtonTests
    {
        private static void Send(params string[] lines)
        {
            using (var client = new NamedPipeClientStream(".", "SmartToLuxaforPipe", PipeDirection.InOut))
            {
                client.Connect(5000);
                var writer = new StreamWriter(client) { AutoFlush = true };
                foreach (var line in lines)
                    writer.WriteLine(line);
            }
        }

        /// <summary>
        /// The pipe allows one server per machine, so each test closes its server.
        /// </summary>
        [Fact]
        public void ColorLinesFromTheButtonAppBecomeColoursAndOtherLinesAreIgnored()
        {
            var events = new BlockingCollection<string>();
            var server = new PipeServer();
            server.ColorSet += (sender, color) => events.Add(color.R + " " + color.G + " " + color.B);
            server.Connected += (sender, e) => events.Add("connected");
            server.Disconnected += (sender, e) => events.Add("disconnected");

            Send("HELLO 1 2 3", "COLOR 1 2 3", "COLOR 300 0 0", "color 4 5 6", "COLOR 4 5", "COLOR 9 8 7 and more");
            // A second client is served once the first has gone.
            Send("COLOR 0 0 255");

            var seen = new string[6];
            for (var i = 0; i < seen.Length; i++)
                Assert.True(events.TryTake(out seen[i], TimeSpan.FromSeconds(10)), "missing event after " + string.Join(", ", seen));
            Assert.Equal(new[] { "connected", "1 2 3", "9 8 7", "disconnected", "connected", "0 0 255" }, seen);
            server.Close();
        }

        [Fact]
        public void APlugInUnloadedAndLoadedAgainListensOnThePipeAgain()
        {
            var plugin = new PluginSmartButton.PluginSmartButton();
            Assert.True(plugin.Load(new PluginSettings()));
            plugin.Unload();
            Assert.True(plugin.Load(new PluginSettings()));
            try
            {
                var panel = (SmartButtonPanel)plugin.Gui();
                var states = new BlockingCollection<bool>();
                panel.PropertyChanged += (sender, e) => states.Add(panel.Connected);

                Send("COLOR 0 128 0");

                Assert.True(states.TryTake(out var connected, TimeSpan.FromSeconds(10)) && connected);
            }
            finally
            {
                plugin.Unload();
            }
        }
    }
}
