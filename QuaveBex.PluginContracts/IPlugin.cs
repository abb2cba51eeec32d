using System;
using System.Windows;
using System.Windows.Media;

namespace QuaveBex.PluginContracts {
    /// <summary>
    /// Events are plain EventHandler. Subscribers cast the args to LightChangeEventArgs,
    /// PatternPlayedEventArgs, SpecialCommandEventArgs, SettingsChangedEventArgs or
    /// RegisterShortcutEventArgs to match the event.
    /// </summary>
    public interface IPlugin {
        /// <summary>
        /// Raised when plugin wants to change light.
        /// </summary>
        event EventHandler LightChanged;
        /// <summary>
        /// Raised when plugin wants to play pattern.
        /// </summary>
        event EventHandler PatternPlayed;
        /// <summary>
        /// Raised when plugin executes special command.
        /// </summary>
        event EventHandler SpecialCommandExecuted;

        /// <summary>
        /// Raised when plugin wants to save settings.
        /// </summary>
        event EventHandler SettingsChanged;
        
        /// <summary>
        /// Raised when plugins wants to register shortcut.
        /// </summary>
        event EventHandler RegisterShortcut;

        /// <summary>
        /// Plugin guid.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Initializes plugin and it's threads.
        /// </summary>
        void Start();

        /// <summary>
        /// Pauses plugin so no lights will be changed/patterns played.
        /// </summary>
        void Pause();

        /// <summary>
        /// Unloads plugin object, frees up resources (stops threads / closes streams).
        /// </summary>
        void Unload();

        /// <summary>
        /// Load settings.
        /// </summary>
        bool Load(PluginSettings settings);

        /// <summary>
        /// Called when Alvonix device was connected.
        /// </summary>
        void DeviceConnected();
        /// <summary>
        /// Called when Alvonix device was disconnected.
        /// </summary>
        void DeviceDisconnected();
        /// <summary>
        /// Called when Serial detected a change.
        /// </summary>
        void SerialChanged(PluginSerialData serialdata);

        /// <summary>
        /// Called when changing custom color of the app / when custom color is changed.
        /// </summary>
        void SetCustomColor(Color customColor);

        /// <summary>
        /// Called when mute button state has changed.
        /// </summary>
        /// <param name="down">Is down - isn't - not important.</param>
        void MuteButtonStateChanged(bool down);

        /// <summary>
        /// Gets settings gui element.
        /// </summary>
        FrameworkElement Gui();
    }
}
