/*
 * Drives every device that LuxaforSharp's device list finds. The constructor pairs each device
 * with a raw HID connection, asks it for its serial number and blocks until it replies or five
 * seconds pass, so only devices that reply reach the connected list. Replies arrive through the
 * HID DataReceived event. That handler moves devices from pending to connected and, while
 * PlayPattern waits, removes them from the playing list when they report the end. Color, blink,
 * wave and pattern commands are then sent to the connected devices one after another.
 */
using LuxaforCLI.resources;
using LuxaforSharp;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System;

/// <summary>
/// Device kind, read from byte 2 of the serial-number report. None stays for devices reporting
/// neither the mute nor the Bluetooth value.
/// </summary>
public enum Types
{
    None, Mute, Bluetooth
}

namespace LuxaforCLI.lux
{
    /// <summary>
    /// Pairs a LuxaforSharp device, which sends commands, with a HID connection to the same path,
    /// which receives its reports. DeviceDataReceived finds the pair by that HID object.
    /// </summary>
    class CombinedDevice
    {
        public readonly UsbHid.UsbHidDevice HidDevice;
        public readonly Device Device;
        /// <summary>
        /// Set from the serial-number report. It stays null for a device that never answers, and
        /// such a device is removed.
        /// </summary>
        public ulong? SerialNumber { get; set; }
        public string DevicePath { get; }
        public Types Type { get; set; }

        public CombinedDevice(UsbHid.UsbHidDevice hidDevice, Device device)
        {
            this.HidDevice = hidDevice;
            this.Device = device;
            DevicePath = device.DevicePath;
        }
    }

    public class Control
    {
        readonly IDeviceList _deviceList;

        /// <summary>
        /// A device stays here from its serial-number request until it replies and moves to
        /// connected, or until its five-second timer removes it. WaitForDevices polls this list
        /// until it is empty.
        /// </summary>
        private readonly IList<CombinedDevice> _pendingDevices = new List<CombinedDevice>();
        /// <summary>
        /// Only devices in this list receive commands.
        /// </summary>
        private readonly IList<CombinedDevice> _connectedDevices = new List<CombinedDevice>();

        /// <summary>
        /// Filled only when PlayPattern is asked to wait. It is emptied by end-of-pattern reports
        /// or by a 15-second timer per device.
        /// </summary>
        private readonly IList<CombinedDevice> _playingDevices = new List<CombinedDevice>();

        public Control()
        {
            _deviceList = new DeviceList();
            // Scan must run before InitializeDevices enumerates the list.
            _deviceList.Scan();

            InitializeDevices();
        }

        private void InitializeDevices()
        {
            foreach (var device in _deviceList)
            {
                // A second connection to the same device path, so that its input reports can be
                // read through DataReceived.
                var hidDevice = new UsbHid.UsbHidDevice(1240, 62322, device.DevicePath);
                var cDevice = new CombinedDevice(hidDevice, (Device)device);

                // The device must be pending before the serial-number request goes out, because
                // the handler accepts replies only from pending devices.
                _pendingDevices.Add(cDevice);

                // The handler is attached before Connect and the request, so a reply cannot arrive
                // before anyone listens.
                cDevice.HidDevice.DataReceived += DeviceDataReceived;
                cDevice.HidDevice.Connect();
                cDevice.Device.RequestSerialNumber();

                // Fire-and-forget timeout. If the device is still pending after five seconds, it
                // is disconnected and dropped, which also lets WaitForDevices finish.
                Task.Delay(new TimeSpan(0, 0, 5)).ContinueWith((o) =>
                {
                    if (_pendingDevices.ToList().Contains(cDevice))
                    {
                        RemoveDevice(cDevice);
                    }
                });
            }
            // Blocks the constructor until every device has either replied or timed out.
            WaitForDevices();
        }

        private void WaitForDevices()
        {
            // Polls every 25 ms while blocking the caller with Wait. The list shrinks through the
            // data handler and the timer callbacks.
            Task.Run(async () => {

                while (_pendingDevices.Count > 0)
                {
                    await Task.Delay(25);
                }
            }).Wait();
        }

        private void WaitForPatterns()
        {
            // Same polling as WaitForDevices, but it ends when every awaited device has reported
            // the end of its pattern or hit its timeout.
            Task.Run(async () => {

                while (_playingDevices.Count > 0)
                {
                    await Task.Delay(25);
                }
            }).Wait();
        }

        /// <summary>
        /// Disconnects and disposes the HID connection and drops the device from whichever list
        /// holds it.
        /// </summary>
        private void RemoveDevice(CombinedDevice device)
        {
            if (_pendingDevices.ToList().Contains(device))
            {
                device.HidDevice.Disconnect();
                device.HidDevice.Dispose();
                _pendingDevices.Remove(device);
            }
            if (_connectedDevices.ToList().Contains(device))
            {
                device.HidDevice.Disconnect();
                device.HidDevice.Dispose();
                _connectedDevices.Remove(device);
            }
        }

        private void DeviceDataReceived(object sender, UsbHid.USB.Classes.EventArgs<byte[]> e)
        {
            IList<byte> buff = e.Value;

            // Reports shorter than 8 bytes are ignored, and both report checks below need 9 bytes.
            if (buff == null || buff.Count < 8)
                return;

            // A serial-number report from a device that is no longer pending, for example one that
            // already timed out, changes nothing.
            if (IsSerialNumberReport(buff))
            {
                // Matches by the HID object that raised the event. ToList searches a snapshot of a
                // list that the timer callbacks also change.
                var device = _pendingDevices.ToList().Where(o => o.HidDevice.Equals(sender)).FirstOrDefault();

                var isMute = IsMuteButton(buff);
                var isBluetooth = IsBluetooth(buff);
                var serialNumber = GetSerialNumberFromReport(buff);

                if (device != null)
                {
                    device.SerialNumber = serialNumber;
                    // Mute is checked first. Its byte 2 value 0x1E lies just outside the Bluetooth
                    // range 0x0A–0x1D, so at most one type applies.
                    if (isMute)
                    {
                        device.Type = Types.Mute;
                    }
                    else if (isBluetooth)
                    {
                        device.Type = Types.Bluetooth;
                    }

                    // Adding before removing means the device is never missing from both lists
                    // while WaitForDevices reads the pending count. In the other order, the wait
                    // could end before the device is connected.
                    _connectedDevices.Add(device);
                    _pendingDevices.Remove(device);
                }
            }
            else if (IsNotificationEndedReport(buff))
            {
                // Only devices that PlayPattern registered for waiting are affected.
                var device = _playingDevices.ToList().Where(o => o.HidDevice.Equals(sender)).FirstOrDefault();
                if (device != null)
                {
                    _playingDevices.Remove(device);
                }
            }
        }

        private static bool IsSerialNumberReport(IList<byte> buff)
        {
            if (buff.Count < 9)
                return false;

            // Byte 1 equal to 0x80 marks a serial-number reply, whatever the device type.
            return buff[1] == 0x80;
        }

        private static bool IsBluetooth(IList<byte> buff)
        {
            // Byte 2 from 0x0A up to 0x1D marks a Bluetooth device.
            return (buff.Count >= 9 && buff[1] == 0x80 && buff[2] >= 0x0A && buff[2] < 0x1E);
        }

        private static bool IsMuteButton(IList<byte> buff)
        {
            return (buff.Count >= 9 && buff[1] == 0x80 && buff[2] == 0x1E);
        }

        /// <summary>
        /// Bluetooth and mute-button devices carry a 48-bit serial in bytes 3–8, most significant
        /// byte first. Other devices carry 16 bits in bytes 3–4, so 0x12, 0x34 gives 0x1234 (4660).
        /// Reports that are not serial-number reports give 0.
        /// </summary>
        private static ulong GetSerialNumberFromReport(IList<byte> buff)
        {
            if (buff.Count < 9 || buff[1] != 0x80)
                return 0x00;

            if (IsBluetooth(buff))
            {
                return ((ulong)buff[3]) << 40 | ((ulong)buff[4]) << 32 | ((ulong)buff[5]) << 24 | ((ulong)buff[6]) << 16 | ((ulong)buff[7]) << 8 | ((ulong)buff[8]);
            } 
            else if (IsMuteButton(buff))
            {
                return ((ulong)buff[3]) << 40 | ((ulong)buff[4]) << 32 | ((ulong)buff[5]) << 24 | ((ulong)buff[6]) << 16 | ((ulong)buff[7]) << 8 | ((ulong)buff[8]);
            }
            else
            {
                return ((ulong)buff[3]) << 8 | ((ulong)buff[4]);
            }
        }

        private static bool IsNotificationEndedReport(IList<byte> buff)
        {
            if (buff.Count < 9)
                return false;

            // Two byte prefixes count as the end of a pattern: 00 00 01 and 00 01 00.
            return (buff[0] == 0x00 && buff[1] == 0x00 && buff[2] == 0x01)
                || (buff[0] == 0x00 && buff[1] == 0x01 && buff[2] == 0x00);
        }

        public void SetColor(Color color, byte? fadeInTime = null)
        {
            // Blocks until the color has been sent to the connected devices. The success flag from
            // SetColorTask is not passed on.
            SetColorTask(LedTarget.All, color, fadeInTime).Wait();
        }

        /// <summary>
        /// Returns false when no device is connected, or as soon as one device fails; devices after
        /// the failing one then receive nothing.
        /// </summary>
        private async Task<bool> SetColorTask(LedTarget target, Color color, byte? fadeInTime = null)
        {
            if (!_connectedDevices.Any())
                return false;

            foreach (var device in _connectedDevices.ToList())
            {
                if (!await device.Device.SetColor(target, color, fadeInTime).ConfigureAwait(false))
                    return false;
            }

            return true;
        }

        public void PlayPattern(Pattern pattern, bool wait)
        {
            // The id decides how the pattern is played. Below 100 it is a built-in device pattern
            // numbered by the id itself. Ids 100–199 and 1001 are blinks, and anything else is a
            // wave.
            if (pattern.Id < 100)
            {
                PlayPatternTask(pattern).Wait();
            } else if ((pattern.Id >= 100 && pattern.Id < 200) || pattern.Id == 1001)
            {
                var color = new Color(255, 0, 0);
                // Maps blink ids to colors. Red is kept for any other id in the blink range,
                // including 1001.
                switch (pattern.Id)
                {
                    case 101:
                        color = new Color(255, 0, 0);
                        break;
                    case 102:
                        color = new Color(0, 255, 0);
                        break;
                    case 103:
                        color = new Color(0, 0, 255);
                        break;
                    case 104:
                        color = new Color(255, 255, 255);
                        break;
                    case 105:
                        color = new Color(255, 255, 0);
                        break;
                    case 106:
                        color = new Color(255, 0, 255);
                        break;
                    case 107:
                        color = new Color(0, 255, 255);
                        break;
                }

                // Blinks at speed 10, PlayTimes times. The byte cast keeps only the low 8 bits of
                // PlayTimes.
                PlayBlinkTask(LedTarget.All, color, 10, (byte)pattern.PlayTimes).Wait();
            }
            else
            {
                // Wave defaults, used for ids not listed below, are a white start, a red wave and
                // the long overlapping type. For example, 203 gives magenta, then green, with the
                // short type.
                var startColor = new Color(255, 255, 255);
                var col = new Color(255, 0, 0);
                var waveType = WaveType.OverlappingLong;
                switch (pattern.Id)
                {
                    case 201:
                        startColor = new Color(0, 255, 255);
                        col = new Color(0, 0, 255);
                        break;
                    case 202:
                        startColor = new Color(0, 0, 255);
                        col = new Color(255, 0, 0);
                        break;
                    case 203:
                        startColor = new Color(255, 0, 255);
                        col = new Color(0, 255, 0);
                        waveType = WaveType.OverlappingShort;
                        break;
                }

                // Sets the start color first and pauses 50 ms before sending the wave at speed 5.
                // The whole sequence finishes before any waiting for the end begins.
                Task.Run(async () => {                    
                    await SetColorTask(LedTarget.All, startColor);
                    await Task.Delay(50).ConfigureAwait(false);
                    await PlayWaveTask(waveType, col, 5, (byte)pattern.PlayTimes);
                }).Wait();
            }

            // Each connected device is registered as playing with a 15-second cap. The call then
            // blocks until all of them report the end of the pattern or reach the cap.
            if (wait)
            {
                foreach (var device in _connectedDevices.ToList())
                {
                    _playingDevices.Add(device);
                    Task.Delay(new TimeSpan(0, 0, 15)).ContinueWith((o) =>
                    {
                        if (_playingDevices.ToList().Contains(device))
                        {
                            _playingDevices.Remove(device);
                        }
                    });
                }
                WaitForPatterns();
            }
        }

        private async Task<bool> PlayPatternTask(Pattern pattern)
        {
            if (!_connectedDevices.Any())
                return false;

            foreach (var device in _connectedDevices.ToList())
            {
                // The id is cast directly to LuxaforSharp's PatternType, so table ids below 100
                // must be values of that enum.
                if (!await device.Device.CarryOutPattern((PatternType)pattern.Id, (byte)pattern.PlayTimes))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same stop-on-first-failure loop as SetColorTask, here sending blinks.
        /// </summary>
        private async Task<bool> PlayBlinkTask(LedTarget target, Color color, byte speed, byte count = 1)
        {
            if (!_connectedDevices.Any())
                return false;

            foreach (var device in _connectedDevices.ToList())
            {
                if (!await device.Device.Blink(target, color, speed, count))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same stop-on-first-failure loop as SetColorTask, here sending waves.
        /// </summary>
        private async Task<bool> PlayWaveTask(WaveType waveType, Color color, byte speed, byte count = 1)
        {
            if (!_connectedDevices.Any())
                return false;

            foreach (var device in _connectedDevices.ToList())
            {
                if (!await device.Device.Wave(waveType, color, speed, count))
                    return false;
            }

            return true;
        }
    }
}
