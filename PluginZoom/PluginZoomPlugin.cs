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

namespace PluginZoom
{
    /// <summary>
    /// Plugin that signs in to Zoom through the token cache, polls the user's presence status and
    /// lights the panel's colour for it.
    /// </summary>
    public class PluginZoomPlugin : IPlugin
    {
        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed = delegate { };
        public event EventHandler SpecialCommandExecuted = delegate { };
        public event EventHandler SettingsChanged = delegate { };
        public event EventHandler RegisterShortcut = delegate { };

        // Zoom's API address; a setting of the host (or a test) may point it elsewhere.
        public static string ApiUrl = "https://api.zoom.us/v2";

        private const int PollSeconds = 2;

        /// <summary>
        /// The presence statuses Zoom reports, one for each of the panel's brushes.
        /// </summary>
        private static readonly string[] Statuses = { "Offline", "Available", "Away", "Busy", "Do_Not_Disturb", "Out_of_Office", "In_A_Zoom_Meeting", "On_A_Call", "In_Calendar_Event", "Presenting" };

        private ZoomPanel panel;
        private ZoomTokenCache tokenCache;
        // Set while the plugin is started; Pause and Unload cancel it, which ends the polling.
        private CancellationTokenSource polling;
        private string status = "Offline";

        public string Name
        {
            get { return "Zoom"; }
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
            tokenCache = new ZoomTokenCache();
            panel = new ZoomPanel();
            ApplySettings(settings);
            tokenCache.Error += (sender, message) => panel.Error = message;
            panel.Login += panel_LoginClicked;
            panel.Logout += panel_LogoutClicked;
            panel.ColorChanged += panel_ColorChanged;
            ShowLogin();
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
            panel.LoginLoading = true;
            try
            {
                await tokenCache.Login();
                panel.Error = null;
            }
            catch (Exception ex)
            {
                panel.Error = ex.Message;
            }
            panel.LoginLoading = false;
            ShowLogin();
        }

        private async void panel_LogoutClicked(object sender, EventArgs e)
        {
            await SignOut(null);
        }

        private void panel_ColorChanged(object sender, EventArgs e)
        {
            SaveSettings();
            ShowLight();
        }

        private async Task SignOut(string error)
        {
            await tokenCache.ClearToken();
            panel.Error = error;
            ShowLogin();
            ShowStatus("Offline");
        }

        private void ShowLogin()
        {
            panel.Email = tokenCache.GetEmail();
            panel.LoggedIn = panel.Email != null;
        }

        private void ShowStatus(string newStatus)
        {
            if (newStatus == status)
                return;
            status = newStatus;
            panel.Status = status;
            ShowLight();
        }

        /// <summary>
        /// Lights the panel's colour for the status, only while the plugin is started.
        /// </summary>
        private void ShowLight()
        {
            if (polling != null)
                LightChanged?.Invoke(this, new LightChangeEventArgs(BrushFor(status).Color));
        }

        private SolidColorBrush BrushFor(string presence)
        {
            switch (presence)
            {
                case "Available": return panel.AvailableBrush;
                case "Away": return panel.AwayBrush;
                case "Busy": return panel.BusyBrush;
                case "Do_Not_Disturb": return panel.DoNotDisturbBrush;
                case "Out_of_Office": return panel.OutOfOfficeBrush;
                case "In_A_Zoom_Meeting": return panel.InAMeetingBrush;
                case "On_A_Call": return panel.InACallBrush;
                case "In_Calendar_Event": return panel.InACalendarEventBrush;
                case "Presenting": return panel.PresentingBrush;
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
                    // GetAccessToken refreshes a token that is due; without one (signed out, or the
                    // refresh failed) the user shows as offline.
                    var token = tokenCache.GetAccessToken();
                    var presence = token == null ? "Offline" : await GetPresenceStatus(token);
                    if (cancel.IsCancellationRequested)
                        return;
                    ShowLogin();
                    if (presence == null)
                        await SignOut("Zoom refused the sign-in. Please log in again.");
                    else
                        ShowStatus(presence);
                }
                catch (Exception)
                {
                    // A failed read keeps the last status until the next poll.
                }
                // WhenAny ends the wait without throwing when the polling is cancelled.
                await Task.WhenAny(Task.Delay(PollSeconds * 1000, cancel));
            }
        }

        /// <summary>
        /// The user's presence status, or null when Zoom refuses the token.
        /// </summary>
        private static async Task<string> GetPresenceStatus(string accessToken)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await httpClient.GetAsync(ApiUrl + "/users/me/presence_status");
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return null;
                response.EnsureSuccessStatusCode();
                return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["status"];
            }
        }

        /// <summary>
        /// Each status's colour is stored under the status as "#AARRGGBB"; a stored one changes
        /// the panel's brush in place.
        /// </summary>
        private void ApplySettings(PluginSettings settings)
        {
            object tmp;
            foreach (var presence in Statuses)
            {
                if (settings.TryGetValue(presence, out tmp) && tmp is string)
                    BrushFor(presence).Color = (Color)ColorConverter.ConvertFromString((string)tmp);
            }
        }

        private void SaveSettings()
        {
            var dict = new PluginSettings();
            foreach (var presence in Statuses)
                dict.Add(presence, BrushFor(presence).Color.ToString());
            SettingsChanged(this, new SettingsChangedEventArgs(dict));
        }
    }
}
