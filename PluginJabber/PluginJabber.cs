/*
 * Adapts a JabberPanel to the plugin host. Load builds the panel, subscribes to its events, copies
 * stored values into its controls and may start connecting. Start and Pause toggle the panel's
 * running flag, and Unload tears it down. Panel events are relayed outward: state colours become
 * LightChanged, call patterns become PatternPlayed, and connection lifecycle events snapshot the
 * controls into SettingsChanged. Every member except Name touches panel, so Load must run first,
 * and panel is null again after Unload.
 */
using System;
using System.Windows;
using System.Windows.Media;
using QuaveBex.PluginContracts;

namespace PluginJabber
{
    public class PluginJabber : IPlugin
    {
        public string Name
        {
            get
            {
                return "Jabber";
            }
        }

        private JabberPanel panel;
        private bool ShouldAutoConnect = false;
        /// <summary>
        /// Set only by Unload and checked by the disconnect handler, so no settings are saved while
        /// the plugin is being torn down.
        /// </summary>
        private bool IsUnloading = false;

        public void Start()
        {
            panel.IsRunning = true;
        }

        public void Pause()
        {
            panel.IsRunning = false;
        }

        public void Unload()
        {
            // Set before the connection is dropped: if that raises JabberDisconnected, the handler
            // sees the flag and skips saving.
            IsUnloading = true;
            panel.IsConnectionActive = false;
            panel.Unload();
            panel = null;
        }

        public bool Load(PluginSettings settings)
        {
            // Handlers are attached before ApplySettings and StartConnecting, so events raised
            // while connecting already reach this plugin.
            panel = new JabberPanel();
            panel.JabberStateChanged += OnJabberStateChanged;
            panel.JabberCallPattern += OnJabberCallPattern;
            panel.JabberConnecting += OnJabberConnecting;
            panel.JabberAuthenticated += OnJabberAuthenticated;
            panel.JabberDisconnected += OnJabberDisconnected;
            ApplySettings(settings);
            if (ShouldAutoConnect) {
                panel.StartConnecting();
            }
            return true;
        }

        public void DeviceConnected() { }
        public void DeviceDisconnected() { }
        public void SerialChanged(PluginSerialData serialdata) { }
        public void MuteButtonStateChanged(bool down) { }
        public void SetCustomColor(System.Windows.Media.Color customColor) { }

        public FrameworkElement Gui()
        {
            return panel;
        }

        /// <summary>
        /// Each key is applied only if it is present and has the expected runtime type; a missing
        /// or mistyped key leaves the control's current value. The two flags are stored as int,
        /// where only 1 counts as true, and the port is stored as a string.
        /// </summary>
        private void ApplySettings(PluginSettings settings) {
            object tmp;
            if (settings.TryGetValue("JabberUser", out tmp) && tmp is string)
            {
                panel.txtUser.Text = (string)tmp;
            }
            if (settings.TryGetValue("JabberDomain", out tmp) && tmp is string)
            {
                panel.txtDomain.Text = (string)tmp;
            }
            if (settings.TryGetValue("JabberPassword", out tmp) && tmp is string)
            {
                panel.txtPassword.Password = (string)tmp;
            }
            if (settings.TryGetValue("JabberCustomConnection", out tmp) && tmp is int)
            {
                panel.chkCustomConnection.IsChecked = ((int)tmp == 1);
            }
            if (settings.TryGetValue("JabberHost", out tmp) && tmp is string)
            {
                panel.txtHost.Text = (string)tmp;
            }
            if (settings.TryGetValue("JabberPort", out tmp) && tmp is string)
            {
                panel.txtPort.Text = (string)tmp;
            }
            if (settings.TryGetValue("JabberAutoConnect", out tmp) && tmp is int)
            {
                ShouldAutoConnect = ((int)tmp == 1);
            }
        }

        /// <summary>
        /// Writes the values back under the same keys and types that ApplySettings reads. Any
        /// exception is swallowed, so a failed save never reaches the connection event that
        /// triggered it.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                if (SettingsChanged != null)
                {
                    var dict = new PluginSettings();
                    dict.Add("JabberUser", panel.txtUser.Text);
                    dict.Add("JabberDomain", panel.txtDomain.Text);
                    dict.Add("JabberPassword", panel.txtPassword.Password);
                    dict.Add("JabberCustomConnection", panel.chkCustomConnection.IsChecked == true ? 1 : 0);
                    dict.Add("JabberHost", panel.txtHost.Text);
                    dict.Add("JabberPort", panel.txtPort.Text);
                    // The auto-connect flag is whatever IsAuthenticated reports at the moment of
                    // saving, not a separate user choice.
                    dict.Add("JabberAutoConnect", panel.IsAuthenticated ? 1 : 0);
                    SettingsChanged(this, new SettingsChangedEventArgs(dict));
                }
            }
            catch (Exception)
            {
                // Ignore settings dump exceptions
            }
        }

        private void OnJabberConnecting(object sender, EventArgs e)
        {
            SaveSettings();
        }

        private void OnJabberDisconnected(object sender, EventArgs e)
        {
            if (!IsUnloading)
            {
                SaveSettings();
            }
        }

        private void OnJabberAuthenticated(object sender, EventArgs e)
        {
            SaveSettings();
        }

        Color? _lastColor = null;
        /// <summary>
        /// LightChanged fires on every call, but analytics only fire when the colour differs from
        /// the last one. The first call always sends because _lastColor starts as null. For
        /// example, Red, Red, Green gives three light events and two analytics events.
        /// </summary>
        private void OnJabberStateChanged(object sender, System.Windows.Media.Color e) 
        {
            LightChanged(this, new LightChangeEventArgs(e));
            if (_lastColor == e) return;
            _lastColor = e;
            QuaveBex.analytics.AnalyticsClient.Instance.FireAndForgetSendEvent("/general/jabber", "jabber-state-changed", null);
        }

        private void OnJabberCallPattern(object sender, EventArgs e) 
        {
            // Every call pattern from the panel is reported as the fixed pattern pair 1001 and 0.
            this.PatternPlayed(this, new PatternPlayedEventArgs(1001, 0));
        }

        public event EventHandler SpecialCommandExecuted = delegate { };
        public event EventHandler RegisterShortcut = delegate { };
        public event EventHandler SettingsChanged = delegate { };
        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed;
    }

    /// <summary>
    /// NoChange is the zero value, so a default JabberStatusChange means NoChange.
    /// </summary>
    enum JabberStatusChange
    {
        NoChange = 0,
        Busy,
        Away,
        Available
    }
}
