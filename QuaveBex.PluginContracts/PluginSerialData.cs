/*
 * Two public flags passed to IPlugin.SerialChanged; both default to false.
 */
namespace QuaveBex.PluginContracts {
    public class PluginSerialData {
        public bool IsBluetooth;
        public bool IsMuteButton;
    }
}
