namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Runs a FinalBuilder project.
	/// </summary>
	public class FinalBuilderAction : Stepping.Common.Action
	{
		public string ProjectFile { get; set; }

		/// <summary>
		/// The property collector that finds FinalBuilder, for example "FinalBuilder.7".
		/// </summary>
		public string PropertyNamespace { get; set; }

		/// <summary>
		/// "name=value" pairs passed to the project, one an entry.
		/// </summary>
		public string[] Variables { get; set; }
	}
}
