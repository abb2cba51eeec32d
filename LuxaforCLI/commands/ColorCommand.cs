/*
 * Implements the "color" command. It resolves the argument to a named color or to a 3- or 6-digit
 * hex value, scales it to the requested brightness through ColorUtils.BrightenColor, and sends it
 * to all connected devices through a new Control. Invalid input throws ConsoleHelpAsException so
 * the dispatcher can show the message with help. Any other exception is printed to standard error
 * and gives exit code 2.
 */
using ManyConsole;
using System;
using System.Globalization;
using LuxaforCLI.utils;
using LuxaforCLI.resources;
using LuxaforCLI.lux;

namespace LuxaforCLI.commands
{
    public class ColorCommand : ConsoleCommand
    {
        /// <summary>
        /// Used when -b is absent. BrightenColor multiplies the color's HSV value by
        /// brightness/100, so 50 halves it.
        /// </summary>
        private const int DefaultBrightness = 50;

        private const int Success = 0;
        /// <summary>
        /// Returned only for unexpected errors; bad input throws a help exception instead.
        /// </summary>
        private const int Failure = 2;

        private String InputColor { get; set; }

        private String InputBrightness { get; set; }

        public ColorCommand()
        {
            IsCommand("color", "Change color of currently connected devices.");
            HasLongDescription("This can be used to change the color of your current devices using color argument and brightness parameter.");

            // Only the raw text is stored here; it is parsed and range-checked in Run.
            HasOption("b|brightness:", "The brightness of devices. [0, 100]", b => InputBrightness = b);

            HasAdditionalArgumentsBetween(0, 1, "<color>");
        }

        override public int Run(string[] remainingArguments)
        {
            // With no color argument, the named colors and the hex form are shown as help and no
            // device is touched.
            if (remainingArguments.Length == 0)
            {
                throw new ConsoleHelpAsException("Available colors: \n" + Colors.GetColorList() + "Hex color representation e.g. \"#ffffff\"\n");
            }

            InputColor = remainingArguments[0];
            try
            {
                var brightness = DefaultBrightness;
                if (InputBrightness != null) {

                    // A non-numeric value, an overflowing value and an out-of-range value all end
                    // up as the same help exception, because the bare catch also catches the one
                    // thrown inside the try.
                    try
                    {
                        brightness = Int32.Parse(InputBrightness);
                        if (brightness < 0 || 100 < brightness)
                        {
                            throw new ConsoleHelpAsException("Supplied brightness is not valid");
                        }
                    }
                    catch
                    {
                        throw new ConsoleHelpAsException("Supplied brightness is not valid");
                    }

                }

                // Named colors win. The text is parsed as hex only when no name matches
                // case-insensitively.
                var color = Colors.GetColorByString(InputColor);
                if (color == null)
                {
                    // Byte.Parse rejects non-hex characters, and the bare catch turns that, like a
                    // bad length, into the same help message.
                    try
                    {
                        var colorString = InputColor;
                        // Every '#' is stripped, so "#ff8000" and "ff8000" parse alike.
                        if (colorString.IndexOf('#') != -1)
                        {
                            colorString = colorString.Replace("#", "");
                        }
                        byte red, green, blue;
                        // Six digits give two per channel: "ff8000" becomes (255, 128, 0).
                        if (colorString.Length == 6)
                        {
                            red = Byte.Parse(colorString.Substring(0, 2), NumberStyles.AllowHexSpecifier);
                            green = Byte.Parse(colorString.Substring(2, 2), NumberStyles.AllowHexSpecifier);
                            blue = Byte.Parse(colorString.Substring(4, 2), NumberStyles.AllowHexSpecifier);
                        }
                        else if (colorString.Length == 3)
                        {
                            // Three digits are each doubled: "1a2" becomes "11", "aa", "22", which
                            // is (17, 170, 34).
                            red = Byte.Parse(colorString[0].ToString() + colorString[0].ToString(), NumberStyles.AllowHexSpecifier);
                            green = Byte.Parse(colorString[1].ToString() + colorString[1].ToString(), NumberStyles.AllowHexSpecifier);
                            blue = Byte.Parse(colorString[2].ToString() + colorString[2].ToString(), NumberStyles.AllowHexSpecifier);
                        }
                        else
                        {
                            throw new ConsoleHelpAsException("Supplied color is not valid");
                        }
                        color = new LuxaforSharp.Color(red, green, blue);
                    }
                    catch
                    {
                        throw new ConsoleHelpAsException("Supplied color is not valid");
                    }
                }

                // Brightness applies to named and hex colors alike. At 100 the value is unchanged,
                // and at 0 the result is black.
                color = ColorUtils.BrightenColor(color, brightness);

                // Constructing Control blocks until each found device has answered with its serial
                // number or been dropped after a five-second timeout. SetColor then blocks until
                // the color has been sent.
                var control = new Control();
                control.SetColor(color);

                return Success;
            }
            catch (Exception e)
            {
                // Help exceptions are rethrown for the dispatcher to display. Everything else is
                // printed with its stack trace and yields exit code 2.
                if (!(e is ConsoleHelpAsException))
                {
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                    return Failure;
                }
                throw;
            }
        }
    }
}
