/*
 * Links a status light to a remote webhook service. It registers a user id with the service, then
 * on each monitoring tick from the panel it polls that id's current status and turns each new
 * action into a light or pattern event for the host. Load builds the panel, wires its events and
 * restores saved ids; Start replays the last solid color and either reuses the saved id or
 * requests a new one. The user id lives in the panel's Serial field, while static fields hold the
 * last action id, device id and generated id, and SaveSettings hands those three back to the host.
 */
using QuaveBex.analytics;
using QuaveBex.insights;
using QuaveBex.PluginContracts;
using QuaveBex.utils;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace PluginWebhook
{
    public class PluginWebhookPlugin : IPlugin
    {
        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed;
        /// <summary>
        /// These three start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler SpecialCommandExecuted = delegate { };
        public event EventHandler SettingsChanged = delegate { };
        public event EventHandler RegisterShortcut = delegate { };

        /// <summary>
        /// Id of the last action read from the service; each poll compares against it so a status
        /// that has not changed is not played again.
        /// </summary>
        private static string lastApiActionId = "";
        /// <summary>
        /// Serial that the last action was read for; a different serial makes the next status count
        /// as new even when its action id matches.
        /// </summary>
        private static string lastDeviceId = "";
        /// <summary>
        /// Id returned by the register call, saved as "GeneratedID" so that Start can reuse it
        /// instead of registering again.
        /// </summary>
        private static string lastGeneratedId = "";
        // The service's address; a setting of the host (or a test) may point it elsewhere.
        public static string ApiUrl = "https://api.status-light.example";
        private WebhookPanel panel;
        /// <summary>
        /// Color set by the last solidColor action, black after Load; Start sends it again so the
        /// light shows it on resume.
        /// </summary>
        private Color LastSolidColor;

        public string Name
        {
            get { return "Webhook"; }
        }

        /// <summary>
        /// Fills the panel's serial with the saved id if there is one; otherwise the registration
        /// runs without being awaited, so Start returns before the new id arrives.
        /// </summary>
        public void Start()
        {
            LightChanged(this, new LightChangeEventArgs(LastSolidColor));
            if (lastGeneratedId == "")
                GenerateNewId().ConfigureAwait(false);
            else
                cachedSerial = lastGeneratedId;
                        
            this.panel.Resume();
        }

        public void Pause()
        {
            this.panel.Pause();
        }

        public void Unload()
        {
            this.panel = null;
        }

        /// <summary>
        /// The panel must exist before Start or any poll, because cachedSerial reads and writes the
        /// panel's Serial. Load returns true in every case.
        /// </summary>
        public bool Load(PluginSettings settings)
        {
            LastSolidColor = Color.FromRgb(0, 0, 0);

            this.panel = new WebhookPanel();
            this.panel.SerialMonitoringTick += panel_SerialMonitoringTick;
            this.panel.HelpClicked += panel_HelpClicked;
            this.panel.GenerateNewId += panel_generateNewIdClicked;
            ApplySettings(settings);

            return true;
        }

        public void DeviceConnected()
        {
        }

        public void DeviceDisconnected()
        {
        }

        public void SerialChanged(PluginSerialData serialdata)
        {
        }

        public void MuteButtonStateChanged(bool down)
        {
            
        }

        public void SetCustomColor(Color customColor)
        {
        }

        public FrameworkElement Gui()
        {
            return this.panel;
        }

        /// <summary>
        /// Requests a new user id. On a 200 reply that carries a userId and no true error flag, the
        /// id goes into the panel, into lastGeneratedId and into the saved settings. A true error
        /// flag shows error_msg in a warning box. Other status codes and any exception, such as a
        /// network failure, leave everything unchanged.
        /// </summary>
        private async Task GenerateNewId()
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.GetAsync(ApiUrl + "/webhook/v1/register_user");
                    if ((int)response.StatusCode == 200)
                    {
                        var responseString = await response.Content.ReadAsStringAsync();
                        dynamic statusJson = JsonConvert.DeserializeObject(responseString);
                        dynamic userId = statusJson.Property("userId");
                        dynamic error = statusJson.Property("error");
                        // Example: {"userId":"abc"} is stored, while {"userId":"abc","error":true}
                        // fails this test and falls to the error branch below.
                        if (userId != null && (error == null || error.Value != true))
                        {
                            cachedSerial = userId.Value;
                            lastGeneratedId = cachedSerial;
                            SaveSettings();
                        }
                        else if (error != null && error.Value == true)
                        {
                            dynamic errorMessage = statusJson.Property("error_msg");
                            if (errorMessage.Value != null)
                                MessageBox.Show(errorMessage.Value.ToString(), "Webhook Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Lets the user replace the id; the new id overwrites the panel serial and the saved
        /// GeneratedID.
        /// </summary>
        private async void panel_generateNewIdClicked(object sender, EventArgs e)
        {
            await GenerateNewId();
        }

        private void panel_HelpClicked(object sender, EventArgs e)
        {
            // With UseShellExecute the shell opens the address in the default browser.
            Process.Start(new ProcessStartInfo("https://help.status-light.example/article/25-webhook-api-basics-and-guidelines") { UseShellExecute = true });
        }

        private void panel_SerialMonitoringTick(object sender, EventArgs e)
        {
            // Each monitoring tick from the panel starts one poll; the panel decides the timing.
            pollWebhook();
        }

        /// <summary>
        /// The id has no storage of its own here and is kept only in the panel, so reading or
        /// writing it needs a loaded panel.
        /// </summary>
        private string cachedSerial
        {
            get { return this.panel.Serial; }
            set { this.panel.Serial = value; }
        }

        /// <summary>
        /// Maps a service color name to a Color. Any name not listed below leaves the result black.
        /// </summary>
        private Color WebhookStatusColorToColor(string actionData, string customColor)
        {
            Color color = Color.FromRgb(0, 0, 0);

            switch (actionData)
            {
                case "red":
                    color = Color.FromRgb(255, 0, 0);
                    break;
                case "green":
                    color = Color.FromRgb(0, 255, 0);
                    break;
                case "yellow":
                    color = Color.FromRgb(255, 255, 0);
                    break;
                case "blue":
                    color = Color.FromRgb(0, 0, 255);
                    break;
                case "white":
                    color = Color.FromRgb(255, 255, 255);
                    break;
                case "cyan":
                    color = Color.FromRgb(0, 255, 255);
                    break;
                case "magenta":
                    color = Color.FromRgb(255, 0, 255);
                    break;
                case "off":
                    color = Color.FromRgb(0,0,0);
                    break;
                case "custom":
                    // customColor is a six-digit hex RGB string given full alpha; for example
                    // "00ff80" becomes "#FF00FF80", which is opaque with R 0, G 255, B 128.
                    color = (Color)ColorConverter.ConvertFromString("#FF" + customColor.ToUpper());
                    break;
            }

            return color;
        }

        /// <summary>
        /// Maps a service pattern name to the host's pattern id. Unknown names leave id at 0, which
        /// callers treat as nothing to play. "custom" shares id 104 with "white".
        /// </summary>
        private void WebhookStatusPatternToId(string name, out int id, out int times)
        {
            id = 0;
            times = 0; // param not used at the moment

            switch (name)
            {
                case "police":
                    id = 5;
                    break;
                case "traffic lights":
                    id = 1;
                    break;
                case "random 1":
                    id = 2;
                    break;
                case "random 2":
                    id = 3;
                    break;
                case "random 3":
                    id = 4;
                    break;
                case "random 4":
                    id = 6;
                    break;
                case "random 5":
                    id = 7;
                    break;
                case "rainbow":
                    id = 8;
                    break;
                case "sea":
                    id = 201;
                    break;
                case "white wave":
                    id = 202;
                    break;
                case "synthetic":
                    id = 203;
                    break;
                case "red":
                    id = 101;
                    break;
                case "green":
                    id = 102;
                    break;
                case "blue":
                    id = 103;
                    break;
                case "white":
                    id = 104;
                    break;
                case "yellow":
                    id = 105;
                    break;
                case "magenta":
                    id = 106;
                    break;
                case "cyan":
                    id = 107;
                    break;
                case "custom":
                    id = 104;
                    break;
            }
        }

        /// <summary>
        /// Skips the poll while there is no usable serial. On a successful status it updates the
        /// panel's connection flag, then acts by type: blink and pattern map the name to a pattern
        /// id and raise PatternPlayed, and solidColor converts the name to a color, stores it and
        /// raises LightChanged. Each branch also reports to insights and analytics. Exceptions are
        /// swallowed, so a failed poll just waits for the next tick.
        /// </summary>
        private async void pollWebhook()
        {
            string serial = cachedSerial;
            if (serial == "" || serial == "0")
                return;
            try
            {
                // success is true only when this status holds an action not seen before, so a
                // repeated status does nothing below.
                WebhookStatusResponse status = await GetWebhookStatus(serial.ToString());

                if (status != null && status.success == true)
                {
                    panel.IsDeviceConnectedToWebhook = status.deviceInWebhook;
                    if (status.actionType == "blink")
                    {
                        InsightsClient.Instance.CollectAlert("webhook", "blink-" + status.actionData).Forget();
                        AnalyticsClient.Instance.FireAndForgetSendEvent("/general/webhook", "incoming-webhook-blink-played");
                        int id, times;
                        WebhookStatusPatternToId(status.actionData, out id, out times);
                        if (id > 0)
                            PatternPlayed(this, new PatternPlayedEventArgs(id, times));
                    }
                    else if (status.actionType == "solidColor")
                    {
                        AnalyticsClient.Instance.FireAndForgetSendEvent("/general/webhook", "incoming-webhook-color-changed");

                        if (status.actionData != "custom")
                        {
                            InsightsClient.Instance.CollectAlert("webhook", "solid-color-" + status.actionData).Forget();
                        }
                        else
                        {
                            InsightsClient.Instance.CollectAlert("webhook", "custom-color-" + status.customColor).Forget();
                        }

                        if (LightChanged != null)
                        {
                            LastSolidColor = WebhookStatusColorToColor(status.actionData, status.customColor);
                            LightChanged(this, new LightChangeEventArgs(LastSolidColor));
                        }
                    }
                    else if (status.actionType == "pattern")
                    {
                        // Whitespace is removed from the alert label; for example "traffic lights"
                        // is sent as "pattern-trafficlights".
                        InsightsClient.Instance.CollectAlert("webhook", "pattern-" + new string(status.actionData.Where(c => !char.IsWhiteSpace(c)).ToArray())).Forget();
                        AnalyticsClient.Instance.FireAndForgetSendEvent("/general/webhook", "incoming-webhook-pattern-played");
                        if (PatternPlayed != null) {
                            int id, times;
                            WebhookStatusPatternToId(status.actionData, out id, out times);
                            if (id > 0)
                                PatternPlayed(this, new PatternPlayedEventArgs(id, times));
                        }
                    }
                    // Hands the updated last action and device ids to the host after every new
                    // action.
                    SaveSettings();
                }
            }
            catch (Exception)
            { }
        }        

        /// <summary>
        /// success starts false and only a 200 reply whose action id or serial differs from the
        /// last one seen sets it. A 404 marks the device as not in the webhook, other codes leave
        /// that flag null, and an exception leaves the defaults. The static last-seen ids are
        /// updated here, so the first call that sees an action claims it.
        /// </summary>
        public static async Task<WebhookStatusResponse> GetWebhookStatus(string serial)
        {
            var statusResponse = new WebhookStatusResponse();
            statusResponse.success = false;
            using (var httpClient = new HttpClient())
            {
                try
                {
                    string serial_s = serial.ToString();
                    var response = await httpClient.GetAsync(ApiUrl + "/get_status/" + serial_s);
                    if ((int)response.StatusCode == 404)
                    {
                        statusResponse.deviceInWebhook = false;
                    }
                    else if ((int)response.StatusCode == 200)
                    {
                        statusResponse.deviceInWebhook = true;
                        var responseString = await response.Content.ReadAsStringAsync();
                        dynamic statusJson = JsonConvert.DeserializeObject(responseString);

                        // After ApplySettings clears lastApiActionId, the first action returned
                        // always counts as new.
                        if (statusJson["id"] != lastApiActionId || serial != lastDeviceId)
                        {
                            lastApiActionId = statusJson["id"];
                            lastDeviceId = serial_s;
                            statusResponse.actionType = statusJson["actionType"];
                            statusResponse.actionData = statusJson["actionData"];
                            statusResponse.customColor = statusJson["customColor"];
                            statusResponse.success = true;

                            DateTime modificationDate;
                            // created is read as a UTC timestamp; an action more than an hour old
                            // is dropped, but its id is already recorded, so later polls skip it
                            // too. Example: created 10:00 UTC and checked at 11:30 UTC is dropped.
                            // If created does not parse, the action is kept.
                            if (DateTime.TryParseExact((string)statusJson["created"],
                                        "yyyy-MM-dd HH:mm:ss",
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeUniversal,
                                        out modificationDate))
                            {
                                //if status is longer than an hour we don't it to appear on our app
                                if (modificationDate.AddHours(1) < DateTime.Now)
                                    statusResponse.success = false;
                            }

                        }
                    }
                    else
                    {
                        // null marks an unknown state, apart from the false that a 404 gives.
                        statusResponse.deviceInWebhook = null;
                    }
                }
                catch (Exception)
                {
                    
                }
            }
            return statusResponse;
        }

        /// <summary>
        /// Each key is read only when it is present and holds a string; a missing key leaves its
        /// field as it was. A stored LastID clears lastApiActionId rather than restoring it, while
        /// LastSerial and GeneratedID are restored.
        /// </summary>
        private static void ApplySettings(PluginSettings settings)
        {
            // Load the values from the dictionary to the class properties
            object value;
            if (settings.TryGetValue("LastID", out value) && value is string)
            {
                lastApiActionId = "";
            }
            if (settings.TryGetValue("LastSerial", out value) && value is string)
            {
                lastDeviceId = (string)value;
            }
            if (settings.TryGetValue("GeneratedID", out value) && value is string)
            {
                lastGeneratedId = (string)value;
            }
        }

        /// <summary>
        /// Builds a new settings set from the three static ids under the same keys that
        /// ApplySettings reads, then passes it to the host through SettingsChanged.
        /// </summary>
        private void SaveSettings()
        {
            if (SettingsChanged != null)
            {
                PluginSettings pluginSettings = new PluginSettings();

                pluginSettings.Add("LastID", lastApiActionId);
                pluginSettings.Add("LastSerial", lastDeviceId);
                pluginSettings.Add("GeneratedID", lastGeneratedId);

                SettingsChanged(this, new SettingsChangedEventArgs(pluginSettings));
            }
        }
    }
}
