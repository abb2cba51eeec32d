/*
 * Backs a WPF panel for a Zoom integration. It exposes bindable login state, an error message, the
 * user's email and status, and one brush per presence state, and each setter raises
 * PropertyChanged so XAML bindings refresh. The button handlers send an analytics event. The login
 * and logout handlers then raise Login or Logout, and the third opens the marketplace page in the
 * default browser. Brush setters also raise ColorChanged so listeners can redraw status colours.
 * The panel does no authentication itself; its properties are set from outside.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IdentityModel;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using QuaveBex.analytics;
using Microsoft.Extensions.Logging;
using Microsoft.IO;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using QuaveBex.PluginContracts;
using Serilog;
using Serilog.Extensions.Logging;
using Websocket.Client;

namespace PluginZoom
{
    /// <summary>
    ///     Interaction logic for ZoomPanel.xaml
    /// </summary>
    public partial class ZoomPanel : UserControl, INotifyPropertyChanged
    {

        private string _error;
        private bool _hasError;
        /// <summary>
        /// Mirrors the last value the LoggedIn setter accepted. The setter compares against it to
        /// drop repeated sets, so each change of state sends exactly one analytics event.
        /// </summary>
        private bool _lastLoggedIn;
        private bool _loggedIn;
        private bool _loginLoading;
        private string _email;
        private string _status;

        /// <summary>
        /// Default presence colours, used until a setter replaces them.
        /// </summary>
        private SolidColorBrush _offlineBrush = new SolidColorBrush(Colors.Black);
        private SolidColorBrush _availableBrush = new SolidColorBrush(Colors.Lime);
        private SolidColorBrush _awayBrush = new SolidColorBrush(Colors.Yellow);
        private SolidColorBrush _busyBrush = new SolidColorBrush(Colors.Red);
        private SolidColorBrush _doNotDisturbBrush = new SolidColorBrush(Colors.Magenta);
        private SolidColorBrush _outOfOfficeBrush = new SolidColorBrush(Colors.Blue);

        /// <summary>
        /// These four states all start as cyan but are separate brushes, so each can be recoloured
        /// on its own.
        /// </summary>
        private SolidColorBrush _inAMeetingBrush = new SolidColorBrush(Colors.Cyan);
        private SolidColorBrush _inACallBrush = new SolidColorBrush(Colors.Cyan);
        private SolidColorBrush _inACalendarEventBrush = new SolidColorBrush(Colors.Cyan);
        private SolidColorBrush _presentingBrush = new SolidColorBrush(Colors.Cyan);

        public string Error
        {
            get => _error;
            set
            {
                _error = value;
                // HasError follows Error. Setting Error to null clears it, and any non-null
                // string, even an empty one, sets it. HasError raises its own change notification
                // before Error's.
                HasError = _error != null;
                OnPropertyChanged();
            }
        }

        public bool HasError
        {
            get => _hasError;
            set
            {
                _hasError = value;
                OnPropertyChanged();
            }
        }

        public bool LoggedIn
        {
            get => _loggedIn;
            set
            {
                // A repeated set of the same value returns here with no field write, no event and
                // no notification. For example, setting true twice fires "zoom-logged-in" once.
                if (_lastLoggedIn == value)
                {
                    return;
                }
                _loggedIn = value;
                _lastLoggedIn = value;
                AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zoom", value ? "zoom-logged-in" : "zoom-logged-out");
                OnPropertyChanged();
            }
        }

        public bool LoginLoading
        {
            get => _loginLoading;
            set
            {
                _loginLoading = value;
                OnPropertyChanged();
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                OnPropertyChanged();
            }
        }

        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        public SolidColorBrush OfflineBrush
        {
            get => _offlineBrush;
            set
            {
                _offlineBrush = value;
                OnPropertyChanged();
                // ColorChanged fires after PropertyChanged. It also fires when the same brush is
                // assigned again, because no equality check is made; every brush setter below
                // works the same way.
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush AvailableBrush
        {
            get => _availableBrush;
            set
            {
                _availableBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush AwayBrush
        {
            get => _awayBrush;
            set
            {
                _awayBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush BusyBrush
        {
            get => _busyBrush;
            set
            {
                _busyBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush DoNotDisturbBrush
        {
            get => _doNotDisturbBrush;
            set
            {
                _doNotDisturbBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush OutOfOfficeBrush
        {
            get => _outOfOfficeBrush;
            set
            {
                _outOfOfficeBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush InAMeetingBrush
        {
            get => _inAMeetingBrush;
            set
            {
                _inAMeetingBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush InACallBrush
        {
            get => _inACallBrush;
            set
            {
                _inACallBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush InACalendarEventBrush
        {
            get => _inACalendarEventBrush;
            set
            {
                _inACalendarEventBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SolidColorBrush PresentingBrush
        {
            get => _presentingBrush;
            set
            {
                _presentingBrush = value;
                OnPropertyChanged();
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Unlike the brushes, CustomColor raises only PropertyChanged and not ColorChanged.
        /// </summary>
        private Color _customColor;

        public Color CustomColor
        {
            get => _customColor;
            set
            {
                _customColor = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler Login;
        public event EventHandler Logout;
        public event EventHandler ColorChanged;

        public ZoomPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so each setter
        /// notifies for itself without a string literal.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void GotoZoomClicked(object sender, RoutedEventArgs routedEventArgs)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zoom", "zoom-goto-zoom");
            // UseShellExecute = true makes Process.Start hand the URL to the shell, which opens it
            // in the default browser. Without it, .NET Core and later try to run the URL as an
            // executable.
            Process.Start(new ProcessStartInfo("https://marketplace.zoom.us/apps/YOUR_ZOOM_MARKETPLACE_APP_ID")
                { UseShellExecute = true });
        }

        private void LoginClicked(object sender, RoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zoom", "zoom-login-clicked");
            // With no subscriber this does nothing, but the analytics event has already been sent
            // either way.
            Login?.Invoke(this, EventArgs.Empty);
        }

        private void LogoutClicked(object sender, RoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zoom", "zoom-logout-clicked");
            Logout?.Invoke(this, EventArgs.Empty);
        }
    }
}
