// Stand-in for LuxaforSharp's device list (the device library is not served): instead of the USB bus
// it finds the stand-in light, if Light says one is attached.
using System.Collections;
using System.Collections.Generic;

namespace LuxaforSharp
{
    public interface IDeviceList : IEnumerable<Device>
    {
        void Scan();
    }

    public class DeviceList : IDeviceList
    {
        private readonly List<Device> _devices = new List<Device>();

        public void Scan()
        {
            _devices.Clear();
            if (Light.Attached)
                _devices.Add(new Device(Light.DevicePath));
        }

        public IEnumerator<Device> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
