/*
 * A WPF panel that shows a device ID and whether it is registered with Zapier, and passes user
 * actions and a polling tick on to its host. A dispatcher timer stays idle until Resume and raises
 * SerialMonitoringTick each time it fires. Setting Serial and IsDeviceConnectedToZapier updates
 * the text box and the status label. The three routed commands can always execute. Each one sends
 * an analytics event, then either opens a web page or raises HelpClicked or GenerateNewId.
 */
namespace PluginZapier
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using global::QuaveBex.analytics;
    using Newtonsoft.Json;
    
    public class ZapierStatusResponse
    {
        public bool success;
        /// <summary>
        /// Nullable, with null as the default, so a missing value stays distinct from false.
        /// </summary>
        public Boolean? deviceInZapier = null;
        public String actionType;
        public String actionData;
        public String customColor;
    }


    public partial class ZapierPanel: UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public static readonly RoutedUICommand ActGotoZapier = new RoutedUICommand();
        public static readonly RoutedUICommand ActHowItWorks = new RoutedUICommand();
        public static readonly RoutedUICommand ActGenerateId = new RoutedUICommand();

        DispatcherTimer dispatcherTimer;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler SerialMonitoringTick;
        public event EventHandler HelpClicked;
        public event EventHandler GenerateNewId;

        public ZapierPanel()
        {
            InitializeComponent();
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The timer starts disabled, so no ticks occur before Resume is called.
            dispatcherTimer.IsEnabled = false;
        }

        // This is the timer tick - use it to monitor the serial number
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // After the first tick the interval is set to four seconds. With Resume, the first
            // tick comes after one second and later ticks come every four seconds, until Pause
            // stops the timer.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 4);
            if (SerialMonitoringTick != null)
                SerialMonitoringTick(this, EventArgs.Empty);
        }

        public void Resume()
        {
            // Resume the serial number monitoring
            // but first set a short time out so we get a reading quickly
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            // Resume reapplies the one-second interval each time, so a later Resume again gives a
            // quick first reading.
            dispatcherTimer.Start();
        }

        public void Pause()
        {
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setter of Serial raises
        /// the event for "Serial".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private void GotoZapier_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void GotoZapier_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zapier", "zapier-goto-zapier");

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            // Shell execution lets the system open the address with its default handler instead of
            // treating it as a program path.
            processStartInfo.UseShellExecute = true;
            processStartInfo.FileName = @"https://zapier.com/apps/alvonix";
            Process.Start(processStartInfo);
        }

        private void HowItWorks_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HowItWorks_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zapier", "zapier-goto-help");
            // Forwards the command's original sender rather than this panel.
            HelpClicked?.Invoke(sender, EventArgs.Empty);
        }

        private void GenerateId_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void GenerateId_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/zapier", "zapier-generate-id");
            GenerateNewId?.Invoke(sender, EventArgs.Empty);
        }

        private string FSerial;
        public String Serial
        {
            get {  return FSerial; }
            set {
                FSerial = value;
                // The value "0" means no ID, so the box is cleared while Serial still returns "0".
                if (FSerial == "0")
                {
                    txtDeviceID.Text = "";
                }
                else
                {
                    // Only the display is lowercased: setting "AB12" shows "ab12", but the getter
                    // returns "AB12".
                    txtDeviceID.Text = FSerial.ToLower();
                }
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Write-only. A value of null leaves the label text as it was, but the change notification
        /// is still raised.
        /// </summary>
        public Boolean? IsDeviceConnectedToZapier
        {
            set
            {
                if (value == true)
                {
                    lbIsRegistered.Content = "Alvonix ID is registered with Zapier.";
                }
                else
                {
                    if (value == false)
                        lbIsRegistered.Content = "Alvonix ID is not registered with Zapier.";

                }
                NotifyPropertyChanged();
            }
        }

        private void txtDeviceID_GotMouseCapture(object sender, MouseEventArgs e)
        {
            txtDeviceID.SelectAll();
        }

        private void txtDeviceID_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking also selects the whole ID, matching the select-all on mouse capture
            // above.
            if (e.ChangedButton == MouseButton.Right)
                txtDeviceID.SelectAll();
        }
    }
}
