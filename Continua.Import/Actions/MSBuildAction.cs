using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Builds a project or solution with MSBuild.
	/// </summary>
	public class MSBuildAction : Stepping.Common.Action
	{
		public string ProjectFile { get; set; }

		/// <summary>
		/// Targets separated by ';'.
		/// </summary>
		public string Targets { get; set; }

		/// <summary>
		/// "name=value" pairs, one an entry.
		/// </summary>
		public string[] Properties { get; set; }

		public MSBuildVerbosity Verbosity { get; set; }

		public int MaxCPUCount { get; set; }

		/// <summary>
		/// The property collector that finds MSBuild ("DotNet 4.0" and so on), or "Custom" with the
		/// tools version in CustomProperty.
		/// </summary>
		public string PropertyNamespace { get; set; }

		public string CustomProperty { get; set; }
	}
}
