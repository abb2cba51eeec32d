/*
 * Connects the pipe server to the host's plugin interface. Load creates the panel and a PipeServer
 * and subscribes to its events, and Unload reverses this. Start and Pause decide whether incoming
 * colors are forwarded. A color is passed to the host as LightChanged on the WPF application
 * dispatcher. Connection events set the panel's Connected flag and send analytics events.
 */
using System;
using System.Windows;
using System.Windows.Media;
using QuaveBex.PluginContracts;
using QuaveBex.analytics;

namespace PluginSmartButton
{
    public class PluginSmartButton : IPlugin
    {
        public string Name { get { return "Smart Button"; } }
        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed = (_, __) => { };
        public event EventHandler SpecialCommandExecuted;
        public event EventHandler SettingsChanged;
        public event EventHandler RegisterShortcut;

        private SmartButtonPanel _panel;
        private PipeServer _pipeServer;
        private bool _running;

        public void Start()
        {
            _running = true;

            // On Start the host is told to show black at once. Dispatcher.Invoke runs the handler
            // on the UI thread and blocks until it finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LightChanged?.Invoke(this, new LightChangeEventArgs(Colors.Black));
            });
        }

        public void Pause()
        {
            _running = false;
        }

        public void Unload()
        {
            _panel = null;

            // The server is stopped as well, so a later Load can open the pipe again.
            if (_pipeServer != null) 
            {
                // The handlers are removed before Close, so nothing raised by the server's
                // background loop reaches this plugin after Unload.
                _pipeServer.ColorSet -= OnColorSet;
                _pipeServer.Connected -= OnPipeServerConnected;
                _pipeServer.Disconnected -= OnPipeServerDisconnected;
                _pipeServer.Close();
                _pipeServer = null;
            }
        }

        public bool Load(PluginSettings settings)
        {
            _panel = new SmartButtonPanel();
            // Creating the server opens the pipe and starts listening straight away, even before
            // Start is called.
            _pipeServer = new PipeServer();

            _pipeServer.ColorSet += OnColorSet;
            _pipeServer.Connected += OnPipeServerConnected;
            _pipeServer.Disconnected += OnPipeServerDisconnected;            

            return true;
        }

        private void OnPipeServerConnected(object sender, EventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/smart-button", "smart-button-app-connected");

            // _panel is null after Unload, so late events are ignored.
            if (_panel != null)
            {
                _panel.Connected = true;
            }
        }

        private void OnPipeServerDisconnected(object sender, EventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/smart-button", "smart-button-app-disconnected");

            if (_panel != null)
            {
                _panel.Connected = false;
            }
        }

        private void OnColorSet(object sender, Color e)
        {
            // Colors that arrive while paused are dropped, not queued, and the pipe connection
            // stays open.
            if (!_running)
            {
                return;
            }

            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/smart-button", "smart-button-color-changed");

            Application.Current.Dispatcher.Invoke(() =>
            {
                LightChanged?.Invoke(this, new LightChangeEventArgs(e));
            });
        }

        public void DeviceConnected()
        {

        }

        public void DeviceDisconnected()
        {

        }

        public void SerialChanged(PluginSerialData serialData)
        {
            
        }

        public void SetCustomColor(Color customColor)
        {
            
        }

        public void MuteButtonStateChanged(bool down)
        {
            
        }

        public FrameworkElement Gui()
        {
            // Returns null before Load and after Unload.
            return _panel;
        }
    }
}
