using System;
using System.Windows;

namespace QuaveBex.PluginContracts {
    /// <summary>
    /// Every event is declared as a plain EventHandler. A subscriber must cast the EventArgs to the
    /// matching type, such as SpecialCommandEventArgs or NotificationSettingsChangedEventArgs.
    /// </summary>
    public interface INotificationPlugin {
        /// <summary>
        /// Raised when plugin executes special command.
        /// </summary>
        event EventHandler SpecialCommandExecuted;

        /// <summary>
        /// Raised when plugin settings are updated.
        /// </summary>
        event EventHandler SettingsChanged;

        /// <summary>
        /// Raised when core app should check Notification methods.
        /// </summary>
        event EventHandler Notify;

        /// <summary>
        /// Raised when there is an error with notification (for core to add error event)
        /// </summary>
        event EventHandler NotifyError;

        /// <summary>
        /// Id of the plugin.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Text displayed in autocomplete box while searching this notification.
        /// </summary>
        string DisplayText { get; }

        /// <summary>
        /// Plugin initialization on app startup (load dependencies, start timers etc)
        /// </summary>
        bool Enable();

        /// <summary>
        /// Plugin termination on app exit and plugin unload (stop timers, save dependencies etc.)
        /// </summary>
        void Disable();

        /// <summary>
        /// Implement Notification functions in this function.
        /// This function is called by core plugin manager when refresh timeout elapsed.
        /// Return true if color and pattern part of the notification is active.
        /// </summary>
        bool CheckNotification();

        /// <summary>
        /// Called when reaching Check. Should return immediately, initializes checkingNotification.
        /// </summary>
        bool CheckNotificationAsync();

        /// <summary>
        /// Adding notification from UI.
        /// Returns:
        /// -true   if notification accepted (device awakes until removed from notifications)
        /// -false  if notification rejected (requesting settings were incorrect or etc.)
        /// providedSettings should contain specific Notification settings, though ref keyword is used to allow modifying default colors/patterns/command
        /// defaultRefreshRate provides refresh rate in seconds
        /// </summary>
        bool Add(string ID, ref NotificationPluginSettings settings, Window owner, out int defaultRefreshRate);

        /// <summary>
        /// Changing specific Notification settings from UI (like timeout)
        /// Implement to check if notification needs Configure options before adding or in the add window.
        /// </summary>
        bool Configure(ref NotificationPluginSettings settings, Window owner);

        /// <summary>
        /// Unload notification - when end of notification reached.
        /// </summary>
        void Unload();

        /// <summary>
        /// Load notification from settings (created notification).
        /// </summary>
        bool Load(string ID, NotificationPluginSettings settings);
    }
}
