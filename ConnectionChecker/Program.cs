/*
 * Console entry point that checks the first argument as a connection string and prints the
 * resulting error, or prints nothing on success.
 */
using System;
using System.Text;

namespace ConnectionChecker
{
    public class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                Console.OutputEncoding = Encoding.UTF8;
                if (args.Length < 1)
                {
                    Console.WriteLine("No connection string has been supplied.");
                    return;
                }
                var errorMessage = ConnectionChecker.CheckConnectionString(args[0]);
                // A null result means the connection opened, so nothing is written.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                    Console.WriteLine(errorMessage);
            }
            catch (Exception exception)
            {
                // Catches anything else that escapes, including a failure while setting the output
                // encoding.
                Console.WriteLine($"An error occurred when testing the connection string: {exception.Message}");
            }
        }
    }
}
