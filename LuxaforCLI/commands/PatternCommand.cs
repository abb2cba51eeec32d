/*
 * Implements the "pattern" command. It resolves the argument as a pattern title, falling back to a
 * numeric id, then plays it on all connected devices through a new Control, optionally blocking
 * until the devices report the pattern ended. Invalid input throws ConsoleHelpAsException for the
 * dispatcher to show. Other exceptions are printed to standard error and return exit code 2.
 */
using System;
using ManyConsole;
using LuxaforCLI.resources;
using LuxaforCLI.lux;

namespace LuxaforCLI.commands
{
    public class PatternCommand : ConsoleCommand
    {
        private const int Success = 0;
        private const int Failure = 2;

        private bool InputWait { get; set; }
        private String InputPattern { get; set; }

        public PatternCommand()
        {
            IsCommand("pattern", "Play pattern on currently connected devices");
            HasLongDescription("This can be used to play pattern on your current devices using pattern argument.");

            // The flag needs no value; its presence alone sets it. PlayPattern then waits up to 15
            // seconds per device for the end report.
            HasOption("w|wait", "Wait for played patterns to end.", w =>
            {
                InputWait = true;
            });

            HasAdditionalArgumentsBetween(0, 1, " <pattern name or id>");
        }

        override public int Run(string[] remainingArguments)
        {
            // Without an argument, the pattern ids and titles are listed as help.
            if (remainingArguments.Length == 0)
            {
                throw new ConsoleHelpAsException("Available pattern ids and names: \n" + Patterns.GetPatternList());
            }

            InputPattern = remainingArguments[0];
            try
            {
                // The title is tried first. If no title matches, the text must parse as an integer
                // id, e.g. "101" plays Red flashes.
                var pattern = Patterns.GetPatternByName(InputPattern);
                if (pattern == null)
                {
                    try
                    {
                        // Non-numeric or overflowing text makes Int32.Parse throw, which is turned
                        // into the invalid-pattern help.
                        pattern = Patterns.GetPatternById(Int32.Parse(InputPattern));
                    }
                    catch
                    {
                        throw new ConsoleHelpAsException("Supplied pattern is not valid");
                    }
                }

                // A well-formed number with no matching id arrives here as null.
                if (pattern == null)
                {
                    throw new ConsoleHelpAsException("Supplied pattern is not valid");
                }

                var control = new Control();
                control.PlayPattern(pattern, InputWait);

                return Success;
            }
            catch (Exception e)
            {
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
