/*
 * Payload classes that carry values from a plugin to the host through the plain EventHandler
 * events declared in IPlugin and INotificationPlugin, so a handler receives them as EventArgs and
 * must cast to the matching type. Each class stores its constructor arguments in properties, and
 * only SpecialCommandEventArgs has a property that its constructor leaves unset.
 */
using System;
using System.Windows.Media;

namespace QuaveBex.PluginContracts {
    // --- Basic event classes

    public class StringEventArgs : EventArgs {
        public StringEventArgs(string s) {
            Value = s;
        }
        public string Value { get; set; }
    }

    public class LightChangeEventArgs : EventArgs {

        public LightChangeEventArgs(Color col) {
            color = col;
        }

        public Color color { get; set; }

    }

    public class PatternPlayedEventArgs : EventArgs {
        /// <summary>
        /// times defaults to 0 when the caller omits it.
        /// </summary>
        public PatternPlayedEventArgs(int _patternId, int _times = 0) {
            patternId = _patternId;
            times = _times;
        }
        public int patternId { get; set; }
        public int times { get; set; }
    }

    public class SpecialCommandEventArgs : EventArgs {
        public SpecialCommandEventArgs(string _command, object _parameters) {
            command = _command;
            parameters = _parameters;
        }
        public string command { get; set; }
        public object parameters { get; set; }
        /// <summary>
        /// The constructor never sets this, so it starts null, and its public setter lets a handler
        /// write a result back onto the args object the raiser passed.
        /// </summary>
        public object response { get; set; }
    }

    public class RegisterShortcutEventArgs : EventArgs {
        public RegisterShortcutEventArgs(string _shortcut, string _id, EventHandler _method) {
            shortcut = _shortcut;
            id = _id;
            callmethod = _method;
        }
        /// <summary>
        /// Unlike the other classes, these three properties have private setters, so they are fixed
        /// once constructed.
        /// </summary>
        public string shortcut { get; private set; }
        public string id { get; private set; }
        public EventHandler callmethod { get; private set; }
    }

    public class SettingsChangedEventArgs : EventArgs {
        public SettingsChangedEventArgs(PluginSettings _settings) {
            settings = _settings;
        }

        public PluginSettings settings { get; set; }
    }

    public class NotificationSettingsChangedEventArgs : EventArgs {
        public NotificationSettingsChangedEventArgs(NotificationPluginSettings _settings) {
            settings = _settings;
        }

        public NotificationPluginSettings settings { get; set; }
    }

    public class NotifyErrorEventArgs : EventArgs {
        public NotifyErrorEventArgs(string _errorDescription) {
            errorDescription = _errorDescription;
        }

        public string errorDescription { get; set; }
    }
}
