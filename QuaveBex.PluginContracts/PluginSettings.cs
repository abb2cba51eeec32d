using System.Collections.Generic;

namespace QuaveBex.PluginContracts {
    /// <summary>
    /// Consists of ({string} setting name, {object} setting value) pairs
    /// </summary>
    public class NotificationPluginSettings : PluginSettings { }

    /// <summary>
    /// Consists of ({string} setting name, {object} setting value) pairs
    /// </summary>
    public class PluginSettings : Dictionary<string, object> { }
}
