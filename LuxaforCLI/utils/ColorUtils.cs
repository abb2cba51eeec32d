/*
 * Rescales a color's brightness while keeping its hue and saturation. It converts RGB to HSV using
 * decimal arithmetic, multiplies the value by brightness/100, and converts the result back to
 * bytes.
 */
using LuxaforSharp;
using System;

namespace LuxaforCLI.utils
{
    public static class ColorUtils
    {
        /// <summary>
        /// ColorCommand keeps brightness within 0–100. For example, (255, 128, 0) at 50 gives hue
        /// 30.1, saturation 1 and value 0.5, which yields (128, 64, 0) after 127.5 rounds to even.
        /// </summary>
        public static Color BrightenColor(Color color, int brightness)
        {
            var red = (decimal)color.Red / 255;
            var green = (decimal)color.Green / 255;
            var blue = (decimal)color.Blue / 255;

            var min = Math.Min(red, Math.Min(green, blue));
            var max = Math.Max(red, Math.Max(green, blue));
            var delta = max - min;

            decimal hue = 0;
            // Equal channels (delta 0) always land in this first branch, so the later branches
            // never divide by zero.
            if (red == max && green >= blue)
            {
                hue = delta == 0 ? 0 : 60 * ((green - blue) / delta);
            }
            else if (red == max && green < blue)
            {
                // Red is the maximum but blue exceeds green, so the negative ratio is shifted by
                // 360 to keep the hue within 300–360.
                hue = 60 * ((green - blue) / delta) + 360;
            }
            else if (green == max)
            {
                hue = 60 * ((blue - red) / delta) + 120;
            }
            else if (blue == max)
            {
                hue = 60 * ((red - green) / delta) + 240;
            }

            // Black has max 0 and is given saturation 0 instead of dividing by zero.
            var saturation = max == 0 ? 0 : 1 - (min / max);

            var value = (decimal)brightness / 100;
            // Only the value component is scaled; hue and saturation stay unchanged.
            max = max * value;

            decimal r;
            decimal g;
            decimal b;

            // Greys, including black and white, get the scaled value on all three channels.
            if (saturation == 0)
            {
                r = max;
                g = max;
                b = max;
            }
            else
            {
                // The sector is the 60-degree slice the hue falls in. out1 to out3 are the levels
                // for the lowest, falling and rising channels within that slice.
                var sector = Math.Floor(hue / 60);                
                var out1 = max * (1 - saturation);
                var out2 = max * (1 - saturation * ((hue / 60) - sector));
                var out3 = max * (1 - saturation * (1 - ((hue / 60) - sector)));

                switch (Decimal.ToInt32(sector))
                {
                    case 0:
                    // Sector 6 is treated like sector 0, so a hue reaching 360 wraps to red.
                    case 6:
                        r = max;
                        g = out3;
                        b = out1;
                        break;
                    case 1:
                        r = out2;
                        g = max;
                        b = out1;
                        break;
                    case 2:
                        r = out1;
                        g = max;
                        b = out3;
                        break;
                    case 3:
                        r = out1;
                        g = out2;
                        b = max;
                        break;
                    case 4:
                        r = out3;
                        g = out1;
                        b = max;
                        break;
                    // Covers sector 5, hues from 300 to 360.
                    default:
                        r = max;
                        g = out1;
                        b = out2;
                        break;
                }
            }

            r *= 255;
            g *= 255;
            b *= 255;

            // Decimal.Round uses banker's rounding, so 127.5 becomes 128 and 126.5 becomes 126.
            return new Color(Decimal.ToByte(Decimal.Round(r)), Decimal.ToByte(Decimal.Round(g)), Decimal.ToByte(Decimal.Round(b)));
        }
    }
}
