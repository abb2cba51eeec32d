/*
 * Connects a device id to a web service and turns the actions the service reports into light
 * events for the host. Load builds the panel, subscribes to its events and restores the persisted
 * ids. Start then makes sure the panel holds an id, fetching a new one if none was saved. On each
 * monitoring tick of the panel, pollZapier asks GetZapierStatus for the latest action and maps it
 * to a color or a pattern id. It raises LightChanged or PatternPlayed, then persists the ids
 * through SettingsChanged. The ids live in static fields, so every instance of the plugin in the
 * process shares them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using QuaveBex.PluginContracts;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using QuaveBex.utils;
using System.Windows;
using QuaveBex.analytics;
using QuaveBex.insights;

namespace PluginZapier
{
    public class PluginZapierPlugin : IPlugin
    {
        /// <summary>
        /// Id of the last action taken from the service. GetZapierStatus compares against it so the
        /// same action is not played twice.
        /// </summary>
        private static string lastApiActionId = "";
        /// <summary>
        /// Serial used for the last status request. If it changes, the next action is treated as
        /// new even when its id matches lastApiActionId.
        /// </summary>
        private static string lastDeviceId = "";
        /// <summary>
        /// Id returned by the service's generate endpoint. Start copies it into the panel instead
        /// of requesting another one.
        /// </summary>
        private static string lastGeneratedId = "";
        // The service's address; a setting of the host (or a test) may point it elsewhere.
        public static string ApiUrl = "https://api.statuslight.example";
        /// <summary>
        /// Created in Load and cleared in Unload. Start, Pause and the cachedSerial property all
        /// use it, so they need Load to have run first and must not run after Unload.
        /// </summary>
        private ZapierPanel panel;
        #region Events
        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed;
        /// <summary>
        /// Starting with an empty handler keeps SettingsChanged non-null even when the host
        /// attaches nothing.
        /// </summary>
        public event EventHandler SettingsChanged = (s, e) => { };
        public event EventHandler RegisterShortcut = (s, e) => { };
        public event EventHandler SpecialCommandExecuted;
        #endregion
        public string Name
        {
            get { return "Zapier"; }
        }

        /// <summary>
        /// When no id is cached, GenerateNewId is started without waiting for it, so the panel
        /// resumes before the new id arrives. Otherwise the saved id is shown in the panel at once.
        /// </summary>
        public void Start()
        {
            //if we don't have a cached id generate one and store it
            if (lastGeneratedId == "")
            {
                _ = GenerateNewId();
            }
            else
            {
                cachedSerial = lastGeneratedId;
            }
            panel.Resume();
        }

        public void Pause()
        {
            panel.Pause();
        }

        public void Unload()
        {
            panel = null;
        }

        /// <summary>
        /// Settings are applied after the panel exists, although ApplySettings only writes the
        /// static fields. The call always returns true.
        /// </summary>
        public bool Load(PluginSettings settings)
        {
            panel = new ZapierPanel();
            panel.SerialMonitoringTick += panel_SerialMonitoringTick;
            panel.HelpClicked += panel_HelpClicked;
            panel.GenerateNewId += panel_generateNewIdClicked;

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
            return panel;
        }

        #region Private methods
        /// <summary>
        /// Requests a new id and keeps it only on HTTP 200. Any exception is swallowed, which
        /// leaves the panel and lastGeneratedId as they were.
        /// </summary>
        private async Task GenerateNewId()
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.GetAsync(ApiUrl + "/generate_id");
                    if ((int)response.StatusCode == 200)
                    {
                        var generatedCachedSerial = await response.Content.ReadAsStringAsync();
                        // Convert.ToInt64 with base 16 throws on text that is not hexadecimal.
                        // That throw lands in the catch, so a body such as "xyz" is never stored
                        // or saved. A body such as "1a2b" parses and goes on.
                        var cachedSerialShouldParse = Convert.ToInt64(generatedCachedSerial, 16);
                        cachedSerial = generatedCachedSerial;
                        lastGeneratedId = cachedSerial;
                        // Persists the new id at once, so the next Load restores it and Start does
                        // not ask for another one.
                        SaveSettings();
                    };
                }
                catch (Exception)
                {
                }
            }
        }

        private void RaiseSpecialCommandOpenHelp()
        {
            if (SpecialCommandExecuted != null)
            {
                SpecialCommandEventArgs e = new SpecialCommandEventArgs("Help", "Zapier");
                SpecialCommandExecuted(this, e);
            }
        }
        #endregion Private methods

        private async void panel_generateNewIdClicked(object sender, EventArgs e)
        {
            await GenerateNewId();
        }

        private void panel_HelpClicked(object sender, EventArgs e)
        {
            RaiseSpecialCommandOpenHelp();
        }

        private void panel_SerialMonitoringTick(object sender, EventArgs e)
        {
            pollZapier();
        }

        /// <summary>
        /// Reads and writes the panel's Serial, so the id the user sees and the id used for polling
        /// are the same value.
        /// </summary>
        private string cachedSerial
        {
            get { return panel.Serial; }
            set { panel.Serial = value; }
        }

        /// <summary>
        /// Maps an action color name to an opaque color. Any name not listed gives black. For
        /// "custom", the hex string gets an "FF" alpha prefix. For example, "00aa11" becomes
        /// "#FF00AA11": alpha FF, red 00, green AA, blue 11. A null or malformed customColor throws
        /// here.
        /// </summary>
        private Color ZapierStatusColorToColor(string actionData, string customColor)
        {
            var color = System.Windows.Media.Color.FromRgb(0, 0, 0);
            switch (actionData)
            {
                case "red":
                    color = System.Windows.Media.Color.FromRgb(255, 0, 0);
                    break;
                case "green":
                    color = System.Windows.Media.Color.FromRgb(0, 255, 0);
                    break;
                case "yellow":
                    color = System.Windows.Media.Color.FromRgb(255, 255, 0);
                    break;
                case "blue":
                    color = System.Windows.Media.Color.FromRgb(0, 0, 255);
                    break;
                case "white":
                    color = System.Windows.Media.Color.FromRgb(255, 255, 255);
                    break;
                case "cyan":
                    color = System.Windows.Media.Color.FromRgb(0, 255, 255);
                    break;
                case "magenta":
                    color = System.Windows.Media.Color.FromRgb(255, 0, 255);
                    break;
                case "custom":
                    var rgb = "FF" + customColor.ToUpper();
                    color =
                        (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString("#" + rgb);
                    break;
            }
            return color;
        }

        /// <summary>
        /// Maps a pattern or color name to the numeric pattern id that PatternPlayed carries.
        /// Unknown names leave id at 0, which callers treat as "play nothing". Every branch leaves
        /// times at 0.
        /// </summary>
        private void ZapierStatusPatternToId(string name, out int id, out int times)
        {
            id = 0;
            times = 0;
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
        /// Runs on each panel tick and does nothing while the serial is empty or "0". Being async
        /// void, it relies on its own catch: any exception from the request, the mapping or a
        /// handler is dropped silently.
        /// </summary>
        private async void pollZapier()
        {
            var cachedSerialString = cachedSerial;

            if (cachedSerialString != @"" && cachedSerialString != @"0")
            {
                try
                {
                    var status = await GetZapierStatus(cachedSerialString.ToString());

                    // success is true only for a fresh action (a new id, or a different serial)
                    // that is not older than an hour. Repeated ticks that see the same action
                    // therefore raise nothing and skip SaveSettings.
                    if (status != null && status.success)
                    {
                        panel.IsDeviceConnectedToZapier = status.deviceInZapier;
                        // Blink actions reuse the pattern table, so "blink" with actionData
                        // "police" plays pattern 5.
                        if (status.actionType == @"blink")
                        {
                            InsightsClient.Instance.CollectAlert("zapier", "blink-" + status.actionData).Forget();
                            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zapier", "zapier-blink-played");
                            int id, times;
                            ZapierStatusPatternToId(status.actionData, out id, out times);
                            if (id > 0)
                            {
                                PatternPlayed(this, new PatternPlayedEventArgs(id, times));
                            }


                        }
                        else if (status.actionType == @"solidColor")
                        {
                            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zapier", "zapier-color-changed");
                            // For custom colors the alert label carries the hex value instead of
                            // the word "custom". This separates custom colors in the insights
                            // data.
                            if (status.actionData != "custom")
                                InsightsClient.Instance.CollectAlert("zapier", "solid-color-" + status.actionData).Forget();
                            else
                                InsightsClient.Instance.CollectAlert("zapier", "custom-color-" + status.customColor).Forget();

                            if (LightChanged != null)
                            {
                                LightChanged(this,
                                    new LightChangeEventArgs(ZapierStatusColorToColor(status.actionData,
                                        status.customColor)));
                            }
                        }
                        else if (status.actionType == @"pattern")
                        {
                            // Whitespace is removed for the alert label only, so "traffic lights"
                            // is reported as "pattern-trafficlights". The unmodified name is still
                            // used for the id lookup, giving 1.
                            InsightsClient.Instance.CollectAlert("zapier", "pattern-" + new string(status.actionData.Where(c => !char.IsWhiteSpace(c)).ToArray())).Forget();
                            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zapier", "zapier-pattern-played");
                            if (PatternPlayed != null)
                            {
                                int id, times;
                                ZapierStatusPatternToId(status.actionData, out id, out times);
                                if (id > 0)
                                {
                                    PatternPlayed(this, new PatternPlayedEventArgs(id, times));
                                }
                            }
                        }
                        // Saves lastApiActionId and lastDeviceId after each fresh action, so a
                        // restart does not replay it.
                        SaveSettings();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// deviceInZapier is false on 404, true on 200, and null for any other status code. success
        /// starts false and becomes true only on 200 with an action that has not been seen. An
        /// exception leaves the response with whatever fields were set before the throw.
        /// </summary>
        public static async Task<ZapierStatusResponse> GetZapierStatus(string serial)
        {
            ZapierStatusResponse statusResponse = new ZapierStatusResponse();
            statusResponse.success = false;
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var serial_s = serial.ToString();
                    var response = await httpClient.GetAsync($@"{ApiUrl}/get_status/{serial_s}");
                    if ((int)response.StatusCode == 404)
                    {
                        statusResponse.deviceInZapier = false;
                    }
                    else if ((int)response.StatusCode == 200)
                    {
                        statusResponse.deviceInZapier = true;
                        var cloudAction = await response.Content.ReadAsStringAsync();
                        dynamic jObject = JsonConvert.DeserializeObject(cloudAction);
                        // The action is new when its id differs from the last one seen, or when
                        // the serial differs from the one last queried.
                        if (jObject["id"] != lastApiActionId ||
                            (serial_s != lastDeviceId))
                        {
                            // The id is recorded before the age check, so an action rejected as
                            // too old is also never reconsidered on later polls.
                            lastApiActionId = jObject["id"];
                            lastDeviceId = serial_s;
                            statusResponse.actionType = jObject["actionType"];
                            statusResponse.actionData = jObject["actionData"];
                            statusResponse.customColor = jObject["customColor"];
                            statusResponse.success = true;
                            DateTime createdTime;
                            // The created stamp is parsed as UTC and, without AdjustToUniversal,
                            // returned as local time, so it compares directly with DateTime.Now. A
                            // stamp 90 minutes old plus one hour is still in the past, so success
                            // is cleared. A stamp 30 minutes old passes. If the stamp fails to
                            // parse, the action is kept.
                            if (
                                DateTime.TryParseExact(
                                    (string)jObject["created"],
                                    "yyyy-MM-dd HH:mm:ss",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AssumeUniversal,
                                    out createdTime) && createdTime.AddHours(1) < DateTime.Now)
                            {
                                //stop it from playing stuff that is older than 1hr
                                statusResponse.success = false;
                            }
                        }
                    }
                    else
                    {
                        statusResponse.deviceInZapier = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            return statusResponse;
        }

        /// <summary>
        /// Restores the static fields from the saved settings. A missing key or a value that is not
        /// a string leaves the field unchanged.
        /// </summary>
        private static void ApplySettings(PluginSettings settings)
        {
            object param;

            if (settings.TryGetValue("LastID", out param))
            {
                if (param is string)
                {
                    lastApiActionId = (string)param;
                    lastApiActionId = "";
                }
            }
            if (settings.TryGetValue("LastSerial", out param))
            {
                if (param is string)
                {
                    lastDeviceId = (string)param;
                }
            }
            if (settings.TryGetValue("GeneratedID", out param))
            {
                if (param is string)
                {
                    lastGeneratedId = (string)param;
                }
            }
        }

        /// <summary>
        /// Sends the current ids as a new PluginSettings through SettingsChanged, leaving storage
        /// to the host. The keys match the ones ApplySettings reads.
        /// </summary>
        private void SaveSettings()
        {

            if (SettingsChanged != null)
            {
                var settings = new PluginSettings();

                settings.Add("LastID", lastApiActionId);
                settings.Add("LastSerial", lastDeviceId);
                settings.Add("GeneratedID", lastGeneratedId);
                SettingsChanged(this, new SettingsChangedEventArgs(settings));
            }
        }
    }
}
