/*
 * Code-behind for the plugin's panel. It exposes a Connected flag and raises PropertyChanged on
 * every set, even when the value is unchanged, so data bindings can follow it.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace PluginSmartButton
{
    public partial class SmartButtonPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays false until the plugin reports a client connection.
        /// </summary>
        private bool _connected = false;

        public bool Connected
        {
            get => _connected;

            set
            {
                _connected = value;
                OnPropertyChanged("Connected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SmartButtonPanel()
        {
            InitializeComponent();
        }

        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
