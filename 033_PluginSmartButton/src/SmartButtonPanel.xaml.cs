/*
 * A WPF user control holding a Connected flag; every assignment raises PropertyChanged so bindings
 * can refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PluginSmartButton
{
    public partial class SmartButtonPanel : UserControl, INotifyPropertyChanged
    {
        private bool _connected = false;
        public bool Connected { get { return _connected; }
                                 set
                                 {
                                     _connected = value;
                                     // Raised on each assignment, even when the new value equals
                                     // the old one.
                                     OnPropertyChanged("Connected");
                                 } }

        public event PropertyChangedEventHandler? PropertyChanged;

        public SmartButtonPanel()
        {
            // Builds the control's content from its XAML markup before it is used.
            InitializeComponent();
        }
        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
