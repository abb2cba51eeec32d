/*
 * A WPF panel that signs into an XMPP account through JabberNet on a BackgroundWorker and turns
 * presence and call state into a light color. The UI thread starts a session by setting
 * IsConnectionActive. The worker then connects and checks the static done event every 500 ms,
 * sending any pending presence change, until Disconnect, Unload or an error sets done. JabberNet
 * callbacks write static flags and lastPresence, which a 200 ms DispatcherTimer reads on the UI
 * thread to switch panels, compute the color and raise events. Call state also comes from a named
 * memory-mapped file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using JabberNet.jabber;
using JabberNet.jabber.client;
using JabberNet.jabber.protocol.client;
using JabberNet.bedrock;
using JabberNet.jabber.connection;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Input;
using System.IO;
using System.IO.MemoryMappedFiles;
using JabberNet;

namespace PluginJabber
{
    /// <summary>
    /// Interaction logic for JabberPanel.xaml
    /// </summary>
    public partial class JabberPanel : UserControl
    {
        #region vars
        /// <summary>
        /// Default XMPP client port. StartConnecting sets it again, either to this value or to a
        /// parsed custom port, before each session.
        /// </summary>
        int JabberPort = 5222;

        public static readonly RoutedUICommand ActConnect = new RoutedUICommand();
        public static readonly RoutedUICommand ActDisconnect = new RoutedUICommand();

        BackgroundWorker bgw;

        /// <summary>
        /// Last show or type value seen for the account's own bare JID. It is static, so every
        /// panel instance shares it, and GetJabberStatus reads it.
        /// </summary>
        public static string lastPresence;
        /// <summary>
        /// Set by j_OnPresence; true only when show is "away" and the status text is "on the
        /// phone".
        /// </summary>
        public bool isInCall = false;
        /// <summary>
        /// Refreshed on every timer tick from the memory mapping; true for "incall" or "incoming".
        /// </summary>
        public bool isInCallViaPlugin;
        /// <summary>
        /// Signals the loop in bgw_DoWork to stop. StartConnecting resets it, and Disconnect,
        /// Unload and j_OnError set it.
        /// </summary>
        static ManualResetEvent done = new ManualResetEvent(false);

        /// <summary>
        /// Color the yellow light reports through ShowSelectedLight in place of its fill color.
        /// </summary>
        static Color YellowAdjusted = Color.FromRgb(255, 150, 0);
        /// <summary>
        /// Currently selected SelectableLight, compared by reference against the four ellipses.
        /// </summary>
        object FActiveColorEllipse;

        /// <summary>
        /// Pending presence change for the worker loop; reset to NoChange once it has been sent.
        /// </summary>
        static JabberStatusChange lightChangeWanted = JabberStatusChange.NoChange;
        /// <summary>
        /// Last manual choice, kept after sending. Away here forces yellow in GetJabberStatus until
        /// Auto is chosen.
        /// </summary>
        static JabberStatusChange lastLightChangeWanted = JabberStatusChange.NoChange;
        public event EventHandler<Color> JabberStateChanged;
        public event EventHandler JabberCallPattern;
        public event EventHandler JabberConnecting;
        public event EventHandler JabberAuthenticated;
        public event EventHandler JabberDisconnected;

        public DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Time the call pattern was last raised. It starts at DateTime.MinValue, so the first
        /// in-call tick fires at once.
        /// </summary>
        DateTime lastCheck;
        /// <summary>
        /// Previous inCall value, so analytics events fire only when the call state changes.
        /// </summary>
        bool _lastInCall = false;
        bool FIsConnectionActive;

        string JabberUser;
        string JabberDomain;
        string JabberPassword;
        string JabberHost;

        /// <summary>
        /// Set true by j_OnAuthenticate. UpdateStatus sets it back to null after switching panels,
        /// so null means the switch was already done.
        /// </summary>
        static bool? JabberIsConnected = null;
        static bool? JabberIsAuthenticated = null;

        /// <summary>
        /// Makes JabberAuthenticated fire once per connection; StartConnecting resets it.
        /// </summary>
        static bool raisedAuthenticated = false;
        /// <summary>
        /// Error text from j_OnError, shown in lbError when the worker finishes.
        /// </summary>
        static string lastError;
        #endregion





        public JabberPanel()
        {
            InitializeComponent();

            // The yellow light reports (255,150,0) through ShowSelectedLight, while its fill comes
            // from the markup.
            ellipseYellow.SendBrush = new SolidColorBrush(YellowAdjusted);

            // Auto is selected at start, so the color follows presence until the user picks a
            // light.
            ShowSelectedLight(ellipseAuto);

            // Ticks every 200 ms on the UI thread; each tick reads the mapping and then updates
            // the status.
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200); // 200
            dispatcherTimer.IsEnabled = true;
        }


        public void UpdateStatus()
        {
            // Does nothing while the host has the panel marked as not running.
            if (!IsRunning)
                return;

            // The first tick after authentication swaps the connecting panel for the light
            // controls. Setting the flag to null keeps this from happening again.
            if (JabberIsConnected != null && (bool)JabberIsConnected)
            {
                JabberIsConnected = null;
                panelJabberCredentials.Visibility = System.Windows.Visibility.Collapsed;
                panelJabberConnecting.Visibility = System.Windows.Visibility.Collapsed;
                panelLuxControl.Visibility = System.Windows.Visibility.Visible;
            }
            bool inCall;

            // Black stands for no known status. Without an active connection, only inCall is taken
            // from GetJabberStatus and col stays black.
            Color col = Color.FromRgb(0, 0, 0);
            if (IsConnectionActive)
                col = GetJabberStatus(out inCall);
            else
                GetJabberStatus(out inCall);

            if (_lastInCall != inCall)
            {
                _lastInCall = inCall;
                // Sends one analytics event for each change in call state, either a start or an
                // end.
                QuaveBex.analytics.AnalyticsClient.Instance.FireAndForgetSendEvent("/general/jabber", _lastInCall ? "jabber-call-started" : "jabber-call-ended");
            }

            if (inCall)
            {
                // Limits the call pattern to one event every 3 s. For example, if it fires at t=0
                // s, ticks from 0.2 to 2.8 s are skipped and the tick at 3.0 s fires again.
                if (lastCheck <= DateTime.Now.AddSeconds(-3))
                {
                    lastCheck = DateTime.Now;
                    RaiseJabberCallPattern();
                }
            }

            if (IsConnectionActive)
            {
                // With a connection, a black result is passed on only while Auto is selected, so a
                // manual light is not blanked while presence is unknown.
                if (FActiveColorEllipse == ellipseAuto || col != Color.FromRgb(0, 0, 0))
                    RaiseJabberStateChanged(col);
            }

            // Without a connection, the color sent is always black.
            if (!IsConnectionActive)
                RaiseJabberStateChanged(col);

            // Puts a manual choice back to Auto once presence reports a different known color. For
            // example, with Red selected and presence "available", col is green and Auto is
            // selected. A black result never resets the choice.
            if (FActiveColorEllipse == ellipseRed && col != Color.FromRgb(255, 0, 0) && col != Color.FromRgb(0, 0, 0))
                this.ShowSelectedLight(ellipseAuto);
            else if (FActiveColorEllipse == ellipseYellow && col != Color.FromRgb(255, 255, 0) && col != Color.FromRgb(0, 0, 0))
                this.ShowSelectedLight(ellipseAuto);
            else if (FActiveColorEllipse == ellipseGreen && col != Color.FromRgb(0, 255, 0) && col != Color.FromRgb(0, 0, 0))
                this.ShowSelectedLight(ellipseAuto);
        }

        // read status from plugin isInCall
        private void readCallStatusFromPlugin()
        {
            if (!IsRunning)  // detect when in the plugin avtive tab 
            {
                isInCallViaPlugin = false;
                return;
            }

            try
            { 
                // Reads 20 bytes, which is up to 10 UTF-16 characters, from the start of the
                // mapping.
                byte[] mmfValStrBytes = new byte[20];

                using (var mmf = MemoryMappedFile.OpenExisting("JabberAlvonixState", MemoryMappedFileRights.Read))
                using (var accessor = mmf.CreateViewAccessor(0, 20, MemoryMappedFileAccess.Read))
                {
                    accessor.ReadArray(0, mmfValStrBytes, 0, 20);
                }
                // Decodes the bytes as UTF-16 and cuts the text at the first null. For example,
                // "incall" fills 12 bytes, and the zero bytes after it are removed.
                var mmfval = System.Text.Encoding.Unicode.GetString(mmfValStrBytes);
                int nullCharIndex = mmfval.IndexOf('\0');

                if (nullCharIndex >= 0)
                {
                    mmfval = mmfval.Remove(nullCharIndex);
                }

                if (mmfval == "incall" || mmfval == "incoming")
                {
                    isInCallViaPlugin = true;
                }
                else
                {
                    isInCallViaPlugin = false;
                }
            }
            catch (FileNotFoundException)
            {
                // A missing mapping counts as not in a call.
                isInCallViaPlugin = false;
            }
            catch
            {
                // Any other read or decode failure also counts as not in a call.
                isInCallViaPlugin = false;
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The mapping is read before UpdateStatus, so the same tick uses the fresh call state.
            readCallStatusFromPlugin();

            UpdateStatus();
            // The callback only sets static flags; the event itself is raised here from the timer,
            // once per connection.
            if (!raisedAuthenticated && JabberIsAuthenticated != null && (bool)JabberIsAuthenticated)
            {
                raisedAuthenticated = true;
                RaiseJabberAuthenticated();
            }
        }

        #region events
        /// <summary>
        /// Passes the color as the event argument; does nothing when there are no subscribers.
        /// </summary>
        void RaiseJabberStateChanged(Color col)
        {
            if (JabberStateChanged != null)
                JabberStateChanged(this, col);
        }

        void RaiseJabberCallPattern()
        {
            if (JabberCallPattern != null)
                JabberCallPattern(this, EventArgs.Empty);
        }

        void RaiseJabberConnecting()
        {
            if (JabberConnecting != null)
                JabberConnecting(this, EventArgs.Empty);
        }

        void RaiseJabberAuthenticated()
        {
            if (JabberAuthenticated != null)
                JabberAuthenticated(this, EventArgs.Empty);
        }

        void RaiseJabberDisconnected()
        {
            if (JabberDisconnected != null)
                JabberDisconnected(this, EventArgs.Empty);
        }
        #endregion

        #region Alvonix actions, etc

        /// <summary>
        /// Handles a click on a light. The chosen color is queued as a presence change, announced
        /// at once, and polling pauses for 3 s. Choosing Auto sends nothing and only clears the
        /// Away override used by GetJabberStatus.
        /// </summary>
        private void SelectableLight_WasSelected(object sender, EventArgs e)
        {
            this.ShowSelectedLight(sender);
            if (FActiveColorEllipse == this.ellipseGreen)
            {
                this.SetJabberStatus("green");
                RaiseJabberStateChanged(Color.FromRgb(0, 255, 0));
                // Pausing polling keeps UpdateStatus from comparing against the old presence
                // before the new one comes back from the server.
                DelayTimer();
            }
            if (FActiveColorEllipse == this.ellipseYellow)
            {
                this.SetJabberStatus("yellow");
                RaiseJabberStateChanged(Color.FromRgb(255, 255, 0));
                DelayTimer();
            }
            if (FActiveColorEllipse == this.ellipseRed)
            {
                this.SetJabberStatus("red");
                RaiseJabberStateChanged(Color.FromRgb(255, 0, 0));
                DelayTimer();
            }
            else if (FActiveColorEllipse == this.ellipseAuto)
                lastLightChangeWanted = JabberStatusChange.NoChange;
        }

        /// <summary>
        /// Selects the light if it is not already selected, then returns its color: the SendBrush
        /// color when one is set, otherwise the FillBrush color, e.g. (255,150,0) for yellow. Both
        /// brushes must be SolidColorBrush, or the cast throws.
        /// </summary>
        public Color ShowSelectedLight(object sender)
        {
            if (sender != FActiveColorEllipse)
                this.SetSelectedSelectableLight((QuaveBex.SelectableLight)sender);
            SolidColorBrush selectable = (SolidColorBrush)((QuaveBex.SelectableLight)FActiveColorEllipse).SendBrush;
            var colfill = (SolidColorBrush)((QuaveBex.SelectableLight)FActiveColorEllipse).FillBrush;
            return (selectable != null ? selectable.Color : colfill.Color);
        }

        /// <summary>
        /// Stops the 200 ms timer and starts it again from a one-shot 3 s timer.
        /// </summary>
        private void DelayTimer()
        {
            dispatcherTimer.Stop();
            System.Windows.Threading.DispatcherTimer tempTimer = new System.Windows.Threading.DispatcherTimer();
            tempTimer.Interval = TimeSpan.FromSeconds(3); // 3 seconds
            tempTimer.Tick += (_sender, _args) =>
            {
                tempTimer.Stop();
                dispatcherTimer.Start();
            };
            tempTimer.Start();
        }

        /// <summary>
        /// Clears Selected on the old light before setting it on the new one, so only one light
        /// stays marked.
        /// </summary>
        private void SetSelectedSelectableLight(QuaveBex.SelectableLight newSelection)
        {
            if (this.FActiveColorEllipse == newSelection)
                return;
            if (this.FActiveColorEllipse != null)
                ((QuaveBex.SelectableLight)this.FActiveColorEllipse).Selected = false;
            this.FActiveColorEllipse = newSelection;
            ((QuaveBex.SelectableLight)this.FActiveColorEllipse).Selected = true;
        }
        #endregion

        #region Jabber number crunching

        /// <summary>
        /// Maps call and presence state to a color. With a connection, a call comes first (red),
        /// then a pending Away choice (yellow), then presence: available or chat is green, dnd is
        /// red, away or xa is yellow, and anything else, such as unavailable, stays black. Without
        /// a connection, only a call reported through the mapping counts.
        /// </summary>
        private Color GetJabberStatus(out bool inCall)
        {
            Color col = Color.FromRgb(0, 0, 0);
            inCall = false;

            if (IsConnectionActive)  // if presence taken via the new Jabber plugin
            {
                if (isInCall || isInCallViaPlugin)
                {
                    inCall = true;
                    col = Colors.Red;
                }
                else
                {
                    if (lastLightChangeWanted == JabberStatusChange.Away)
                    {
                        col = Color.FromRgb(255, 255, 0);
                    }
                    else if (lastPresence == "available" || lastPresence == "chat")
                    {
                        col = Color.FromRgb(0, 255, 0);
                    }
                    else if (lastPresence == "dnd")
                    {
                        col = Color.FromRgb(255, 0, 0);
                    }
                    else if (lastPresence == "away" || lastPresence == "xa")
                    {
                        col = Color.FromRgb(255, 255, 0);
                    }
                }
            }
            else // No other connection active but call status from plugin
            {
                if (isInCallViaPlugin)
                {
                    inCall = true;
                    col = Colors.Red;
                }
            }

            return col;

        }

        /// <summary>
        /// Turns a light name into a pending change for the worker loop; unknown names give
        /// NoChange. lastLightChangeWanted keeps the value after the worker clears
        /// lightChangeWanted.
        /// </summary>
        private void SetJabberStatus(string status)
        {
            switch (status)
            {
                case "green":
                    lightChangeWanted = JabberStatusChange.Available;
                    break;
                case "yellow":
                    lightChangeWanted = JabberStatusChange.Away;
                    break;
                case "red":
                    lightChangeWanted = JabberStatusChange.Busy;
                    break;
                default:
                    lightChangeWanted = JabberStatusChange.NoChange;
                    break;
            }

            lastLightChangeWanted = lightChangeWanted;
        }
        #endregion

        #region UI commands & JabberNet handlers

        private void Connect_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        private void Connect_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.StartConnecting();
        }

        /// <summary>
        /// Resets the per-session state, reads the credentials from the form, and then starts the
        /// worker by setting IsConnectionActive. done must be reset first, or the new loop would
        /// end at its first wait.
        /// </summary>
        public void StartConnecting()
        {
            JabberIsConnected = false;
            JabberIsAuthenticated = false;
            raisedAuthenticated = false;
            lightChangeWanted = JabberStatusChange.NoChange;
            done.Reset();
            lbError.Text = "";
            lastError = "";
            panelJabberCredentials.Visibility = System.Windows.Visibility.Collapsed;
            panelLuxControl.Visibility = System.Windows.Visibility.Collapsed;
            panelJabberConnecting.Visibility = System.Windows.Visibility.Visible;
            JabberUser = txtUser.Text;
            JabberDomain = txtDomain.Text;
            JabberPassword = txtPassword.Password;
            // A custom port that fails to parse, e.g. "abc", falls back to 5222. An empty host
            // makes bgw_DoWork leave NetworkHost unset.
            if (chkCustomConnection.IsChecked.GetValueOrDefault())
            {
                JabberHost = txtHost.Text;
                if (!int.TryParse(txtPort.Text, out JabberPort))
                    JabberPort = 5222;
            }

            else
            {
                JabberHost = "";
                JabberPort = 5222;
            }

            // Starts a worker only if none exists; see the setter.
            IsConnectionActive = true;
            RaiseJabberConnecting();

        }

        private void Disconnect_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Disconnect_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Ends the worker loop within one 500 ms wait; the UI is then reset in
            // backgroundWorker1_RunWorkerCompleted.
            done.Set();
        }

        private void HowItWorks_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Only presence for the account's own bare JID counts. Show takes priority over type. An
        /// empty show with type available or unavailable stores the type name, and other types
        /// leave lastPresence unchanged.
        /// </summary>
        private void j_OnPresence(object sender, Presence pres)
        {
            var j = (JabberClient)sender;
            if (pres.From.BareJID.ToString() == j.JID.BareJID.ToString())
            {
                if (pres.Show != null && pres.Show != "")
                    lastPresence = pres.Show;
                else if (pres.Type == PresenceType.available || pres.Type == PresenceType.unavailable)
                    lastPresence = pres.Type.ToString();
                // A call is recognised only from this exact pair of show and status values.
                isInCall = pres.Show == "away" && pres.Status == "on the phone";
            }

        }

        // JabberNet Invalid certificates error handler
        private bool j_OnInvalidCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the certificate only when SSL validation found no errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        static void j_OnWriteText(object sender, string txt)
        {
            if (txt == " ")
                return;
        }

        static void j_OnReadText(object sender, string txt)
        {
            if (txt == " ")
                return;
        }

        /// <summary>
        /// Sets the static flags that the timer reads, then publishes invisible presence with
        /// priority -1.
        /// </summary>
        static void j_OnAuthenticate(object sender)
        {
            JabberIsConnected = true;
            JabberIsAuthenticated = true;
            ((JabberClient)sender).Presence(PresenceType.invisible, "", "", -1);

        }

        static void j_OnError(object sender, Exception ex)
        {
            // Messages that start with "<" are replaced by a generic text. Setting done ends the
            // session, so any reported error disconnects.
            lastError = ex.Message.Trim();
            if (lastError.StartsWith("<"))
                lastError = "Connection Error";
            done.Set();
        }

        #endregion

        #region Jabber Requests

        /// <summary>
        /// Runs on a worker thread for the whole session. It connects with automatic presence and
        /// roster turned off, then wakes every 500 ms to send a pending presence change once
        /// authenticated. When done is set, it leaves the loop and closes the client.
        /// </summary>
        private void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // create a jabber client
            JabberClient j = new JabberClient();
            j.User = JabberUser;
            j.Server = JabberDomain;
            j.Password = JabberPassword;
            if (JabberHost != "")
                j.NetworkHost = JabberHost;
            j.Port = JabberPort;
            j.AutoPresence = false;
            j.AutoRoster = false;
            j.AutoReconnect = 5f;

            j.OnError += new ExceptionHandler(j_OnError);
            j.OnAuthenticate += new ObjectHandler(j_OnAuthenticate);

            j.OnPresence += new PresenceHandler(j_OnPresence);

            j.OnInvalidCertificate += j_OnInvalidCertificate;
            // connect
            j.Connect();

            bool lastDone = false;
            while (!lastDone)
            {
                // WaitOne returns true when done is set, which ends the loop; a timeout returns
                // false and leads to a check for pending changes.
                lastDone = done.WaitOne(500);
                if (!lastDone)
                {
                    // Changes queued before authentication wait here until it succeeds. Each send
                    // uses a show value that j_OnPresence and GetJabberStatus map back to the same
                    // color: available is green, xa is yellow, dnd is red.
                    if (JabberIsAuthenticated != null && (bool)JabberIsAuthenticated && lightChangeWanted != JabberStatusChange.NoChange)
                        switch (lightChangeWanted)
                        {
                            case JabberStatusChange.Available:
                                j.Presence(PresenceType.available, "I'm available", "available", 0);
                                lightChangeWanted = JabberStatusChange.NoChange;
                                break;
                            case JabberStatusChange.Away:
                                j.Presence(PresenceType.available, "I've been away since " + DateTime.Now.ToString("t"), "xa", 0);
                                lightChangeWanted = JabberStatusChange.NoChange;
                                break;
                            case JabberStatusChange.Busy:
                                j.Presence(PresenceType.available, "Do Not Disturb", "dnd", 0);
                                lightChangeWanted = JabberStatusChange.NoChange;
                                break;
                        }
                }
            }
            j.Close();


        }

        /// <summary>
        /// Runs after the loop ends: shows the credential form with the last error and clears the
        /// session state. bgw becomes null, so the next IsConnectionActive = true starts a new
        /// worker.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            panelLuxControl.Visibility = System.Windows.Visibility.Collapsed;
            panelJabberConnecting.Visibility = System.Windows.Visibility.Collapsed;
            panelJabberCredentials.Visibility = System.Windows.Visibility.Visible;
            bgw = null;
            lbError.Text = lastError;
            IsConnectionActive = false;
            JabberIsConnected = false;
            JabberIsAuthenticated = false;
            RaiseJabberDisconnected();

        }

        #endregion





        /// <summary>
        /// Ends any running session by releasing the worker loop.
        /// </summary>
        public void Unload()
        {
            done.Set();
        }

        #region properties

        /// <summary>
        /// Setting true starts a BackgroundWorker when none exists. Setting false only changes the
        /// flag; a running session goes on until done is set.
        /// </summary>
        public bool IsConnectionActive
        {
            get
            {
                return FIsConnectionActive;
            }
            set
            {
                FIsConnectionActive = value;
                if (FIsConnectionActive && bgw == null)
                {
                    this.bgw = new BackgroundWorker();
                    this.bgw.DoWork += new DoWorkEventHandler(this.bgw_DoWork);
                    this.bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
                    this.bgw.WorkerReportsProgress = false;
                    this.bgw.WorkerSupportsCancellation = false;

                    // Kick off the asynchronous operation. When it completes the
                    // backgroundWorker1_RunWorkerCompleted function will run (through the event).
                    this.bgw.RunWorkerAsync();

                }
            }
        }


        /// <summary>
        /// Set by the host. While it is false, UpdateStatus does nothing and the mapping reads as
        /// not in a call.
        /// </summary>
        public bool IsRunning { get; set; }
        /// <summary>
        /// True from j_OnAuthenticate until the worker completes or a new connection starts.
        /// </summary>
        public bool IsAuthenticated { get { return JabberIsAuthenticated != null && (bool)JabberIsAuthenticated; } }

        #endregion









        /// <summary>
        /// Enables or disables the host and port fields to match the checkbox's current state, so
        /// the same handler gives the right result when the box is checked or cleared.
        /// </summary>
        private void chkCustomConnection_Checked(object sender, RoutedEventArgs e)
        {
            if (chkCustomConnection.IsChecked.GetValueOrDefault())
            {
                wrapPanelHost.IsEnabled = true;
                wrapPanelPort.IsEnabled = true;
            }
            else
            {
                wrapPanelHost.IsEnabled = false;
                wrapPanelPort.IsEnabled = false;
            }
        }

    }
}
