/*
 * Copies standard input to the console and to every file path given on the command line, then
 * shows a countdown before exiting. Main first parses the arguments into output writers and two
 * delays, then reads input in blocks and writes each block to all outputs, then closes the files.
 * The failedAction text is updated before each risky step, so any exception's message names the
 * step that failed. Both the success and error paths end in PrintCloseDelayMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
namespace OutputToConsoleAndFiles
{
    class Program
    {
        private const int _defaultErrorDelayInSeconds = 20;
        private const int _defaultSuccessDelayInSeconds = 2;
        static int Main(string[] args)
        {
            string failedAction = string.Empty;
            int exitCode = 0;
            // Assigned here so the catch block has a delay even if parsing fails; a later "/e N"
            // replaces it.
            int errorDelay = _defaultErrorDelayInSeconds;
            try
            {
                char[] buffer = new char[1024];
                Dictionary<string, TextWriter> outputs = new Dictionary<string, TextWriter>();
                int closeDelay = _defaultSuccessDelayInSeconds;
                bool isReadError = false;
                bool isCloseDelay = false;
                // "/s N" sets the success delay and "/e N" sets the error delay, and a non-numeric
                // N gives 0. Every other argument is a file path, and a repeated path makes
                // Dictionary.Add throw.
                foreach (string arg in args)
                {
                    if (isCloseDelay)
                    {
                        if (!Int32.TryParse(arg, out closeDelay))
                            closeDelay = 0;
                        isCloseDelay = false;
                        continue;
                    }
                    isCloseDelay = arg == "/s";
                    if (isCloseDelay)
                        continue;

                    if (isReadError)
                    {
                        if (!Int32.TryParse(arg, out errorDelay))
                            errorDelay = 0;
                        isReadError = false;
                        continue;
                    }
                    isReadError = arg == "/e";
                    if (isReadError)
                        continue;

                    failedAction = $" opening file '{arg}'";
                    outputs.Add(arg, new StreamWriter(arg));
                }

                failedAction = " added console to list of outputs";
                // The console is added last, so each block goes to the files first and then to the
                // screen.
                outputs.Add("console", Console.Out);

                int numCharsRead;
                // ReadBlock returns fewer than 1024 chars only at end of input. For example, 2500
                // chars are read as 1024, 1024 and 452, and the loop stops after the 452.
                do
                {
                    failedAction = " reading block from input";
                    numCharsRead = Console.In.ReadBlock(buffer, 0, buffer.Length);
                    foreach (KeyValuePair<string, TextWriter> output in outputs)
                    {
                        failedAction = $" writing to '{output.Key}'";
                        output.Value.Write(buffer, 0, numCharsRead);
                    }
                }
                while (numCharsRead == buffer.Length);

                foreach (KeyValuePair<string, TextWriter> output in outputs)
                {
                    failedAction = $" closing '{output.Key}'";
                    // Only the StreamWriters are closed. Console.Out stays open for the status
                    // messages below.
                    if (output.Value != Console.Out)
                        output.Value.Close();
                }
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine();
                Console.WriteLine($"Success!");
                Console.WriteLine();

                // Keep this window open so the user can see the file names
                PrintCloseDelayMessage(closeDelay);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine($"Error{failedAction}: " + ex.Message);
                Console.WriteLine();

                // Keep this window open so the user can see the error
                exitCode = 1;
                PrintCloseDelayMessage(errorDelay);
            }
            return exitCode;
        }

        /// <summary>
        /// Rewrites the count at a fixed cursor position once a second. A delay of 3 shows "3
        /// seconds", "2 seconds." and "1 second..". A delay of zero or less prints only the prefix
        /// text.
        /// </summary>
        private static void PrintCloseDelayMessage(int delayInSeconds)
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.Write("This window will automatically close after ");

            int left = Console.CursorLeft;
            int top = Console.CursorTop;
            for (int i = 0; i < delayInSeconds; i++)
            {
                Console.SetCursorPosition(left, top);
                int remainingInSeconds = delayInSeconds - i;
                string dots = new string('.', i);
                string s = remainingInSeconds > 1 ? "seconds" : "second";
                Console.Write($"{remainingInSeconds} {s}{dots}");
                Thread.Sleep(1000);
            }
            Console.ResetColor();
        }
    }
}
