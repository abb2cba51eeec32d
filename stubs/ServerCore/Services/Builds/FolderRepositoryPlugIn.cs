// Stand-in for the server core: the stand-in's own plain repository type, since the server's repository plug-ins are
// not part of this code. A folder on the server is the repository: each check that finds its files added, changed or
// deleted since the last one records a changeset of those files. With it comes the execution context the server hands
// a repository plug-in when it checks the repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.ServerCore.EventHandlers;

namespace Continua.Server.Services
{
	[PlugIn("Repositories", "Folder")]
	public class FolderRepositoryPlugIn : RepositoryPlugIn
	{
		[PlugInProperty("Folder", "Path", Type = PlugInPropertyType.GeneralTextBox, IsRequired = true, Validation = PluginValidationType.Required, IsIdentifying = true, RequiresReset = true,
			Description = "The full path of the folder on the server whose files make up the repository.")]
		public string Path { get; set; }

		public override string GetDescription()
		{
			return "A folder on the server: " + Path;
		}

		public override string GetRepoTypeName()
		{
			return "Folder";
		}

		public override string GetRepoUrl()
		{
			return Path;
		}

		public override bool Validate(IRepositoryExecutionContext context)
		{
			return !string.IsNullOrWhiteSpace(Path) && System.IO.Path.IsPathRooted(Path) && Directory.Exists(Path);
		}

		public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			return Validate(context);
		}

		/// <summary>
		/// The folder keeps no history: it can be brought only to its newest changeset, by copying its files to the cache.
		/// </summary>
		public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
		{
			cache.CreateFolderIfMissing();
			foreach (var file in Stamps().Keys)
			{
				var target = System.IO.Path.Combine(cache.Folder, file);
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
				File.Copy(System.IO.Path.Combine(Path, file), target, true);
			}
			return true;
		}

		/// <summary>
		/// Compares the folder's files (their size and time of last change) with those the last check found, kept in the
		/// repository state, and gives one changeset of the files added, modified and deleted since, if any.
		/// </summary>
		public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			if (!Validate(context))
				throw new DirectoryNotFoundException("The folder '" + Path + "' does not exist.");

			var stamps = Stamps();
			var added = stamps.Keys.Where(f => !context.RepositoryState.ContainsKey(f)).ToList();
			var modified = stamps.Keys.Where(f => context.RepositoryState.TryGetValue(f, out var stamp) && stamp != stamps[f]).ToList();
			var deleted = context.RepositoryState.Keys.Where(f => !stamps.ContainsKey(f)).ToList();
			context.LastChecked = DateTime.UtcNow;
			if (added.Count + modified.Count + deleted.Count == 0)
				return new IChangeset[0];

			int.TryParse(context.LastChangeSetRevision, out var last);
			var revision = (last + 1).ToString();
			var changeset = context.ChangesetFactory.Create(context.BranchFactory.Create("default"), Environment.UserName, context.LastChecked, revision,
				$"{added.Count} added, {modified.Count} modified, {deleted.Count} deleted", context.LastChangeSetRevision);
			foreach (var file in added.Select(f => Tuple.Create(f, RepositoryAction.Added)).Concat(modified.Select(f => Tuple.Create(f, RepositoryAction.Modified))).Concat(deleted.Select(f => Tuple.Create(f, RepositoryAction.Deleted))).OrderBy(f => f.Item1, StringComparer.Ordinal))
			{
				var slash = file.Item1.LastIndexOf('/');
				context.ChangesetFactory.CreateFile(changeset, System.IO.Path.Combine(Path, file.Item1), slash < 0 ? string.Empty : file.Item1.Substring(0, slash), file.Item1.Substring(slash + 1), context.LastChecked, file.Item2, file.Item2.ToString());
			}

			context.RepositoryState.Clear();
			foreach (var stamp in stamps)
				context.RepositoryState[stamp.Key] = stamp.Value;
			context.LastChangeSetRevision = revision;
			context.LastChangeSetDateTime = context.LastChecked;
			return new[] { changeset };
		}

		/// <summary>
		/// The entries of the folder's sub-folder at that path (relative, with "/" between names), sub-folders ending in "/".
		/// </summary>
		public IEnumerable<string> GetEntries(string path)
		{
			var root = System.IO.Path.GetFullPath(Path).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, (path ?? string.Empty).TrimStart('/', '\\')));
			if (!(folder + System.IO.Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal) || !Directory.Exists(folder))
				return new string[0];
			return Directory.GetDirectories(folder).Select(d => Relative(root, d) + "/")
				.Concat(Directory.GetFiles(folder).Select(f => Relative(root, f)))
				.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>
		/// Each file of the folder and below (relative, with "/" between names) with its size and time of last change.
		/// </summary>
		private Dictionary<string, string> Stamps()
		{
			var root = System.IO.Path.GetFullPath(Path).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f))
				.ToDictionary(f => Relative(root, f.FullName), f => f.Length + "@" + f.LastWriteTimeUtc.Ticks);
		}

		private static string Relative(string root, string path)
		{
			return path.Substring(root.Length).Replace(System.IO.Path.DirectorySeparatorChar, '/');
		}
	}

	/// <summary>
	/// What a repository plug-in is handed when the server checks its repository: the repository's state and the
	/// factories its changesets, files and branches are made with. Checks run on the server, never on an agent.
	/// </summary>
	internal sealed class RepositoryExecutionContext : IRepositoryExecutionContext, IChangesetFactory, IRepositoryBranchFactory
	{
		private readonly Repository _repository;

		public RepositoryExecutionContext(Repository repository)
		{
			_repository = repository;
			var last = repository.Changesets.LastOrDefault();
			LastChangeSetRevision = last?.Id;
			LastChangeSetBranch = last?.Branch.Path;
			LastChangeSetDateTime = last?.Created;
		}

		/// <summary>
		/// A check is not reported while it runs: the caller waits for it.
		/// </summary>
		public void ResetCurrentOperation()
		{
		}

		public void SetCurrentOperation(string currentOperation)
		{
		}

		public Guid ExecutionId { get; } = Guid.NewGuid();

		public CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();

		public CancellationTokenSource ResetCancelTokenSource { get; } = new CancellationTokenSource();

		public IDictionary<string, string> ServerProperties { get; } = new Dictionary<string, string>();

		public bool IsOnAgent => false;

		public void RequestTerminate(bool resetting = false)
		{
			(resetting ? ResetCancelTokenSource : CancelTokenSource).Cancel();
		}

		/// <summary>
		/// The tokens are made with the context, one per check.
		/// </summary>
		public void SetCancellationTokens()
		{
		}

		public DateTime LatestCachedUpdate { get; set; }

		public DateTime LastChecked { get; set; }

		public int LastChangeSetID { get; set; }

		public string LastChangeSetRevision { get; set; }

		public string LastChangeSetBranch { get; set; }

		public DateTime? LastChangeSetDateTime { get; set; }

		public string RepositoryShortId => _repository.Id.ToString("N").Substring(0, 8);

		public Guid RepositoryId => _repository.Id;

		public int RepositoryTimeout => -1;

		public Dictionary<string, string> RepositoryState => _repository.State;

		public string RepositoryName => _repository.Name;

		/// <summary>
		/// The repository types of this server read no tags.
		/// </summary>
		public ITagFactory RevisionTagFactory => null;

		public ITagInfoFactory TagInfoFactory => null;

		public IChangesetFactory ChangesetFactory => this;

		public IRepositoryBranchFactory BranchFactory => this;

		public string OpenBranchListHashCode { get; set; }

		/// <summary>
		/// The state is the repository's own, kept as it is changed.
		/// </summary>
		public void SaveRepoData()
		{
		}

		public bool CheckoutFiles => false;

		public string PathExcludePatterns { get; set; }

		public string PathIncludePatterns { get; set; }

		public int PreviousLastChangeSetID { get; set; }

		public string PreviousLastChangeSetRevision { get; set; }

		public DateTime? PreviousLastChangeSetDateTime { get; set; }

		public string PreviousLastChangeSetBranch { get; set; }

		public bool? IsFullClone { get; set; }

		/// <summary>
		/// A repository's settings are used as they were saved: this server expands no expressions in them.
		/// </summary>
		public string ExpandQueryExpression(string expression, bool throwOnError = true)
		{
			return expression;
		}

		public (bool, string) ValidateExpression(string text)
		{
			return (true, null);
		}

		public void Dispose()
		{
			CancelTokenSource.Dispose();
			ResetCancelTokenSource.Dispose();
		}

		public IChangeset Create(IRepositoryBranch branch, string userName, DateTime created, string changesetReference, string comment = null, string parents = null, bool triggerBuild = true, int orderNumber = 0)
		{
			return new Changeset(changesetReference, branch.Path, comment, created) { RepositoryUserName = userName, Parents = parents };
		}

		public IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date)
		{
			return CreateFile(changeset, repositoryPath, relativePath, name, date, RepositoryAction.Unknown, null);
		}

		public IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, RepositoryAction action, string actionName)
		{
			var path = string.IsNullOrEmpty(relativePath) ? name : relativePath + "/" + name;
			var file = new ChangesetFile { File = new SourceFileDTO { Action = actionName ?? action.ToString(), RelativePath = path, RelativePathAndFile = path } };
			((Changeset)changeset).Files.Add(file.File);
			return file;
		}

		public IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, string version, RepositoryAction action, string actionName, string username)
		{
			return CreateFile(changeset, repositoryPath, relativePath, name, date, action, actionName);
		}

		public IRepositoryBranch Create(string path, string displayName = null)
		{
			return new RepositoryBranch(path);
		}

		private sealed class ChangesetFile : IChangesetFile
		{
			public SourceFileDTO File { get; set; }
		}
	}
}
