namespace Continua.Stepping.Common
{
	/// <summary>
	/// A build action of a stage. The actions of a stage are chained through Next, in the order they
	/// run.
	/// </summary>
	public abstract class Action
	{
		public string Name { get; set; }

		public Action Next { get; set; }
	}
}
