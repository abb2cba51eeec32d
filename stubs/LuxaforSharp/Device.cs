// Stand-in for LuxaforSharp's Device (the device library is not served): each command is written to
// the light's file (see Light) instead of the USB device, and the light's replies come back as HID
// reports through UsbHid.UsbHidDevice, as the real light's do.
using System.Threading.Tasks;

namespace LuxaforSharp
{
    public enum LedTarget
    {
        All
    }

    public enum WaveType
    {
        OverlappingShort,
        OverlappingLong
    }

    /// <summary>
    /// The light's built-in patterns, numbered as LuxaforCLI's pattern table numbers them.
    /// </summary>
    public enum PatternType
    {
        TrafficLights = 1,
        Random1 = 2,
        Random2 = 3,
        Random3 = 4,
        Police = 5,
        Random4 = 6,
        Random5 = 7,
        Rainbow = 8
    }

    public class Device
    {
        public string DevicePath { get; }

        internal Device(string devicePath)
        {
            DevicePath = devicePath;
        }

        /// <summary>
        /// The light answers with a serial-number report: byte 1 is 0x80, byte 2 the device kind
        /// (0 for a wired light), bytes 3-4 the serial number.
        /// </summary>
        public void RequestSerialNumber()
        {
            Light.Write("RequestSerialNumber");
            var serialNumber = Light.SerialNumber;
            Light.Reply(DevicePath, new byte[] { 0x00, 0x80, 0x00, (byte)(serialNumber >> 8), (byte)serialNumber, 0, 0, 0, 0 });
        }

        public Task<bool> SetColor(LedTarget target, Color color, byte? fadeInTime = null)
        {
            Light.Write($"SetColor {target} {color.Red},{color.Green},{color.Blue}");
            return Task.FromResult(true);
        }

        public Task<bool> Blink(LedTarget target, Color color, byte speed, byte count)
        {
            Light.Write($"Blink {target} {color.Red},{color.Green},{color.Blue} speed {speed} count {count}");
            Light.ReplyPatternEnded(DevicePath);
            return Task.FromResult(true);
        }

        public Task<bool> Wave(WaveType waveType, Color color, byte speed, byte count)
        {
            Light.Write($"Wave {waveType} {color.Red},{color.Green},{color.Blue} speed {speed} count {count}");
            Light.ReplyPatternEnded(DevicePath);
            return Task.FromResult(true);
        }

        public Task<bool> CarryOutPattern(PatternType pattern, byte repeatCount)
        {
            Light.Write($"CarryOutPattern {pattern} count {repeatCount}");
            Light.ReplyPatternEnded(DevicePath);
            return Task.FromResult(true);
        }
    }
}
