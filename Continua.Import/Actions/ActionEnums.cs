namespace Continua.Modules.Builds.API.Actions
{
	/// <summary>
	/// How an action compares a command's exit code with the one expected.
	/// </summary>
	public enum ExitCodeEqualityOperator
	{
		EqualTo,
		NotEqualTo,
		GreaterThan,
		LessThan
	}

	public enum MSBuildVerbosity
	{
		Quiet,
		Minimal,
		Normal,
		Detailed,
		Diagnostic
	}
}
