// Stand-in for WPF's PresentationCore at test run time (see Color.cs): the brushes, colour names
// and colour parsing the Zoom and Teams panels and plug-ins use, and the paste hook the Teams
// panel's constructor sets, which does nothing here.
using System.Globalization;

namespace System.Windows.Media
{
    public class SolidColorBrush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public static class Colors
    {
        public static Color Black => Color.FromRgb(0, 0, 0);
        public static Color Lime => Color.FromRgb(0, 255, 0);
        public static Color Yellow => Color.FromRgb(255, 255, 0);
        public static Color Red => Color.FromRgb(255, 0, 0);
        public static Color Magenta => Color.FromRgb(255, 0, 255);
        public static Color Blue => Color.FromRgb(0, 0, 255);
        public static Color Cyan => Color.FromRgb(0, 255, 255);
    }

    public class ColorConverter
    {
        /// <summary>
        /// Reads "#RRGGBB" or "#AARRGGBB", as Color.ToString writes it.
        /// </summary>
        public static object ConvertFromString(string value)
        {
            var argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (value.Length == 7)
                argb |= 0xFF000000;
            return new Color { A = (byte)(argb >> 24), R = (byte)(argb >> 16), G = (byte)(argb >> 8), B = (byte)argb };
        }
    }
}

namespace System.Windows
{
    public class DataObjectPastingEventArgs : EventArgs
    {
    }

    public delegate void DataObjectPastingEventHandler(object sender, DataObjectPastingEventArgs e);

    public sealed class DataObject
    {
        public static void AddPastingHandler(DependencyObject element, DataObjectPastingEventHandler handler)
        {
        }
    }
}
