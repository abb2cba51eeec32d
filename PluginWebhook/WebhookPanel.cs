/*
 * Shows a device's webhook id as text and as a QR code, polls through a timer and relays button
 * commands to its host through events. Setting Serial updates the text box and rebuilds the QR
 * image, whose JSON payload comes from QrCodeData. The host calls Resume and Pause to control
 * polling, handles SerialMonitoringTick by querying status, and writes the result back through
 * Serial and IsDeviceConnectedToWebhook.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using QuaveBex.analytics;
using QRCoder;
using Newtonsoft.Json;

namespace PluginWebhook
{
    /// <summary>
    /// Json.NET serializes this object into the text that CreateQrCode encodes.
    /// </summary>
    internal class QrCodeData
    {
        /// <summary>
        /// The QR payload is this JSON object, e.g. {"AlvonixWebhookId":"abc123"}.
        /// </summary>
        [JsonProperty("AlvonixWebhookId", Required = Required.Always)]
        public string Id { get; set; }
    }

    public partial class WebhookPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Created disabled with no interval, so no tick fires until Resume sets one and starts it;
        /// ticks run on the UI thread.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        private string FSerial;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised on every timer tick so the host can poll and push fresh values back into Serial.
        /// </summary>
        public event EventHandler SerialMonitoringTick = null;
        public event EventHandler HelpClicked = null;
        public event EventHandler GenerateNewId = null;

        public static readonly RoutedUICommand ActGotoWebhook = new RoutedUICommand();
        public static readonly RoutedUICommand ActHowItWorks = new RoutedUICommand();
        public static readonly RoutedUICommand ActGenerateId = new RoutedUICommand();

        /// <summary>
        /// Only CreateQrCode replaces this image, and it raises PropertyChanged itself because the
        /// setter is private.
        /// </summary>
        public DrawingImage QrSource { get; private set; }

        private readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public WebhookPanel()
        {
            InitializeComponent();

            // create and config timer
            dispatcherTimer = new DispatcherTimer();
            // The handler is attached once here, so repeated Resume and Pause calls never add
            // duplicate handlers.
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.IsEnabled = false;
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Only the first tick after Resume uses one second; later ticks use two. For example,
            // Resume at 0 s gives ticks near 1, 3 and 5 s.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
            if (SerialMonitoringTick != null)
                SerialMonitoringTick(this, EventArgs.Empty);
        }

        public void Resume()
        {
            // Resets the short first delay on each resume, since the tick handler lengthens the
            // interval.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            dispatcherTimer.Start();
        }

        public void Pause()
        {
            dispatcherTimer.Stop();
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Callers pass the property name explicitly, because they are not inside that
            // property's accessor.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void GotoWebhook_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void GotoWebhook_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Shell execution opens the address in the default browser rather than treating it as
            // an executable.
            ProcessStartInfo psInfo = new ProcessStartInfo("https://Webhook.com/alvonix") { UseShellExecute = true };
            Process.Start(psInfo);
        }
        private void HowItWorks_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HowItWorks_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The analytics event is sent before the host is told, and the call does not wait for
            // it.
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/webhook", "incoming-webhook-goto-help", null);
            if (HelpClicked != null)
                HelpClicked(sender, EventArgs.Empty);
        }

        private void GenerateId_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void GenerateId_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AnalyticsClient.Instance.FireAndForgetSendEvent("/general/webhook", "incoming-webhook-generate-id", null);
            if (GenerateNewId != null)
                GenerateNewId(sender, EventArgs.Empty);
        }

        public string Serial
        {
            get
            {
                // Returns the value as assigned, not the lowercased form shown.
                return FSerial;
            }
            set
            {
                FSerial = value;
                // "0" clears the text box and encodes an empty id. Otherwise "AB12" shows "ab12",
                // and the QR encodes "ab12".
                if (FSerial == "0")
                {
                    txtDeviceID.Text = "";
                    CreateQrCode("");
                }
                else
                {
                    txtDeviceID.Text = FSerial.ToLower();
                    CreateQrCode(FSerial.ToLower());
                }

                /* Raise the PropertyChanged event so we tell WPF to update 
                 * the UI when this value changes*/
                this.NotifyPropertyChanged("Serial");
            }
        }

        public bool? IsDeviceConnectedToWebhook
        {
            set
            {
                // Null leaves the label's text unchanged but still raises the change notification.
                if (value == true)
                    lbIsRegistered.Content = "Alvonix ID is registered.";
                else if (value == false)
                {
                    lbIsRegistered.Content = "Alvonix ID is not registered.";
                }

                NotifyPropertyChanged("IsDeviceConnectedToWebhook");
            }
        }

        private void CreateQrCode(string text)
        {
            // The id is wrapped in a JSON object so the scanner reads a named field rather than
            // bare text.
            var codeInformation = JsonConvert.SerializeObject(
                new QrCodeData { Id = text }, _serializerSettings);

            var qrGenerator = new QRCodeGenerator();
            // Level Q recovers about a quarter of damaged codewords, at the cost of a denser code.
            var qrCodeData = qrGenerator.CreateQrCode(codeInformation, QRCodeGenerator.ECCLevel.Q);
            var xamlQr = new XamlQRCode(qrCodeData);
            // Ten drawing units per QR module sets the size of the vector image.
            QrSource = xamlQr.GetGraphic(10);
            NotifyPropertyChanged("QrSource");
        }

        private void txtDeviceID_GotMouseCapture(object sender, MouseEventArgs e)
        {
            this.txtDeviceID.SelectAll();
        }

        private void txtDeviceID_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A middle click selects the whole id so it can be copied in one step.
            if (e.ChangedButton == MouseButton.Middle)
                this.txtDeviceID.SelectAll();
        }
    }
}
