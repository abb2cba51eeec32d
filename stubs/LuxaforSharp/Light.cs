// Stand-in for the USB light itself (no device here): it keeps each command it is sent, one a line,
// in the file named by LUXAFOR_LIGHT_FILE (default luxafor-light.txt in the temp folder), and
// answers as the light does. LUXAFOR_LIGHT_ATTACHED=false (or 0) means no light is attached.
using System;
using System.IO;
using System.Threading.Tasks;

namespace LuxaforSharp
{
    internal static class Light
    {
        public const string DevicePath = "stand-in-light";
        public const ushort SerialNumber = 1;

        /// <summary>
        /// How long the light takes to play a pattern before it reports the end.
        /// </summary>
        private static readonly TimeSpan PatternTime = TimeSpan.FromSeconds(1);

        public static bool Attached
        {
            get
            {
                var attached = Environment.GetEnvironmentVariable("LUXAFOR_LIGHT_ATTACHED");
                return attached != "0" && !string.Equals(attached, "false", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string FileName
        {
            get
            {
                var fileName = Environment.GetEnvironmentVariable("LUXAFOR_LIGHT_FILE");
                return string.IsNullOrEmpty(fileName) ? Path.Combine(Path.GetTempPath(), "luxafor-light.txt") : fileName;
            }
        }

        private static readonly object FileLock = new object();

        public static void Write(string command)
        {
            lock (FileLock)
            {
                File.AppendAllText(FileName, command + Environment.NewLine);
            }
        }

        /// <summary>
        /// The reply comes on another thread, as a HID read would.
        /// </summary>
        public static void Reply(string devicePath, byte[] report)
        {
            Task.Run(() => UsbHid.UsbHidDevice.Receive(devicePath, report));
        }

        public static void ReplyPatternEnded(string devicePath)
        {
            Task.Delay(PatternTime).ContinueWith(o => UsbHid.UsbHidDevice.Receive(devicePath, new byte[] { 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 }));
        }
    }
}
