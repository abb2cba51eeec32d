namespace QuaveBex.Devices.SignalBridge.Models
{
    /// <summary>
    /// One step of a signal bridge pattern: the LEDs to light (12-bit mask), the colour as
    /// "RRGGBB", the fade speed and the delay before the next step.
    /// </summary>
    public class PatternLine
    {
        public PatternLine(int ledBits, string color, int speed, int delay)
        {
            LedBits = ledBits;
            Color = color;
            Speed = speed;
            Delay = delay;
        }

        public int LedBits { get; }
        public string Color { get; }
        public int Speed { get; }
        public int Delay { get; }
    }
}
