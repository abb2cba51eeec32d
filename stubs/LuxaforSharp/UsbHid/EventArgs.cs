// Stand-in for the UsbHid library's event arguments (UsbHid is not served).
namespace UsbHid.USB.Classes
{
    public class EventArgs<T> : System.EventArgs
    {
        public T Value { get; }

        public EventArgs(T value)
        {
            Value = value;
        }
    }
}
