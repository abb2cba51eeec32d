// Part of the server stand-in (stubs/ServerCore): the builds, variables and repositories the builds module keeps, in
// memory for as long as the server runs, as the build event handlers see them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.ServerCore.EventHandlers
{
	/// <summary>
	/// Everything the builds module holds: projects with their configurations, repositories, server variables and builds.
	/// </summary>
	public partial class BuildServerData
	{
		private int _lastBuildId;

		public List<Project> Projects { get; } = new List<Project>();

		public List<Repository> Repositories { get; } = new List<Repository>();

		/// <summary>
		/// The application variables; projects and configurations hold their own.
		/// </summary>
		public List<ServerVariable> ApplicationVariables { get; } = new List<ServerVariable>();

		public List<Build> Builds { get; } = new List<Build>();

		/// <summary>
		/// The address the web front end registered (http://host:port), where the links to its pages start; null until it has.
		/// </summary>
		public string WebUrl { get; set; }

		/// <summary>
		/// The state each build event handler keeps per build: (build id, handler id) to name and value.
		/// </summary>
		internal Dictionary<Tuple<int, Guid>, Dictionary<string, string>> BuildEventStates { get; } = new Dictionary<Tuple<int, Guid>, Dictionary<string, string>>();

		/// <summary>
		/// The items a handler caches during a build: (build id, handler id, key) to the item and when it was stored.
		/// </summary>
		internal Dictionary<Tuple<int, Guid, string>, Tuple<object, DateTime>> BuildEventHandlerCache { get; } = new Dictionary<Tuple<int, Guid, string>, Tuple<object, DateTime>>();

		public Project AddProject(string name)
		{
			var project = new Project(name);
			lock (this)
				Projects.Add(project);
			return project;
		}

		public Repository AddRepository(string name, string repositoryType, string url, bool tagAware = true)
		{
			var repository = new Repository(name, repositoryType, url) { TagAware = tagAware };
			lock (this)
				Repositories.Add(repository);
			return repository;
		}

		/// <summary>
		/// Creates a build of the configuration on the newest changeset of each of its repositories, with the
		/// configuration's variables (and their defaults from the project and application variables) as build variables.
		/// </summary>
		public Build CreateBuild(Configuration configuration, string workspacePath, string artifactsPath)
		{
			lock (this)
			{
				var build = new Build(++_lastBuildId, configuration, workspacePath, artifactsPath);
				var order = 0;
				foreach (var repository in configuration.Repositories)
				{
					var changeset = repository.Changesets.LastOrDefault();
					if (changeset != null)
						build.Changesets.Add(new BuildChangeset(repository.Id, ++order, changeset) { Repository = repository });
				}
				foreach (var variable in ServerVariablesOf(configuration).Reverse())
					build.Variables[variable.Name] = new BuildVariable(variable.Name, variable.Value, variable.IsSecure);
				Builds.Add(build);
				return build;
			}
		}

		public Build GetBuild(int buildId)
		{
			lock (this)
				return Builds.FirstOrDefault(b => b.Id == buildId);
		}

		public bool RemoveBuild(Build build)
		{
			lock (this)
				return Builds.Remove(build);
		}

		public Project GetProject(Guid projectId)
		{
			lock (this)
				return Projects.FirstOrDefault(p => p.Id == projectId);
		}

		public Configuration GetConfiguration(Guid configurationId)
		{
			lock (this)
				return Projects.SelectMany(p => p.Configurations).FirstOrDefault(c => c.Id == configurationId);
		}

		public Repository GetRepository(Guid repositoryId)
		{
			lock (this)
				return Repositories.FirstOrDefault(r => r.Id == repositoryId);
		}

		/// <summary>
		/// The server variable of that name nearest to the configuration: its own, else its project's, else the application's.
		/// </summary>
		public ServerVariable FindServerVariable(Configuration configuration, string name)
		{
			return ServerVariablesOf(configuration).FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The server variables a configuration sees, nearest first.
		/// </summary>
		private IEnumerable<ServerVariable> ServerVariablesOf(Configuration configuration)
		{
			return configuration.Variables.Concat(configuration.Project.Variables).Concat(ApplicationVariables);
		}
	}

	public partial class Project : IProjectInfo
	{
		public Project(string name)
		{
			Id = Guid.NewGuid();
			Name = name;
			Slug = Slugs.Of(name);
		}

		public Guid Id { get; }

		public string Name { get; set; }

		public string Slug { get; set; }

		public string Description { get; set; }

		public string VersionFormat { get; set; }

		/// <summary>
		/// The number of the next build of a configuration that keeps to the project's versioning.
		/// </summary>
		public int NextBuildNumber { get; set; } = 1;

		public bool DecrementBuildNumberOnDiscard { get; set; }

		public int DailyBuildNumberResetNumber { get; set; }

		public List<Configuration> Configurations { get; } = new List<Configuration>();

		public List<ServerVariable> Variables { get; } = new List<ServerVariable>();

		public Configuration AddConfiguration(string name)
		{
			var configuration = new Configuration(this, name);
			Configurations.Add(configuration);
			return configuration;
		}
	}

	public partial class Configuration : IConfigurationInfo
	{
		public Configuration(Project project, string name)
		{
			Id = Guid.NewGuid();
			Project = project;
			Name = name;
			Slug = Slugs.Of(name);
		}

		public Guid Id { get; }

		public Project Project { get; }

		public string Name { get; set; }

		public string Slug { get; set; }

		public string Description { get; set; }

		public bool Enabled { get; set; } = true;

		public string VersionFormat { get; set; }

		/// <summary>
		/// The number the next build of the configuration gets when it sets a version format of its own; else the
		/// project's next number is taken.
		/// </summary>
		public int NextBuildNumber { get; set; } = 1;

		public List<TriggerDTO> Triggers { get; } = new List<TriggerDTO>();

		/// <summary>
		/// The stages, in the order they run.
		/// </summary>
		public List<StageDefinition> Stages { get; } = new List<StageDefinition>();

		public List<Repository> Repositories { get; } = new List<Repository>();

		public List<ServerVariable> Variables { get; } = new List<ServerVariable>();

		/// <summary>
		/// The build event handlers of the configuration, in the order they are run for an event.
		/// </summary>
		public List<ConfiguredEventHandler> EventHandlers { get; } = new List<ConfiguredEventHandler>();

		public StageDefinition AddStage(string name)
		{
			var stage = new StageDefinition(name);
			Stages.Add(stage);
			return stage;
		}
	}

	public partial class StageDefinition
	{
		public StageDefinition(string name)
			: this(Guid.NewGuid(), name)
		{
		}

		public StageDefinition(Guid editId, string name)
		{
			EditId = editId;
			Name = name;
		}

		/// <summary>
		/// The id the stage keeps across edits of the configuration, which handlers store to select it.
		/// </summary>
		public Guid EditId { get; }

		public string Name { get; set; }

		public bool Enabled { get; set; } = true;

		/// <summary>
		/// The stage's actions as the workflow editor saves them.
		/// </summary>
		public string Actions { get; set; }

		/// <summary>
		/// What the stage's actions come to when the stage runs (the stand-in runs no actions of its own).
		/// </summary>
		public Result Outcome { get; set; } = Result.Success;
	}

	/// <summary>
	/// A build event handler as it is set up on a configuration.
	/// </summary>
	public class ConfiguredEventHandler
	{
		public ConfiguredEventHandler(BuildEventHandlerPlugIn plugIn, string name)
		{
			Id = Guid.NewGuid();
			PlugIn = plugIn;
			Name = name;
		}

		public Guid Id { get; }

		public BuildEventHandlerPlugIn PlugIn { get; }

		public string Name { get; set; }

		public string Description { get; set; }

		public bool Enabled { get; set; } = true;

		/// <summary>
		/// The property values the handler was saved with, as the form sent them.
		/// </summary>
		public PlugInDTO Settings { get; set; }
	}

	/// <summary>
	/// A variable of the application, a project or a configuration; a build starts with its value and may write it back.
	/// </summary>
	public class ServerVariable
	{
		public ServerVariable(string name, string value, bool isSecure = false)
		{
			Id = Guid.NewGuid();
			Name = name;
			Value = value;
			IsSecure = isSecure;
		}

		public Guid Id { get; }

		public string Name { get; set; }

		public string Value { get; set; }

		public bool IsSecure { get; set; }

		/// <summary>
		/// How the variable is described (and a configuration's prompted for), as it was saved (its name and value are
		/// the ones above).
		/// </summary>
		public VariableDTO Details { get; set; }

		/// <summary>
		/// The build that holds the variable's write lock, if any.
		/// </summary>
		public int? LockedByBuildId { get; set; }
	}

	public class BuildVariable
	{
		public BuildVariable(string name, string value, bool isSecure = false)
		{
			Name = name;
			Value = value;
			IsSecure = isSecure;
		}

		public string Name { get; }

		public string Value { get; set; }

		public bool IsSecure { get; }
	}

	public partial class Build : IBuildInfo
	{
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		internal Build(int id, Configuration configuration, string workspacePath, string artifactsPath)
		{
			Id = id;
			Configuration = configuration;
			BuildNumber = id;
			Version = "1.0." + id;
			WorkspacePath = workspacePath;
			ArtifactsPath = artifactsPath;
		}

		public int Id { get; }

		public Configuration Configuration { get; }

		IProjectInfo IBuildInfo.Project => Configuration.Project;

		IConfigurationInfo IBuildInfo.Configuration => Configuration;

		public string Version { get; set; }

		public int BuildNumber { get; set; }

		/// <summary>
		/// Where the build is shown in the web front end.
		/// </summary>
		public string LinkUrl { get; set; }

		public string WorkspacePath { get; }

		/// <summary>
		/// Where the files the build's workspace rules copied back to the server are kept.
		/// </summary>
		public string ArtifactsPath { get; }

		public List<BuildChangeset> Changesets { get; } = new List<BuildChangeset>();

		IList<IChangesetInfo> IBuildInfo.Changesets => Changesets.Cast<IChangesetInfo>().ToList();

		public Dictionary<string, BuildVariable> Variables { get; } = new Dictionary<string, BuildVariable>(StringComparer.OrdinalIgnoreCase);

		public Result Result { get; set; } = Result.Success;

		public BuildLog Log { get; } = new BuildLog();

		/// <summary>
		/// The build's status lines, which handlers keep up to date while they wait on other servers.
		/// </summary>
		public List<string> StatusLines { get; } = new List<string>();

		/// <summary>
		/// What the build event handlers were asked and did, in order.
		/// </summary>
		public List<EventHandlerRun> EventHandlerRuns { get; } = new List<EventHandlerRun>();

		public bool IsStopRequested => _stop.IsCancellationRequested;

		public CancellationToken CancellationToken => _stop.Token;

		public BuildState State { get; set; } = BuildState.Pending;

		public DateTime Created { get; } = DateTime.UtcNow;

		public DateTime? Started { get; set; }

		public DateTime? Finished { get; set; }

		public BuildPriority Priority { get; set; }

		public string StartComment { get; set; }

		public string StartedBy { get; set; }

		public string StartedFromIPAddress { get; set; }

		/// <summary>
		/// Each state the build reached, in order.
		/// </summary>
		public List<BuildStatusDTO> StatusHistory { get; } = new List<BuildStatusDTO>();

		/// <summary>
		/// The stages the build ran or is running, in order.
		/// </summary>
		public List<StageDTO> Stages { get; } = new List<StageDTO>();

		public List<CommentDTO> Comments { get; } = new List<CommentDTO>();

		public List<string> Tags { get; } = new List<string>();

		public DateTime? Pinned { get; set; }

		public string PinComment { get; set; }

		public void Stop()
		{
			_stop.Cancel();
		}
	}

	/// <summary>
	/// The log of a build, which build event handlers write to through their context.
	/// </summary>
	public class BuildLog : ISteppingLog
	{
		private readonly List<Message> _messages = new List<Message>();

		public IList<Message> Messages
		{
			get
			{
				lock (_messages)
					return _messages.ToList();
			}
		}

		public void Add(Message message)
		{
			lock (_messages)
				_messages.Add(message);
		}
	}

	/// <summary>
	/// A changeset of a repository that a build is made of.
	/// </summary>
	public class BuildChangeset : IChangesetInfo
	{
		public BuildChangeset(Guid repositoryId, int orderNumber, Changeset changeset)
		{
			RepositoryId = repositoryId;
			OrderNumber = orderNumber;
			Changeset = changeset;
		}

		public Guid RepositoryId { get; }

		/// <summary>
		/// The repository the changeset is of, when the build was made from it.
		/// </summary>
		public Repository Repository { get; set; }

		public int OrderNumber { get; }

		public Changeset Changeset { get; }

		public DateTime Created => Changeset.Created;

		public string RepositoryChangeId => Changeset.Id;

		public string Branch => Changeset.Branch.Path;
	}

	public partial class Repository : IRepositoryInfo, IRepository
	{
		public Repository(string name, string repositoryType, string url)
		{
			Id = Guid.NewGuid();
			Name = name;
			RepositoryType = repositoryType;
			RepositoryUrl = url;
			Enabled = true;
		}

		public Guid Id { get; }

		public string Name { get; set; }

		public string Description { get; set; }

		public bool Enabled { get; set; }

		public string RepositoryType { get; }

		/// <summary>
		/// The repository plug-in's property values, as the form sent them.
		/// </summary>
		public PlugInDTO Settings { get; set; }

		public int Interval { get; set; }

		public string ChangesetExcludePatterns { get; set; }

		/// <summary>
		/// The project the repository is kept for, or none for every project; a configuration's own repository has both.
		/// </summary>
		public Guid? ProjectId { get; set; }

		public Guid? ConfigurationId { get; set; }

		public string RepositoryUrl { get; set; }

		public bool TagAware { get; set; }

		/// <summary>
		/// The URL without any user name or password in it, and without a trailing "/" or ".git".
		/// </summary>
		public string NormalisedRepositoryUrl
		{
			get
			{
				var url = RepositoryUrl?.Trim();
				if (string.IsNullOrEmpty(url))
					return url;
				if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.UserInfo.Length > 0)
					url = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty }.Uri.ToString();
				url = url.TrimEnd('/');
				return url.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? url.Substring(0, url.Length - 4) : url;
			}
		}

		/// <summary>
		/// The changesets read from the repository, oldest first.
		/// </summary>
		public List<Changeset> Changesets { get; } = new List<Changeset>();

		/// <summary>
		/// How many times a build event handler asked for the repository to be polled.
		/// </summary>
		public int ForcedPolls { get; set; }

		public Changeset AddChangeset(string id, string branch, string comment)
		{
			var changeset = new Changeset(id, branch, comment, DateTime.UtcNow);
			lock (Changesets)
				Changesets.Add(changeset);
			return changeset;
		}

		/// <summary>
		/// True for the repository of that name (any case) whose URL reaches another machine.
		/// </summary>
		public bool HasMatchingNameAndValidRemoteUrl(string name)
		{
			if (!string.Equals(Name, name?.Trim(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(RepositoryUrl))
				return false;
			var url = RepositoryUrl.Trim();
			if (url.StartsWith("git@", StringComparison.OrdinalIgnoreCase))
				return true;
			return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsFile;
		}

		public Changeset FindTag(string tagName)
		{
			lock (Changesets)
				return Changesets.FirstOrDefault(c => c.Tags.Contains(tagName));
		}
	}

	public partial class Changeset : IChangeset
	{
		public Changeset(string id, string branch, string comment, DateTime created)
		{
			Id = id;
			Branch = new RepositoryBranch(branch);
			Comment = comment;
			Created = created;
		}

		public string Id { get; }

		public RepositoryBranch Branch { get; }

		IRepositoryBranch IChangeset.Branch => Branch;

		public string Comment { get; }

		public DateTime Created { get; }

		public List<string> Tags { get; } = new List<string>();
	}

	public class RepositoryBranch : IRepositoryBranch
	{
		public RepositoryBranch(string path)
		{
			Path = path;
		}

		public string Path { get; }
	}

	/// <summary>
	/// The build details sent to deployment servers.
	/// </summary>
	public class BuildInformation : IBuildInformation
	{
		public string BuildEnvironment { get; set; }

		public string BuildNumber { get; set; }

		public string BuildUrl { get; set; }

		public string Branch { get; set; }

		public string VcsType { get; set; }

		public string VcsRoot { get; set; }

		public string VcsCommitNumber { get; set; }

		public List<BuildInformationCommit> Commits { get; set; } = new List<BuildInformationCommit>();
	}

	public class BuildInformationCommit
	{
		public string Id { get; set; }

		public string Comment { get; set; }
	}

	internal static class Slugs
	{
		public static string Of(string name)
		{
			return new string((name ?? string.Empty).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
		}
	}
}
