/*
 * Provides a settings panel that exposes login state, account email, error text, six status
 * brushes and two numeric text fields for binding, and passes user actions outward through events.
 * The button handlers and the login-state setter send analytics events, then raise Login or Logout
 * so a listener can do the actual sign-in work. Each brush setter notifies bindings and then
 * raises ColorChanged. Input filters reject typed non-digits, non-digit pastes and spaces. The
 * text-change handlers parse the rate-limit and app-count strings into integers and skip blank or
 * unparsable text.
 */
using QuaveBex.analytics;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PluginTeams
{
    /// <summary>
    /// Interaction logic for TeamsPanel.xaml
    /// </summary>
    public partial class TeamsPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by the login and logout button handlers after the click analytics event is sent;
        /// the panel itself performs no sign-in.
        /// </summary>
        public event EventHandler Login;
        public event EventHandler Logout;
        public event EventHandler ColorChanged;
        /// <summary>
        /// Carries the parsed rate-limit seconds and is raised only when the text converts to an
        /// Int32.
        /// </summary>
        public event EventHandler<int> RateLimitSecondsChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _loggedIn;
        /// <summary>
        /// Written only together with _loggedIn in the LoggedIn setter, and that setter compares
        /// new values against it.
        /// </summary>
        private bool _lastLoggedIn;
        private string _email = "";
        private string _error = "";
        /// <summary>
        /// These are the default status colors; red and yellow each serve two statuses until a
        /// setter replaces them.
        /// </summary>
        private SolidColorBrush _offlineBrush = new SolidColorBrush(Colors.Black);
        private SolidColorBrush _availableBrush = new SolidColorBrush(Colors.Lime);
        private SolidColorBrush _busyBrush = new SolidColorBrush(Colors.Red);
        private SolidColorBrush _doNotDisturbBrush = new SolidColorBrush(Colors.Red);
        private SolidColorBrush _beRightBackBrush = new SolidColorBrush(Colors.Yellow);
        private SolidColorBrush _awayBrush = new SolidColorBrush(Colors.Yellow);
        private Color _customColor;
        /// <summary>
        /// Held as text; SecondsTextChanged converts it to an int and skips blank values.
        /// </summary>
        private string _rateLimitSeconds = "1";

        public SolidColorBrush OfflineBrush
        {
            get
            {
                return _offlineBrush;
            }
            set
            {
                _offlineBrush = value;
                OnPropertyChanged();
                // ColorChanged carries no payload, so handlers must read the brush properties
                // themselves.
                OnColorChanged();
            }
        }

        public SolidColorBrush AvailableBrush
        {
            get
            {
                return _availableBrush;
            }
            set
            {
                _availableBrush = value;
                OnPropertyChanged();
                OnColorChanged();
            }
        }

        public SolidColorBrush BusyBrush
        {
            get
            {
                return _busyBrush;
            }
            set
            {
                _busyBrush = value;
                OnPropertyChanged();
                OnColorChanged();
            }
        }

        public SolidColorBrush DoNotDisturbBrush
        {
            get
            {
                return _doNotDisturbBrush;
            }
            set
            {
                _doNotDisturbBrush = value;
                OnPropertyChanged();
                OnColorChanged();
            }
        }

        public SolidColorBrush BeRightBackBrush
        {
            get
            {
                return _beRightBackBrush;
            }
            set
            {
                _beRightBackBrush = value;
                OnPropertyChanged();
                OnColorChanged();
            }
        }

        public SolidColorBrush AwayBrush
        {
            get
            {
                return _awayBrush;
            }
            set
            {
                _awayBrush = value;
                OnPropertyChanged();
                OnColorChanged();
            }
        }

        /// <summary>
        /// Unlike the brush properties, changing this raises no ColorChanged.
        /// </summary>
        public Color CustomColor
        {
            get
            {
                return _customColor;
            }
            set
            {
                _customColor = value;
                OnPropertyChanged();
            }
        }

        public bool LoggedIn
        {
            get
            {
                return _loggedIn;
            }
            set
            {
                // Setting the current value again does nothing, so there is no analytics event and
                // no notification; going from false to true sends the logged-in event once.
                if (_lastLoggedIn != value)
                {
                    _loggedIn = value;
                    _lastLoggedIn = value;
                    AnalyticsClient.Instance.FireAndForgetSendEvent("/general/microsoft-teams", value ? "microsoft-teams-logged-in" : "microsoft-teams-logged-out");
                    OnPropertyChanged();
                }
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
                OnPropertyChanged();
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
                // Any non-empty string counts as an error, whitespace included, and assigning an
                // empty string clears HasError.
                HasError = !_error.Equals("");
                OnPropertyChanged();
                // HasError has a private auto-setter with no notification of its own, so it is
                // announced here by name.
                OnPropertyChanged("HasError");
            }
        }

        public bool HasError { get; private set; }

        /// <summary>
        /// AppsTextChanged reads this string to derive SecondsPerApp; the property raises no change
        /// notification itself.
        /// </summary>
        public string OpenApps { get; set; } = "1";

        public string RateLimitSeconds
        {
            get
            {
                return _rateLimitSeconds;
            }
            set
            {
                _rateLimitSeconds = value;
                OnPropertyChanged();
            }
        }

        public int SecondsPerApp { get; private set; } = 1;

        public TeamsPanel()
        {
            // The handler is registered on the panel before the XAML loads, and because the
            // pasting event bubbles, pastes into child text boxes reach PasteDigitValidation.
            DataObject.AddPastingHandler(this, PasteDigitValidation);
            InitializeComponent();
        }

        private void LoginClicked(object sender, RoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/microsoft-teams", "microsoft-teams-login-click");
            Login?.Invoke(this, EventArgs.Empty);
        }

        private void LogoutClicked(object sender, RoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/microsoft-teams", "microsoft-teams-logout-click");
            Logout?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void DigitValidation(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;

            // Marking the input handled drops the whole composition, so a single bad character
            // rejects all of it.
            if (text.Any(c => !Char.IsDigit(c)))
            {
                e.Handled = true;
            }
        }

        private void PasteDigitValidation(object sender, DataObjectPastingEventArgs e)
        {
            // A paste with no string data is cancelled, and so is a null string or one with any
            // non-digit; "42" passes, while "4 2" is cancelled.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));

                if (text == null || text.Any(c => !Char.IsDigit(c)))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void RejectSpaces(object sender, KeyEventArgs e)
        {
            // Marking Space handled keeps it from being inserted.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void OnColorChanged()
        {
            ColorChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SecondsTextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank text raises nothing, so listeners keep the last value reported to them.
            if (String.IsNullOrWhiteSpace(RateLimitSeconds))
            {
                return;
            }

            // Text that Convert.ToInt32 rejects, such as a value beyond Int32 range, is swallowed
            // and no event is raised; "5" raises RateLimitSecondsChanged with 5.
            try
            {
                int seconds = Convert.ToInt32(RateLimitSeconds);
                RateLimitSecondsChanged?.Invoke(this, seconds);
            }
            catch { }
        }

        private void AppsTextChanged(object sender, TextChangedEventArgs e)
        {
            if (String.IsNullOrWhiteSpace(OpenApps))
            {
                return;
            }

            try
            {
                // This allows 1.1 seconds per 50 apps, rounded up, with a minimum of 1. "120"
                // gives 2.4, times 1.1 is 2.64, ceiling 3; "10" gives 0.22, ceiling 1; "0" gives
                // 0, raised to 1.
                double seconds = Math.Max(Math.Ceiling((Convert.ToInt32(OpenApps) / 50.0) * 1.1), 1);
                SecondsPerApp = (int)seconds;
                // If parsing fails, SecondsPerApp keeps its previous value and no notification is
                // raised.
                OnPropertyChanged("SecondsPerApp");
            }
            catch { }
        }
    }
}
