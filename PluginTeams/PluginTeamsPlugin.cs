using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using QuaveBex.PluginContracts;

namespace PluginTeams
{
    /// <summary>
    /// Plugin that signs in to Microsoft through the token provider, polls the user's availability
    /// in Microsoft Graph and lights the panel's colour for it.
    /// </summary>
    public class PluginTeamsPlugin : IPlugin
    {
        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed = delegate { };
        public event EventHandler SpecialCommandExecuted = delegate { };
        public event EventHandler SettingsChanged = delegate { };
        public event EventHandler RegisterShortcut = delegate { };

        // Microsoft Graph's address; a setting of the host (or a test) may point it elsewhere.
        public static string ApiUrl = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// The availability values that have a brush on the panel; AvailableIdle and BusyIdle
        /// share Available's and Busy's.
        /// </summary>
        private static readonly string[] Availabilities = { "Offline", "Available", "Busy", "DoNotDisturb", "BeRightBack", "Away" };

        private TeamsPanel panel;
        private TokenProvider tokenProvider;
        // Set while the plugin is started; Pause and Unload cancel it, which ends the polling.
        private CancellationTokenSource polling;
        private string availability = "Offline";
        private int pollSeconds = 1;

        public string Name
        {
            get { return "Teams"; }
        }

        public void Start()
        {
            polling = new CancellationTokenSource();
            ShowLight();
            pollPresence(polling.Token);
        }

        public void Pause()
        {
            polling?.Cancel();
            polling = null;
        }

        public void Unload()
        {
            Pause();
            panel = null;
        }

        public bool Load(PluginSettings settings)
        {
            tokenProvider = new TokenProvider();
            panel = new TeamsPanel();
            ApplySettings(settings);
            tokenProvider.LoginStatusChanged += (sender, e) => ShowLogin();
            panel.Login += panel_LoginClicked;
            panel.Logout += panel_LogoutClicked;
            panel.ColorChanged += panel_ColorChanged;
            panel.RateLimitSecondsChanged += panel_RateLimitSecondsChanged;
            RestoreLogin();
            return true;
        }

        public void DeviceConnected() { }
        public void DeviceDisconnected() { }
        public void SerialChanged(PluginSerialData serialdata) { }
        public void MuteButtonStateChanged(bool down) { }

        public void SetCustomColor(Color customColor)
        {
            panel.CustomColor = customColor;
        }

        public FrameworkElement Gui()
        {
            return panel;
        }

        private async void panel_LoginClicked(object sender, EventArgs e)
        {
            try
            {
                await tokenProvider.AcquireToken();
                panel.Error = "";
            }
            catch (Exception ex)
            {
                panel.Error = ex.Message;
            }
        }

        /// <summary>
        /// Takes up the sign-in that MSAL cached in an earlier session without asking the user.
        /// </summary>
        private async void RestoreLogin()
        {
            try
            {
                await tokenProvider.AcquireTokenSilentOnly(false);
            }
            catch (Exception ex)
            {
                panel.Error = ex.Message;
            }
        }

        private async void panel_LogoutClicked(object sender, EventArgs e)
        {
            await SignOut("");
        }

        private void panel_ColorChanged(object sender, EventArgs e)
        {
            SaveSettings();
            ShowLight();
        }

        /// <summary>
        /// The next poll waits the new interval; 0 polls once a second.
        /// </summary>
        private void panel_RateLimitSecondsChanged(object sender, int seconds)
        {
            pollSeconds = Math.Max(seconds, 1);
            SaveSettings();
        }

        private async Task SignOut(string error)
        {
            await tokenProvider.DiscardTokens();
            panel.Error = error;
            ShowAvailability("Offline");
        }

        private void ShowLogin()
        {
            panel.Email = tokenProvider.Account?.Username ?? "";
            panel.LoggedIn = tokenProvider.GetAuthorizationTokenAsync() != "";
        }

        private void ShowAvailability(string newAvailability)
        {
            if (newAvailability == availability)
                return;
            availability = newAvailability;
            ShowLight();
        }

        /// <summary>
        /// Lights the panel's colour for the availability, only while the plugin is started.
        /// </summary>
        private void ShowLight()
        {
            if (polling != null)
                LightChanged?.Invoke(this, new LightChangeEventArgs(BrushFor(availability).Color));
        }

        private SolidColorBrush BrushFor(string presence)
        {
            switch (presence)
            {
                case "Available":
                case "AvailableIdle":
                    return panel.AvailableBrush;
                case "Busy":
                case "BusyIdle":
                    return panel.BusyBrush;
                case "DoNotDisturb": return panel.DoNotDisturbBrush;
                case "BeRightBack": return panel.BeRightBackBrush;
                case "Away": return panel.AwayBrush;
                default: return panel.OfflineBrush;
            }
        }

        /// <summary>
        /// Runs on the thread that called Start (the host's UI thread), so the panel is read and
        /// set there, and ends once Pause or Unload cancels it.
        /// </summary>
        private async void pollPresence(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // Signed out, the token is "" and the user shows as offline.
                    var token = tokenProvider.GetAuthorizationTokenAsync();
                    var presence = token == "" ? "Offline" : await GetAvailability(token);
                    if (cancel.IsCancellationRequested)
                        return;
                    if (presence == null)
                        await SignOut("Microsoft refused the sign-in. Please log in again.");
                    else
                        ShowAvailability(presence);
                }
                catch (Exception)
                {
                    // A failed read keeps the last availability until the next poll.
                }
                // WhenAny ends the wait without throwing when the polling is cancelled.
                await Task.WhenAny(Task.Delay(pollSeconds * 1000, cancel));
            }
        }

        /// <summary>
        /// The user's availability from Microsoft Graph, or null when Graph refuses the token.
        /// </summary>
        private static async Task<string> GetAvailability(string accessToken)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await httpClient.GetAsync(ApiUrl + "/me/presence");
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return null;
                response.EnsureSuccessStatusCode();
                return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["availability"];
            }
        }

        /// <summary>
        /// Each availability's colour is stored under its name as "#AARRGGBB" and changes the
        /// panel's brush in place; the polling interval is stored in seconds.
        /// </summary>
        private void ApplySettings(PluginSettings settings)
        {
            object tmp;
            foreach (var presence in Availabilities)
            {
                if (settings.TryGetValue(presence, out tmp) && tmp is string)
                    BrushFor(presence).Color = (Color)ColorConverter.ConvertFromString((string)tmp);
            }
            if (settings.TryGetValue("RateLimitSeconds", out tmp) && tmp is int)
            {
                pollSeconds = (int)tmp;
                panel.RateLimitSeconds = pollSeconds.ToString();
            }
        }

        private void SaveSettings()
        {
            var dict = new PluginSettings();
            foreach (var presence in Availabilities)
                dict.Add(presence, BrushFor(presence).Color.ToString());
            dict.Add("RateLimitSeconds", pollSeconds);
            SettingsChanged(this, new SettingsChangedEventArgs(dict));
        }
    }
}
