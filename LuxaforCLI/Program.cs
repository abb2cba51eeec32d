/*
 * Entry point: finds every ManyConsole command class in this assembly, such as the color and
 * pattern commands, dispatches the command-line arguments to the matching one and returns its exit
 * code.
 */
using ManyConsole;
using System;
using System.Collections.Generic;

namespace LuxaforCLI
{
    class Program
    {
        public static int Main(string[] args)
        {
            var commands = GetCommands();
            return ConsoleCommandDispatcher.DispatchCommand(commands, args, Console.Out);
        }

        public static IEnumerable<ConsoleCommand> GetCommands()
        {
            return ConsoleCommandDispatcher.FindCommandsInSameAssemblyAs(typeof(Program));
        }
    }
}
