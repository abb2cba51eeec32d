using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Media;
using PluginTeams;
using PluginZoom;
using QuaveBex.PluginContracts;
using VendorCloud;
using Xunit;

namespace BusyLight.Tests
{
    /// <summary>
    /// The Zoom and Teams plug-ins as the host runs them (Load, Start, Pause, Unload) against the
    /// presence stand-in. Their panels are built with no UI: the WPF stand-ins load no XAML.
    /// </summary>
    public class PresencePluginTests
    {
        /// <summary>
        /// Touching TestHome runs its static constructor, so the token cache files live in the test
        /// folder before any plugin reads them.
        /// </summary>
        public PresencePluginTests()
        {
            TestHome.ApplicationData("");
        }

        /// <summary>
        /// Colours are collected in the order the plugin raises them, so the test can wait for each
        /// one with a timeout.
        /// </summary>
        private static BlockingCollection<Color> Lights(IPlugin plugin)
        {
            var lights = new BlockingCollection<Color>();
            plugin.LightChanged += (sender, e) => lights.Add(((LightChangeEventArgs)e).color);
            return lights;
        }

        /// <summary>
        /// This waits up to 20 seconds for the next light and fails the test if none comes.
        /// </summary>
        private static Color Next(BlockingCollection<Color> lights)
        {
            Assert.True(lights.TryTake(out var color, TimeSpan.FromSeconds(20)), "no light came");
            return color;
        }

        [Fact]
        public void ZoomLightsEachPresenceInItsColourUntilZoomRefusesTheToken()
        {
            using (var service = new PresenceService())
            {
                PluginZoomPlugin.ApiUrl = service.Url;
                var token = service.SignIn("Busy");
                // The token has no age and an hour left, so the cache uses the access token as it
                // is and never asks the service to refresh "unknown".
                ZoomTokenCacheTests.StoreToken("unknown", TimeSpan.Zero, TimeSpan.FromHours(1), token);

                var plugin = new PluginZoomPlugin();
                var lights = Lights(plugin);
                PluginSettings saved = null;
                plugin.SettingsChanged += (sender, e) => saved = ((SettingsChangedEventArgs)e).settings;
                // "#FF0000FF" is opaque blue in ARGB, which is the Blue light that Busy shows
                // after Start.
                Assert.True(plugin.Load(new PluginSettings { ["Busy"] = "#FF0000FF" }));
                var panel = (ZoomPanel)plugin.Gui();
                Assert.True(panel.LoggedIn);
                Assert.Equal("user@example.com", panel.Email);
                try
                {
                    plugin.Start();
                    // After Start, the light is first black and then takes the colour of the
                    // current presence.
                    Assert.Equal(Colors.Black, Next(lights));
                    Assert.Equal(Colors.Blue, Next(lights));

                    service.SetPresence(token, "In_A_Zoom_Meeting");
                    Assert.Equal(Colors.Cyan, Next(lights));
                    Assert.Equal("In_A_Zoom_Meeting", panel.Status);

                    // A brush change relights at once. SettingsChanged carries every colour:
                    // "#FFFFFF00" is opaque yellow, and the earlier Busy colour is kept.
                    panel.InAMeetingBrush = new SolidColorBrush(Colors.Yellow);
                    Assert.Equal(Colors.Yellow, Next(lights));
                    Assert.Equal("#FFFFFF00", saved["In_A_Zoom_Meeting"]);
                    Assert.Equal("#FF0000FF", saved["Busy"]);

                    // A refused token turns the light black, logs the panel out and clears the
                    // cached token.
                    service.Refuse(token);
                    Assert.Equal(Colors.Black, Next(lights));
                    Assert.NotNull(panel.Error);
                    Assert.False(panel.LoggedIn);
                    Assert.Null(new ZoomTokenCache().GetAccessToken());
                }
                finally
                {
                    plugin.Unload();
                }
            }
        }

        [Fact]
        public void TeamsLightsEachAvailabilityWhileStartedUntilGraphRefusesTheToken()
        {
            using (var service = new PresenceService())
            {
                PluginTeamsPlugin.ApiUrl = service.Url;
                var token = service.SignIn("AvailableIdle");

                var plugin = new PluginTeamsPlugin();
                var lights = Lights(plugin);
                Assert.True(plugin.Load(new PluginSettings { ["Available"] = "#FF0000FF", ["RateLimitSeconds"] = 1 }));
                var panel = (TeamsPanel)plugin.Gui();
                // MSAL signs in (interactively or silently) on the WPF dispatcher, which Mono
                // lacks: the provider is handed the stand-in's token as a sign-in leaves it.
                var provider = (TokenProvider)typeof(PluginTeamsPlugin).GetField("tokenProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
                // The fields are found by name through reflection, so renaming tokenProvider or
                // _authToken breaks this test at run time, not at build time.
                typeof(TokenProvider).GetField("_authToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(provider, token);
                try
                {
                    plugin.Start();
                    Assert.Equal(Colors.Black, Next(lights));
                    Assert.Equal(Colors.Blue, Next(lights));

                    service.SetPresence(token, "DoNotDisturb");
                    Assert.Equal(Colors.Red, Next(lights));

                    // Paused, the plugin changes no light; started again, it lights the last one.
                    plugin.Pause();
                    service.SetPresence(token, "Away");
                    panel.DoNotDisturbBrush = new SolidColorBrush(Colors.Magenta);
                    // Three seconds with no light show that Pause held back both the presence
                    // change and the brush change.
                    Assert.False(lights.TryTake(out _, TimeSpan.FromSeconds(3)));
                    plugin.Start();
                    // On Start, the brush change comes first as Magenta, then the current Away
                    // presence as Yellow.
                    Assert.Equal(Colors.Magenta, Next(lights));
                    Assert.Equal(Colors.Yellow, Next(lights));

                    service.Refuse(token);
                    Assert.Equal(Colors.Black, Next(lights));
                    Assert.Equal("Microsoft refused the sign-in. Please log in again.", panel.Error);
                    // After a refusal, the provider returns an empty string, not null.
                    Assert.Equal("", provider.GetAuthorizationTokenAsync());
                }
                finally
                {
                    plugin.Unload();
                }
            }
        }
    }
}
