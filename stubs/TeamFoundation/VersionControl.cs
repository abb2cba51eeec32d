// Stand-in for the Team Foundation version control client and server
// (Microsoft.TeamFoundation.VersionControl.Client), which are not served. Only the members the TFS
// client calls are here; they answer from the repository folders read by Repository.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// Only Full is defined here; the real enum also has None and OneLevel, which limit a query to
    /// the item itself or to one level below it.
    /// </summary>
    public enum RecursionType
    {
        Full
    }

    /// <summary>
    /// Only Any is defined here; the real enum also has NonDeleted and Deleted, which filter items
    /// by whether they are deleted.
    /// </summary>
    public enum DeletedState
    {
        Any
    }

    public enum ItemType
    {
        Any,
        Folder,
        File
    }

    [Flags]
    public enum ChangeType
    {
        Add = 1,
        Edit = 2,
        Encoding = 4,
        Rename = 8,
        Delete = 16,
        Undelete = 32,
        Branch = 64
    }

    public class VersionSpec
    {
        public static readonly VersionSpec Latest = new VersionSpec();

        internal VersionSpec()
        {
        }

        internal virtual int Resolve(Repository repository)
        {
            return repository.LatestChangesetId;
        }
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        private readonly int _changesetId;

        public ChangesetVersionSpec(int changesetId)
        {
            _changesetId = changesetId;
        }

        internal override int Resolve(Repository repository)
        {
            if (_changesetId > repository.LatestChangesetId)
            {
                throw new InvalidOperationException(string.Format("Changeset {0} does not exist in {1}.", _changesetId, repository.ServerItem));
            }

            return _changesetId;
        }
    }

    public class Item
    {
        private readonly ItemVersion _version;

        internal Item(ItemVersion version)
        {
            _version = version;
        }

        public string ServerItem { get { return _version.ServerItem; } }

        public int ItemId { get { return _version.ItemId; } }

        public ItemType ItemType { get { return _version.ItemType; } }

        /// <summary>
        /// 0 while the item exists; else the id of the changeset that deleted it.
        /// </summary>
        public int DeletionId { get { return _version.DeletionId; } }

        public long ContentLength { get { return _version.ContentLength; } }

        /// <summary>
        /// The MD5 hash of the content; empty for a folder.
        /// </summary>
        public byte[] HashValue { get { return _version.HashValue; } }

        /// <summary>
        /// Writes the content to the file, making its folder first when it is missing.
        /// </summary>
        public void DownloadFile(string localFileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localFileName));
            File.WriteAllBytes(localFileName, File.ReadAllBytes(_version.ContentFile));
        }

        public Stream DownloadFile()
        {
            return File.OpenRead(_version.ContentFile);
        }

        public int ChangesetId { get { return _version.ChangesetId; } }

        public DateTime CheckinDate { get { return _version.CheckinDate; } }
    }

    /// <summary>
    /// The folder repository is read without workspaces, so none is ever mapped.
    /// </summary>
    public class Workspace
    {
    }

    public class ItemSet
    {
        internal ItemSet(Item[] items)
        {
            Items = items;
        }

        public Item[] Items { get; private set; }
    }

    public class Change
    {
        internal Change(Item item, ChangeType changeType)
        {
            Item = item;
            ChangeType = changeType;
        }

        public Item Item { get; private set; }

        public ChangeType ChangeType { get; private set; }
    }

    public class Changeset
    {
        internal Changeset(ChangesetRecord record, IEnumerable<ChangeRecord> changes)
        {
            ChangesetId = record.ChangesetId;
            Comment = record.Comment;
            Committer = record.Committer;
            CreationDate = record.CreationDate;
            Changes = changes.Select(c => new Change(new Item(c.Version), c.ChangeType)).ToArray();
        }

        public int ChangesetId { get; private set; }

        public string Comment { get; private set; }

        public string Committer { get; private set; }

        public DateTime CreationDate { get; private set; }

        public Change[] Changes { get; set; }
    }

    public class TeamProject
    {
        internal TeamProject(string serverItem)
        {
            ServerItem = serverItem;
        }

        public string ServerItem { get; private set; }
    }

    public class ItemIdentifier
    {
        internal ItemIdentifier(string item, bool isDeleted)
        {
            Item = item;
            IsDeleted = isDeleted;
        }

        public string Item { get; private set; }

        public bool IsDeleted { get; private set; }
    }

    public class BranchProperties
    {
        internal BranchProperties(ItemIdentifier rootItem)
        {
            RootItem = rootItem;
        }

        public ItemIdentifier RootItem { get; private set; }
    }

    public class BranchObject
    {
        internal BranchObject(BranchProperties properties)
        {
            Properties = properties;
        }

        public BranchProperties Properties { get; private set; }
    }

    /// <summary>
    /// Serves the team projects kept as folders of the collection folder. Paths ignore case, and a
    /// trailing '/' is dropped.
    /// </summary>
    public class VersionControlServer
    {
        private readonly string _collectionFolder;
        private readonly Dictionary<string, Repository> _repositories = new Dictionary<string, Repository>(StringComparer.OrdinalIgnoreCase);

        internal VersionControlServer(string collectionFolder)
        {
            _collectionFolder = collectionFolder;
        }

        public TeamProject TryGetTeamProject(string name)
        {
            string folder = FindProjectFolder(name);

            return folder == null ? null : new TeamProject("$/" + Path.GetFileName(folder));
        }

        public bool ServerItemExists(string path, ItemType itemType)
        {
            path = Repository.Normalise(path);
            Repository repository = GetRepository(path);

            return repository != null && repository.ItemsAt(repository.LatestChangesetId)
                .Any(v => v.DeletionId == 0 && Repository.IsSamePath(v.ServerItem, path) && (itemType == ItemType.Any || v.ItemType == itemType));
        }

        /// <summary>
        /// Every item at or under path as it stood at the version, the deleted ones included.
        /// </summary>
        public ItemSet GetItems(string path, VersionSpec version, RecursionType recursion, DeletedState deletedState, ItemType itemType)
        {
            // deletedState and itemType are not used here, so no item is filtered out by them; the
            // real server filters its results by both.
            path = Repository.Normalise(path);
            Repository repository = GetRepository(path);

            if (repository == null)
            {
                return new ItemSet(new Item[0]);
            }

            return new ItemSet(repository.ItemsAt(version.Resolve(repository))
                .Where(v => Repository.IsUnder(v.ServerItem, path))
                .OrderBy(v => v.ServerItem, StringComparer.OrdinalIgnoreCase)
                .Select(v => new Item(v))
                .ToArray());
        }

        public ItemSet GetItems(string path, VersionSpec version, RecursionType recursion)
        {
            return GetItems(path, version, recursion, DeletedState.Any, ItemType.Any);
        }

        /// <summary>
        /// The item at path as it stands now.
        /// </summary>
        public Item GetItem(string path)
        {
            Item item = GetItems(path, VersionSpec.Latest, RecursionType.Full).Items.FirstOrDefault(i => Repository.IsSamePath(i.ServerItem, Repository.Normalise(path)));

            if (item == null)
            {
                throw new InvalidOperationException(string.Format("No item '{0}' exists.", path));
            }

            return item;
        }

        /// <summary>
        /// This stub always returns null, even for a folder that is mapped. The real client returns
        /// the workspace that maps the local path.
        /// </summary>
        public Workspace TryGetWorkspace(string localPath)
        {
            return null;
        }

        /// <summary>
        /// This stub always returns an empty array, whatever the name, owner and computer. The real
        /// client lists the workspaces that match them.
        /// </summary>
        public Workspace[] QueryWorkspaces(string workspaceName, string workspaceOwner, string computer)
        {
            return new Workspace[0];
        }

        /// <summary>
        /// The changesets from versionFrom (or the first) to versionTo that change something at or
        /// under path, newest first, each with only those changes.
        /// </summary>
        public IEnumerable<Changeset> QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            // version, deletionId, user, includeChanges and slotMode are not used here, so changes
            // are always filled in and no committer filter applies. The real server filters by
            // user and leaves out the changes when includeChanges is false.
            path = Repository.Normalise(path);
            Repository repository = GetRepository(path);

            if (repository == null)
            {
                throw new InvalidOperationException(string.Format("There is no team project for '{0}'.", path));
            }

            int from = versionFrom == null ? 1 : versionFrom.Resolve(repository);
            int to = versionTo.Resolve(repository);

            if (!repository.ItemsAt(to).Any(v => Repository.IsUnder(v.ServerItem, path)))
            {
                throw new InvalidOperationException(string.Format("No item '{0}' exists at changeset {1}.", path, to));
            }

            return repository.Changesets
                .Where(c => c.ChangesetId >= from && c.ChangesetId <= to)
                .Reverse()
                .Select(c => new Changeset(c, c.Changes.Where(ch => Repository.IsUnder(ch.Version.ServerItem, path))))
                .Where(c => c.Changes.Length > 0)
                .Take(maxCount)
                .ToList();
        }

        public BranchObject[] QueryRootBranchObjects(RecursionType recursion)
        {
            var branches = new List<BranchObject>();

            foreach (string folder in Directory.GetDirectories(_collectionFolder))
            {
                Repository repository = GetRepository("$/" + Path.GetFileName(folder));
                List<ItemVersion> latest = repository.ItemsAt(repository.LatestChangesetId).ToList();

                foreach (string branchPath in repository.BranchPaths)
                {
                    bool isDeleted = !latest.Any(v => v.DeletionId == 0 && Repository.IsSamePath(v.ServerItem, branchPath));
                    branches.Add(new BranchObject(new BranchProperties(new ItemIdentifier(branchPath, isDeleted))));
                }
            }

            return branches.ToArray();
        }

        private string FindProjectFolder(string name)
        {
            return Directory.GetDirectories(_collectionFolder)
                .FirstOrDefault(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private Repository GetRepository(string path)
        {
            string name = Repository.ProjectName(path);
            string folder = name == null ? null : FindProjectFolder(name);

            if (folder == null)
            {
                return null;
            }

            Repository repository;
            if (!_repositories.TryGetValue(name, out repository))
            {
                repository = new Repository(folder);
                _repositories[name] = repository;
            }

            return repository;
        }
    }
}
