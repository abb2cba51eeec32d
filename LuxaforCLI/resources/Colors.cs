/*
 * Holds the named colors the color command accepts. It looks them up by name while ignoring case,
 * and formats the names for help text.
 */
using LuxaforSharp;
using System.Collections.Generic;
using System.Linq;

namespace LuxaforCLI.resources
{
    public static class Colors
    {        
        private static readonly Dictionary<string, Color> ColorList = new Dictionary<string, Color>
        {
            {"Red", new Color(255, 0, 0)},
            {"Green", new Color(0, 255, 0)},
            {"Blue", new Color(0, 0, 255)},
            {"Yellow", new Color(255, 255, 0)},
            {"Cyan", new Color(0, 255, 255)},
            {"Magenta", new Color(255, 0, 255)},
            {"On", new Color(255, 255, 255)},
            {"Off", new Color(0, 0, 0)}
        };

        public static Color GetColorByString(string color)
        {
            // A linear scan with a current-culture, case-insensitive comparison, so "red" and
            // "RED" both match. When nothing matches, the default pair's Value is returned, and
            // ColorCommand checks it for null.
            return ColorList
                .FirstOrDefault(x => string.Equals(x.Key, color, System.StringComparison.CurrentCultureIgnoreCase)).Value;
        }

        public static string GetColorList()
        {
            // Each name is quoted and put on its own line.
            return ColorList.Keys.Aggregate("", (current, color) => current + $@"""{color}""" + "\n");
        }
    }
}
