// Stand-in for the UsbHid library (not served): the HID connection LuxaforCLI reads the light's
// reports from. Reports come from the stand-in light (see Light) instead of the USB device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbHid
{
    public class UsbHidDevice : IDisposable
    {
        private static readonly List<UsbHidDevice> Connected = new List<UsbHidDevice>();

        public event EventHandler<USB.Classes.EventArgs<byte[]>> DataReceived;

        private readonly string _devicePath;

        /// <summary>
        /// The stand-in light is found by its path alone; the vendor and product ids are not checked.
        /// </summary>
        public UsbHidDevice(int vendorId, int productId, string devicePath)
        {
            _devicePath = devicePath;
        }

        public void Connect()
        {
            lock (Connected)
            {
                if (!Connected.Contains(this))
                    Connected.Add(this);
            }
        }

        public void Disconnect()
        {
            lock (Connected)
            {
                Connected.Remove(this);
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Hands a report the device at devicePath sent to every connection open on it.
        /// </summary>
        internal static void Receive(string devicePath, byte[] report)
        {
            List<UsbHidDevice> readers;
            lock (Connected)
            {
                readers = Connected.Where(o => o._devicePath == devicePath).ToList();
            }
            foreach (var reader in readers)
                reader.DataReceived?.Invoke(reader, new USB.Classes.EventArgs<byte[]>(report));
        }
    }
}
