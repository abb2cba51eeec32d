// Stand-in for the Team Foundation server, which is not served: it reads a TFS repository kept in a
// local folder. The collection URL given to the client (-server) is the file URL of that folder, for
// example file:///srv/tfs. The folder holds:
//
//   <Project>/                            the team project $/<Project>
//   <Project>/branches.txt                optional: the server path of each branch, one a line
//   <Project>/changesets/<N>/changeset.xml
//       <changeset user="alice" date="2024-05-01T09:00:00Z">
//         <comment>Text</comment>
//         <change type="Add" item="$/Project/src/a.cs" />
//         <change type="Rename, Edit" item="$/Project/src/b.cs" from="$/Project/src/old.cs" />
//         <change type="Delete" item="$/Project/docs" />
//       </changeset>
//   <Project>/changesets/<N>/files/<path under $/Project>
//       the content of each file that changeset N adds, branches or edits
//
// Changesets are applied in the order of N. type names one or more ChangeType values. An Add or Branch
// makes a file where files/ holds one at its path, else a folder; folders above it that do not exist
// yet are added with it. Edit, Encoding, Rename and Undelete keep the content the item had unless
// files/ holds a new one. Delete and Rename of a folder take what lies beneath it along; Undelete
// brings back what was deleted with it. Paths ignore case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// Rebuilds a team project's history in memory by replaying every changeset folder in order
    /// each time a Repository is built, unlike the Team Foundation server, which serves stored
    /// history. _versions keeps each item version, _live maps a current path to its item, and
    /// _deleted maps an item id to its deleted version; Record keeps the three in step. Item ids
    /// are given out from 1 in replay order, so they stay the same only while the folder's
    /// changesets do. One bad changeset stops the whole load with an InvalidDataException naming
    /// its changeset.xml.
    /// </summary>
    internal class ItemVersion
    {
        public int ItemId;
        public string ServerItem;
        public ItemType ItemType;
        public int ChangesetId;
        public int DeletionId;
        public string ContentFile;
        public long ContentLength;
        public byte[] HashValue = new byte[0];
        public DateTime CheckinDate;

        public ItemVersion Next(int changesetId)
        {
            var next = (ItemVersion)MemberwiseClone();
            next.ChangesetId = changesetId;
            return next;
        }
    }

    internal class ChangeRecord
    {
        public ChangeType ChangeType;
        public ItemVersion Version;
    }

    internal class ChangesetRecord
    {
        public int ChangesetId;
        public string Committer;
        public DateTime CreationDate;
        public string Comment;
        public readonly List<ChangeRecord> Changes = new List<ChangeRecord>();
    }

    internal class Repository
    {
        // Every version of every item, in changeset order
        private readonly List<ItemVersion> _versions = new List<ItemVersion>();
        private readonly Dictionary<string, ItemVersion> _live = new Dictionary<string, ItemVersion>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, ItemVersion> _deleted = new Dictionary<int, ItemVersion>();
        private int _nextItemId = 1;

        public Repository(string folder)
        {
            ServerItem = "$/" + Path.GetFileName(folder);
            Changesets = new List<ChangesetRecord>();

            string branchesFile = Path.Combine(folder, "branches.txt");
            BranchPaths = File.Exists(branchesFile)
                ? File.ReadAllLines(branchesFile).Select(Normalise).Where(l => l.Length > 0).ToList()
                : new List<string>();

            string changesetsFolder = Path.Combine(folder, "changesets");
            if (!Directory.Exists(changesetsFolder))
            {
                return;
            }

            var changesetFolders = Directory.GetDirectories(changesetsFolder)
                .Where(d => int.TryParse(Path.GetFileName(d), out _))
                .OrderBy(d => int.Parse(Path.GetFileName(d)));

            foreach (string changesetFolder in changesetFolders)
            {
                Apply(int.Parse(Path.GetFileName(changesetFolder)), changesetFolder);
            }
        }

        public string ServerItem { get; private set; }

        public List<ChangesetRecord> Changesets { get; private set; }

        public List<string> BranchPaths { get; private set; }

        public int LatestChangesetId
        {
            get { return Changesets.Count == 0 ? 0 : Changesets[Changesets.Count - 1].ChangesetId; }
        }

        /// <summary>
        /// The last version of each item at or before the changeset.
        /// </summary>
        public IEnumerable<ItemVersion> ItemsAt(int changesetId)
        {
            return _versions.Where(v => v.ChangesetId <= changesetId).GroupBy(v => v.ItemId).Select(g => g.Last());
        }

        public static string Normalise(string path)
        {
            return path.Trim().TrimEnd('/');
        }

        public static bool IsSamePath(string serverItem, string path)
        {
            return serverItem.Equals(path, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUnder(string serverItem, string path)
        {
            return IsSamePath(serverItem, path) || serverItem.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static string ProjectName(string path)
        {
            if (!path.StartsWith("$/"))
            {
                return null;
            }

            string rest = path.Substring(2);
            int index = rest.IndexOf('/');
            return index < 0 ? rest : rest.Substring(0, index);
        }

        private void Apply(int changesetId, string folder)
        {
            string file = Path.Combine(folder, "changeset.xml");

            try
            {
                XElement root = XDocument.Load(file).Root;
                var changeset = new ChangesetRecord
                {
                    ChangesetId = changesetId,
                    Committer = (string)root.Attribute("user"),
                    CreationDate = XmlConvert.ToDateTime((string)root.Attribute("date"), XmlDateTimeSerializationMode.Local),
                    Comment = (string)root.Element("comment") ?? string.Empty
                };

                foreach (XElement element in root.Elements("change"))
                {
                    var changeType = (ChangeType)Enum.Parse(typeof(ChangeType), (string)element.Attribute("type"), true);
                    string path = Normalise((string)element.Attribute("item"));
                    string contentFile = ContentFile(folder, path);
                    ItemVersion version;

                    if (changeType.HasFlag(ChangeType.Delete))
                    {
                        version = Delete(path, changesetId);
                    }
                    else if (changeType.HasFlag(ChangeType.Undelete))
                    {
                        version = Undelete(path, changesetId, contentFile);
                    }
                    else if (changeType.HasFlag(ChangeType.Rename))
                    {
                        version = Rename(Normalise((string)element.Attribute("from")), path, changesetId, contentFile);
                    }
                    else if (changeType.HasFlag(ChangeType.Add) || changeType.HasFlag(ChangeType.Branch))
                    {
                        version = Add(path, changesetId, contentFile);
                    }
                    else
                    {
                        version = Live(path).Next(changesetId);
                        SetContent(version, contentFile);
                        Record(version);
                    }

                    version.CheckinDate = changeset.CreationDate;
                    changeset.Changes.Add(new ChangeRecord { ChangeType = changeType, Version = version });
                }

                Changesets.Add(changeset);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(string.Format("{0}: {1}", file, ex.Message), ex);
            }
        }

        private string ContentFile(string folder, string path)
        {
            if (!IsUnder(path, ServerItem))
            {
                throw new InvalidDataException(string.Format("'{0}' is not in the team project {1}.", path, ServerItem));
            }

            string relativePath = path.Substring(ServerItem.Length).TrimStart('/');
            return Path.Combine(Path.Combine(folder, "files"), relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        private ItemVersion Live(string path)
        {
            ItemVersion version;
            if (!_live.TryGetValue(path, out version))
            {
                throw new InvalidDataException(string.Format("'{0}' does not exist.", path));
            }

            return version;
        }

        private void CheckFree(string path)
        {
            if (_live.ContainsKey(path))
            {
                throw new InvalidDataException(string.Format("'{0}' already exists.", path));
            }
        }

        private void Record(ItemVersion version)
        {
            _versions.Add(version);

            if (version.DeletionId == 0)
            {
                _live[version.ServerItem] = version;
                _deleted.Remove(version.ItemId);
            }
            else
            {
                _live.Remove(version.ServerItem);
                _deleted[version.ItemId] = version;
            }
        }

        private static void SetContent(ItemVersion version, string contentFile)
        {
            if (!File.Exists(contentFile))
            {
                return;
            }

            version.ContentFile = contentFile;
            version.ContentLength = new FileInfo(contentFile).Length;

            using (var md5 = MD5.Create())
            {
                version.HashValue = md5.ComputeHash(File.ReadAllBytes(contentFile));
            }
        }

        private void AddParent(string path, int changesetId)
        {
            string parent = path.Substring(0, path.LastIndexOf('/'));

            if (parent == "$" || _live.ContainsKey(parent))
            {
                return;
            }

            AddParent(parent, changesetId);
            Record(new ItemVersion { ItemId = _nextItemId++, ServerItem = parent, ItemType = ItemType.Folder, ChangesetId = changesetId });
        }

        private ItemVersion Add(string path, int changesetId, string contentFile)
        {
            CheckFree(path);
            AddParent(path, changesetId);

            var version = new ItemVersion
            {
                ItemId = _nextItemId++,
                ServerItem = path,
                ItemType = File.Exists(contentFile) ? ItemType.File : ItemType.Folder,
                ChangesetId = changesetId
            };
            SetContent(version, contentFile);
            Record(version);

            return version;
        }

        private ItemVersion Delete(string path, int changesetId)
        {
            ItemVersion item = Live(path);
            ItemVersion deleted = null;

            foreach (ItemVersion version in _live.Values.Where(v => IsUnder(v.ServerItem, path)).ToList())
            {
                ItemVersion next = version.Next(changesetId);
                next.DeletionId = changesetId;
                Record(next);

                if (version == item)
                {
                    deleted = next;
                }
            }

            return deleted;
        }

        private ItemVersion Rename(string from, string path, int changesetId, string contentFile)
        {
            ItemVersion item = Live(from);
            ItemVersion renamed = null;

            if (!IsSamePath(from, path))
            {
                CheckFree(path);
            }

            AddParent(path, changesetId);

            foreach (ItemVersion version in _live.Values.Where(v => IsUnder(v.ServerItem, from)).ToList())
            {
                _live.Remove(version.ServerItem);

                ItemVersion next = version.Next(changesetId);
                next.ServerItem = path + version.ServerItem.Substring(from.Length);

                if (version == item)
                {
                    SetContent(next, contentFile);
                    renamed = next;
                }

                Record(next);
            }

            return renamed;
        }

        private ItemVersion Undelete(string path, int changesetId, string contentFile)
        {
            ItemVersion item = _deleted.Values.Where(v => IsSamePath(v.ServerItem, path)).OrderBy(v => v.DeletionId).LastOrDefault();
            ItemVersion restored = null;

            if (item == null)
            {
                throw new InvalidDataException(string.Format("'{0}' was never deleted.", path));
            }

            CheckFree(path);
            AddParent(path, changesetId);

            foreach (ItemVersion version in _deleted.Values.Where(v => v.DeletionId == item.DeletionId && IsUnder(v.ServerItem, path)).ToList())
            {
                ItemVersion next = version.Next(changesetId);
                next.DeletionId = 0;

                if (version == item)
                {
                    SetContent(next, contentFile);
                    restored = next;
                }

                Record(next);
            }

            return restored;
        }
    }
}
