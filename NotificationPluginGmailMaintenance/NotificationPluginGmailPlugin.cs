/*
 * Presents a "Gmail" notification plugin that starts and loads successfully but never reports a
 * notification from either check method. Adding an instance only shows the configuration window as
 * a modal dialog, then returns false. Configuring returns false without showing anything.
 */
using System;
using System.Windows;
using QuaveBex.PluginContracts;

namespace NotificationPluginGmailMaintenance
{
    class NotificationPluginGmailPlugin : INotificationPlugin
    {
        public event EventHandler SpecialCommandExecuted;
        public event EventHandler SettingsChanged;

        public event EventHandler Notify;
        public event EventHandler NotifyError;
        public string Name => "Gmail";
        public string DisplayText => "(under maintenance)";

        public bool Enable()
        {
            return true;
        }

        public void Disable()
        {
        }

        public bool CheckNotification()
        {
            return false;
        }

        public bool CheckNotificationAsync()
        {
            return false;
        }

        public bool Add(string id, ref NotificationPluginSettings settings, Window owner, out int defaultRefreshRate)
        {
            var form = new GmailConfigForm();
            // Setting Owner before ShowDialog keeps the dialog above the host window.
            form.Owner = owner;
            form.ShowDialog();
            // 10 * 60 * 1000 = 600,000. The out parameter must be assigned even though Add returns
            // false.
            defaultRefreshRate = 10 * 60 * 1000;
            return false;
        }

        public bool Configure(ref NotificationPluginSettings settings, Window owner)
        {
            return false;
        }

        public void Unload()
        {
        }

        public bool Load(string id, NotificationPluginSettings settings)
        {
            return true;
        }
    }
}
