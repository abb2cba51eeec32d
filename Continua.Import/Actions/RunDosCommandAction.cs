/*
 * Holds the settings of a command action; ActionSerializer writes each set property as text, so
 * the bools always appear as "true" or "false" and ExitCodeOperator by its enum name.
 */
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Runs a DOS command or batch file.
	/// </summary>
	public class RunDosCommandAction : Stepping.Common.Action
	{
		public string Command { get; set; }

		public string WorkingDirectory { get; set; }

		public bool WaitForCommandCompletion { get; set; }

		public bool LogCommandOutput { get; set; }

		public bool CheckExitCode { get; set; }

		public ExitCodeEqualityOperator ExitCodeOperator { get; set; }

		public int ExpectedExitCode { get; set; }
	}
}
