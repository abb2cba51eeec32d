namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Runs Ant targets of a build file.
	/// </summary>
	public class AntAction : Stepping.Common.Action
	{
		public string BuildFile { get; set; }

		public string[] AntTargets { get; set; }

		/// <summary>
		/// "name=value" pairs, one an entry.
		/// </summary>
		public string[] Properties { get; set; }
	}
}
