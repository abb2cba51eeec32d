using System.Windows;

namespace NotificationPluginGmailMaintenance
{
    /// <summary>
    /// Interaction logic for GmailConfigForm.xaml
    /// </summary>
    public partial class GmailConfigForm : Window
    {
        public GmailConfigForm()
        {
            // Builds the window from GmailConfigForm.xaml, which declares no content.
            InitializeComponent(); 
        }
    }
}
