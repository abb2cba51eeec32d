// Stand-in for ManyConsole's ConsoleCommand (ManyConsole is not served): only the members LuxaforCLI
// calls; the options are parsed by Mono.Options.
using Mono.Options;

namespace ManyConsole
{
    /// <summary>
    /// A command of the program: its name, help texts, options and the number of arguments it takes.
    /// </summary>
    public abstract class ConsoleCommand
    {
        internal string Command { get; private set; }
        internal string OneLineDescription { get; private set; }
        internal string LongDescription { get; private set; }
        internal OptionSet Options { get; } = new OptionSet();
        internal int? AdditionalArgumentsMin { get; private set; }
        internal int? AdditionalArgumentsMax { get; private set; }
        internal string AdditionalArgumentsHelpText { get; private set; } = "";

        public void IsCommand(string command, string oneLineDescription)
        {
            Command = command;
            OneLineDescription = oneLineDescription;
        }

        public void HasLongDescription(string longDescription)
        {
            LongDescription = longDescription;
        }

        /// <summary>
        /// The prototype is Mono.Options syntax: "w|wait" is a flag, "b|brightness:" takes an optional value.
        /// </summary>
        public void HasOption(string prototype, string description, System.Action<string> action)
        {
            Options.Add(prototype, description, action);
        }

        public void HasAdditionalArgumentsBetween(int? min, int? max, string helpText)
        {
            AdditionalArgumentsMin = min;
            AdditionalArgumentsMax = max;
            AdditionalArgumentsHelpText = helpText;
        }

        public abstract int Run(string[] remainingArguments);
    }
}
