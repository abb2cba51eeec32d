// Stand-in for ManyConsole's ConsoleCommandDispatcher (ManyConsole is not served): only the members
// LuxaforCLI calls; the options are parsed by Mono.Options.
using Mono.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ManyConsole
{
    public static class ConsoleCommandDispatcher
    {
        /// <summary>
        /// Help and usage errors return -1; otherwise the command's own exit code.
        /// </summary>
        private const int HelpExitCode = -1;

        /// <summary>
        /// The first argument names the command; the rest goes to its options and Run. With no or an
        /// unknown command name the list of commands is printed.
        /// </summary>
        public static int DispatchCommand(IEnumerable<ConsoleCommand> commands, string[] arguments, TextWriter consoleOut)
        {
            var commandList = commands.ToList();
            var command = arguments.Length == 0
                ? null
                : commandList.FirstOrDefault(c => string.Equals(c.Command, arguments[0], StringComparison.OrdinalIgnoreCase));

            if (command == null)
            {
                if (arguments.Length > 0)
                    consoleOut.WriteLine($"Unknown command '{arguments[0]}'.");
                consoleOut.WriteLine("Available commands are:");
                foreach (var c in commandList)
                    consoleOut.WriteLine($"    {c.Command,-15} - {c.OneLineDescription}");
                return HelpExitCode;
            }

            try
            {
                var remainingArguments = command.Options.Parse(arguments.Skip(1)).ToArray();

                if (remainingArguments.Length < command.AdditionalArgumentsMin)
                    throw new ConsoleHelpAsException($"Invalid number of arguments-- expected {command.AdditionalArgumentsMin} more.");
                if (remainingArguments.Length > command.AdditionalArgumentsMax)
                    throw new ConsoleHelpAsException("Extra parameters specified: " + string.Join(", ", remainingArguments.Skip(command.AdditionalArgumentsMax.Value)));

                return command.Run(remainingArguments);
            }
            catch (Exception e) when (e is ConsoleHelpAsException || e is OptionException)
            {
                consoleOut.WriteLine(e.Message);
                ShowCommandHelp(command, consoleOut);
                return HelpExitCode;
            }
        }

        /// <summary>
        /// Every non-abstract ConsoleCommand with a parameterless constructor, ordered by full name.
        /// </summary>
        public static IEnumerable<ConsoleCommand> FindCommandsInSameAssemblyAs(Type typeInSameAssembly)
        {
            return typeInSameAssembly.Assembly.GetTypes()
                .Where(t => typeof(ConsoleCommand).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.FullName)
                .Select(t => (ConsoleCommand)Activator.CreateInstance(t))
                .ToList();
        }

        private static void ShowCommandHelp(ConsoleCommand command, TextWriter consoleOut)
        {
            consoleOut.WriteLine();
            consoleOut.WriteLine($"'{command.Command}' - {command.OneLineDescription}");
            if (!string.IsNullOrEmpty(command.LongDescription))
            {
                consoleOut.WriteLine();
                consoleOut.WriteLine(command.LongDescription);
            }
            consoleOut.WriteLine();
            consoleOut.WriteLine($"Expected usage: {command.Command} <options> {command.AdditionalArgumentsHelpText.Trim()}");
            consoleOut.WriteLine("<options> available:");
            command.Options.WriteOptionDescriptions(consoleOut);
        }
    }
}
