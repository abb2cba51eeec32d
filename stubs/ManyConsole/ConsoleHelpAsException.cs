// Stand-in for ManyConsole's ConsoleHelpAsException (ManyConsole is not served).
using System;

namespace ManyConsole
{
    /// <summary>
    /// Thrown by a command to end with its message followed by the command's help.
    /// </summary>
    public class ConsoleHelpAsException : Exception
    {
        public ConsoleHelpAsException(string message) : base(message)
        {
        }
    }
}
