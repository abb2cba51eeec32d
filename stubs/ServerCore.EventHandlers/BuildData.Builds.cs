// Part of the server stand-in (stubs/ServerCore): what a build keeps to have a stage run again (the stages it was
// queued with and the version of its configuration then) and to pass its queue conditions, and what a repository
// keeps of its changesets' files and users and of its own polling state.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.ServerCore.EventHandlers
{
	public partial class Configuration
	{
		private int _version;
		private string _versionStages;

		/// <summary>
		/// The configuration's version: it goes up when it is asked for with stages other than those of the last version.
		/// </summary>
		public int CurrentVersion()
		{
			lock (Stages)
			{
				var stages = string.Join("\n", Stages.Select(s => s.EditId + "|" + s.Name + "|" + s.Enabled + "|" + s.Outcome + "|" + s.Actions));
				if (stages != _versionStages)
				{
					_version++;
					_versionStages = stages;
				}
				return _version;
			}
		}
	}

	public partial class Build
	{
		/// <summary>
		/// The version of the configuration the build was queued with, and its stages then.
		/// </summary>
		public int ConfigurationVersion { get; set; }

		public List<StageDefinition> StageDefinitions { get; set; } = new List<StageDefinition>();

		/// <summary>
		/// The stage running now, if any.
		/// </summary>
		public StageDTO RunningStage { get; set; }

		/// <summary>
		/// The build number, as the expression $Build.Number$ names it.
		/// </summary>
		public int Number => BuildNumber;

		/// <summary>
		/// Whether the queue conditions that may be skipped are skipped.
		/// </summary>
		public bool SkipConditions { get; set; }

		/// <summary>
		/// The text with the build's expressions expanded; an unknown one is left as it is.
		/// </summary>
		public string Expand(string text)
		{
			return ExpressionExpander.Expand(this, text, null, false, null).Value;
		}
	}

	public partial class Repository
	{
		/// <summary>
		/// What the repository's plug-in keeps between two checks.
		/// </summary>
		public Dictionary<string, string> State { get; } = new Dictionary<string, string>();

		/// <summary>
		/// When the repository's plug-in last checked it.
		/// </summary>
		public DateTime? LastChecked { get; set; }
	}

	public partial class Changeset
	{
		public List<SourceFileDTO> Files { get; } = new List<SourceFileDTO>();

		/// <summary>
		/// Who made the changeset, as the repository names them, and the user of this server that name was resolved to;
		/// when it could not be, why.
		/// </summary>
		public string RepositoryUserName { get; set; }

		/// <summary>
		/// The revisions the changeset follows, as the repository names them.
		/// </summary>
		public string Parents { get; set; }

		public Guid? UserId { get; set; }

		public string ErrorMessage { get; set; }
	}
}
