/*
 * Implements the TFS version-control side of a CI client: connecting to a collection, validating a
 * repository path, detecting new changesets and syncing a working directory. Connect must run
 * first, because every other call uses the Server it stores. CheckForChanges gets the branch list
 * and queries history through GetLatestChangesets, which merges duplicate changesets. It then
 * writes an XML change report to standard output, grouping each changeset's files by branch.
 * GetSource lists server items, removes local files and folders deleted on the server, cleans
 * untracked local files, then downloads changed files in parallel. It skips files whose size and
 * MD5 match, and keeps those hashes in a dictionary file in the working directory between runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Continua.Modules.Builds.TeamFoundation;

using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Continua.TFS.Common
{
    public abstract partial class TFSClientBase : ITFSClient
    {
        /// <summary>
        /// Name of the hash dictionary file kept in the working directory. GetSource reads it
        /// before cleaning and writes it back after downloading. The file is not in the clean-up
        /// exclude set, so the saved copy comes only from the in-memory dictionary.
        /// </summary>
        public const string _fileHashDictionaryFileName = "._Continua_CI_file_hash_dictionary";

        /// <summary>
        /// Set only by Connect. Every history, item, branch and validation call dereferences it, so
        /// Connect must succeed before any of them.
        /// </summary>
        protected VersionControlServer Server { get; private set; }

        public LogLevel LoggingLevel { get; set; }

        /// <summary>
        /// Formats and forwards to Utils.LogMessage only at Debug level; at any other level nothing
        /// is logged, though string concatenation at the call sites still happens.
        /// </summary>
        protected void LogDebugMessage(string format, params object[] args)
        {
            if (LoggingLevel == LogLevel.Debug)
            {
                Utils.LogMessage(MessageType.Debug, format, args);
            }
        }

        public ICredentials GetCredentials(string username, string password)
        {
            string[] ss = !string.IsNullOrEmpty(username) && username.Contains(@"\") ? username.Split(new[]{'\\'}, StringSplitOptions.RemoveEmptyEntries) : new[] {String.Empty, username};
            string domain = ss[0];
            username = ss[1];

            if (string.IsNullOrEmpty(username))
            {
                return CredentialCache.DefaultCredentials;
            }

            ICredentials credentials = new NetworkCredential(username, password, domain);
            return credentials;
        }

        /// <summary>
        /// Replaces any earlier connection. Server is assigned only after GetVersionControlServer
        /// returns, so a failed connect leaves the previous value in place.
        /// </summary>
        public void Connect(string server, string username, string password, bool useBasicAuth)
        {
            Server = GetVersionControlServer(server, username, password, useBasicAuth);
        }

        /// <summary>
        /// Reports changesets newer than comparisonChangesetId as XML on standard output and
        /// returns true only if at least one was written. A comparison id of -1 means nothing is
        /// known yet, which GetLatestChangesets turns into latest-per-branch queries.
        /// </summary>
        public bool CheckForChanges(int comparisonChangesetId, string repositoryPath, string relativeFolder, string branch, string relativeFolderUnderBranch)
        {
            // Example: repositoryPath "$/P", relativeFolder "src" and branch "main" give repoPath
            // "$/P/src" and queryPath "$/P/src/main". Slashes are trimmed on both sides of each
            // join, so no doubled separators appear.
            string repoPath = String.IsNullOrWhiteSpace(repositoryPath) ? repositoryPath.Trim() : repositoryPath.Trim().TrimEnd('/') + "/" + (relativeFolder ?? string.Empty).Trim().TrimStart('/');
            string queryPath = String.IsNullOrWhiteSpace(branch) ? repoPath : repoPath.TrimEnd('/') + "/" + branch.Trim().TrimStart('/');

            var stopwatch = Stopwatch.StartNew();

            string elapsed;

            List<string> allBranchPathsOrderedByDescendingLength = null;

            try
            {
                LogDebugMessage("Getting branch list for TFS repository '{0}'", repositoryPath);
                // Branch paths arrive longest first, which the later prefix matches rely on to
                // pick the most specific branch. Any failure is rethrown as TFSClientException, so
                // no XML is written.
                allBranchPathsOrderedByDescendingLength = GetBranchList();

                elapsed = TimespanToString(stopwatch.Elapsed);
                LogDebugMessage("Time taken to get branch list of {0} branches for TFS repository '{1}' is {2}", 
                    allBranchPathsOrderedByDescendingLength?.Count ?? 0, repositoryPath, elapsed);
                if (allBranchPathsOrderedByDescendingLength != null)
                {
                    LogDebugMessage("Branch list:");
                    foreach (string bp in allBranchPathsOrderedByDescendingLength)
                    {
                        LogDebugMessage("\t" + bp);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new TFSClientException("Failed to query branch list of version control repository : {0}", ex.Message);
            }

            stopwatch.Restart();

            LogDebugMessage("Getting latest changesets for TFS repository '{0}' using query path '{1}' and comparison changeset id {2}", repositoryPath, queryPath, comparisonChangesetId);
            // Query failures inside this call come back as TFSClientException. The returned list
            // is already merged, so each changeset id appears once.
            List<Changeset> newChangesets = GetLatestChangesets(queryPath, relativeFolderUnderBranch, comparisonChangesetId, allBranchPathsOrderedByDescendingLength);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to get latest changesets for TFS repository '{0}' is {1}", repositoryPath, elapsed);

            stopwatch.Restart();

            LogDebugMessage("Generating XML with changeset details for TFS repository '{0}'", repositoryPath);

            XmlDocument xmlDocument = new XmlDocument();

            XmlElement changesNode = xmlDocument.CreateElement("changes");

            xmlDocument.AppendChild(changesNode);

            var areNewChanges = false;

            foreach (Changeset changeset in newChangesets)
            {
                // The filter is repeated because the history query may return the comparison
                // changeset itself; only strictly newer ids set the result to true.
                if (changeset.ChangesetId <= comparisonChangesetId)
                {
                    LogDebugMessage("Ignoring changeset with id {0} and comment '{1}' for TFS repository '{2}' as we already have it", changeset.ChangesetId, changeset.Comment, repositoryPath);
                    continue;
                }

                areNewChanges = true;

                LogDebugMessage("Generating XML for changeset with id {0} and comment '{1}' for TFS repository folder '{2}'", changeset.ChangesetId, changeset.Comment, repoPath);

                // repoPath, not queryPath, is the fallback branch name for files that lie outside
                // every known branch.
                AddChangesToXml(changesNode, changeset, repoPath, allBranchPathsOrderedByDescendingLength);
            }

            if (xmlDocument.DocumentElement != null && xmlDocument.DocumentElement.HasAttribute("branchSearchName"))
            {
                xmlDocument.DocumentElement.RemoveAttribute("branchSearchName");
            }

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to generate XML for changeset details for TFS repository '{0}' is {1}", repositoryPath, elapsed);

            stopwatch.Restart();

            xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);

            // The serialized document goes to standard output; the return value only says whether
            // it held new changes.
            using (var stringWriter = new StringWriterWithEncoding(Encoding.UTF8))
            {
                xmlDocument.Save(stringWriter);
                Console.WriteLine(stringWriter);
            }

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to write out XML for changeset details for TFS repository '{0}' is {1}", repositoryPath, elapsed);

            return areNewChanges;
        }

        /// <summary>
        /// Groups one changeset's changes by branch inside a detached branches element, then emits
        /// one change element per branch into changesNode. Example: changeset 42 touching
        /// "$/P/main/a.cs" and "$/P/dev/b.cs" yields two change elements, both version 42, with
        /// branch "$/P/main" and "$/P/dev". A changeset with no changes still yields one change
        /// element with an empty branch name and no files, coming from the initial branch element.
        /// </summary>
        private void AddChangesToXml(XmlElement changesNode, Changeset changeset, string folderPath, List<string> allBranchPathsOrderedByDescendingLength)
        {
            XmlDocument xmlDocument = changesNode.OwnerDocument;

            // The branches element is never attached to the document; it only serves as a scratch
            // container for grouping files by branch.
            XmlElement branchesElement = xmlDocument.CreateElement("branches");

            XmlElement branchElement = xmlDocument.CreateElement("branch");

            XmlAttribute nameAttrib = xmlDocument.CreateAttribute("name");
            nameAttrib.Value = string.Empty;
            branchElement.Attributes.Append(nameAttrib);

            branchesElement.AppendChild(branchElement);

            LogDebugMessage("Iterating TFS changes");

            foreach (Change change in changeset.Changes)
            {
                string filePath = change.Item.ServerItem;

                LogDebugMessage("Changeset file path is '" + filePath + "'");

                // Files under no known branch fall back to folderPath, the
                // repository-plus-relative-folder path passed from CheckForChanges.
                string fileBranch = folderPath;

                if (allBranchPathsOrderedByDescendingLength != null)
                {
                    // Since the list is longest first, a nested branch such as "$/P/main/feature"
                    // matches before "$/P/main".
                    foreach (string bp in allBranchPathsOrderedByDescendingLength)
                    {
                        if (filePath.StartsWith(bp, StringComparison.InvariantCultureIgnoreCase))
                        {
                            fileBranch = bp;

                            LogDebugMessage("File branch is set to branch path '" + fileBranch + "'");

                            break;
                        }
                    }
                }

                // The first change names the initial branch element. Each later change either
                // reuses the current element when its branch matches, or switches to another
                // element below.
                if (string.IsNullOrEmpty(nameAttrib.Value))
                {
                    nameAttrib.Value = fileBranch;
                    LogDebugMessage("Setting branch attribute to file branch '" + fileBranch + "'");
                }
                else if (!nameAttrib.Value.Equals(fileBranch, StringComparison.InvariantCultureIgnoreCase))
                {
                    LogDebugMessage("Current branch attribute '" + nameAttrib.Value + "' is not equal file branch '" + fileBranch + "'");

                    // To reuse an existing branch element, the branch name is stored on the
                    // branches element and the XPath compares against it, which avoids quoting the
                    // path inside the expression; that element itself is never written out.
                    branchElement = null;

                    if (xmlDocument.DocumentElement != null)
                    {
                        branchesElement.SetAttribute("branchSearchName", fileBranch);
                    }

                    // Only the first matching branch element is used. nameAttrib is switched to
                    // that element's name attribute, so the next comparison is made against that
                    // branch.
                    XmlNodeList matchingBranches = branchesElement.SelectNodes("branch[@name=../@branchSearchName]");
                    if (matchingBranches != null && matchingBranches.Count > 0)
                    {
                        branchElement = matchingBranches[0] as XmlElement;

                        if (branchElement != null)
                        {
                            nameAttrib = branchElement.GetAttributeNode("name");

                            LogDebugMessage("Found matching branch element with name '" + branchElement.Value + "'");
                        }
                    }

                    // No element exists yet for this branch, so a new one is appended and becomes
                    // the current one.
                    if (branchElement == null)
                    {
                        branchElement = xmlDocument.CreateElement("branch");
                        nameAttrib = xmlDocument.CreateAttribute("name");
                        nameAttrib.Value = fileBranch;
                        branchElement.Attributes.Append(nameAttrib);
                        branchesElement.AppendChild(branchElement);

                        LogDebugMessage("Created a new branch element with name '" + fileBranch + "'");
                    }
                }

                XmlElement fileElement = xmlDocument.CreateElement("file");
                fileElement.InnerText = filePath;
                XmlAttribute changeTypeAttrib = xmlDocument.CreateAttribute("action");
                changeTypeAttrib.Value = TFSClientUtils.ParseChangeType(change.ChangeType);
                fileElement.Attributes.Append(changeTypeAttrib);

                LogDebugMessage("Changeset action is '" + changeTypeAttrib.Value + "'");

                branchElement.AppendChild(fileElement);
            }

            LogDebugMessage("Iterating branches");

            // Second pass: each branch element becomes a change element carrying the changeset's
            // id, committer, creation date, comment and the branch name, with its files nested
            // under files.
            foreach (XmlNode bn in branchesElement.ChildNodes)
            {
                XmlElement changeElement = xmlDocument.CreateElement("change");

                XmlElement filesElement = xmlDocument.CreateElement("files");

                foreach (XmlNode fn in bn.ChildNodes)
                {
                    // Clone is needed because appending the original node would move it out of bn
                    // and alter the ChildNodes collection being enumerated.
                    filesElement.AppendChild(fn.Clone());
                }

                changeElement.AppendChild(filesElement);

                XmlAttribute versionAttrib = xmlDocument.CreateAttribute("version");

                versionAttrib.Value = changeset.ChangesetId.ToString();

                changeElement.Attributes.Append(versionAttrib);

                XmlAttribute userAttrib = xmlDocument.CreateAttribute("user");
                userAttrib.Value = changeset.Committer;
                changeElement.Attributes.Append(userAttrib);

                XmlAttribute dateAttrib = xmlDocument.CreateAttribute("date");
                // CreationDate.ToString() formats the date with the current culture's settings.
                dateAttrib.Value = changeset.CreationDate.ToString();
                changeElement.Attributes.Append(dateAttrib);

                XmlElement commentElement = xmlDocument.CreateElement("comment");
                commentElement.InnerText = changeset.Comment;
                changeElement.AppendChild(commentElement);

                branchElement = bn as XmlElement;
                nameAttrib = branchElement.GetAttributeNode("name");

                XmlAttribute branchAttrib = xmlDocument.CreateAttribute("branch");
                branchAttrib.Value = nameAttrib.Value;

                changeElement.Attributes.Append(branchAttrib);

                LogDebugMessage($"Adding change node for branch {branchAttrib.Value} with {filesElement.ChildNodes.Count} files, version '{versionAttrib.Value}', user '{userAttrib.Value}', date '{dateAttrib.Value}' and comment '{changeset.Comment}'");

                changesNode.AppendChild(changeElement);
            }
        }

        /// <summary>
        /// Collects changesets under queryPath that are newer than comparisonChangesetId, then
        /// combines duplicates. With -1 it gathers the single latest changeset for each branch
        /// under queryPath, plus the latest under queryPath itself. Otherwise it asks for every
        /// changeset from the comparison id up to latest. Example: comparison 100 with changesets
        /// 100, 101 and 105 in history returns 101 and 105.
        /// </summary>
        private List<Changeset> GetLatestChangesets(string queryPath, string relativeFolderUnderBranch, int comparisonChangesetId, List<string> allBranchPathsOrderedByDescendingLength)
        {
            var newChangesets = new List<Changeset>();

            var stopwatch = Stopwatch.StartNew();

            string elapsed;

            try
            {
                // Latest-per-branch queries run only on the first check (-1) and only when a
                // branch list exists; the general query below runs in every case.
                if (comparisonChangesetId == -1 && allBranchPathsOrderedByDescendingLength != null)
                {
                    // we don't have any changesets yet, get latest changeset for every branch

                    foreach (string branchPath in allBranchPathsOrderedByDescendingLength)
                    {
                        // A case-sensitive prefix test, so only branches lying at or below
                        // queryPath are queried.
                        if (branchPath.StartsWith(queryPath))
                        {
                            // Each branch query is narrowed to the relative folder under it when
                            // one is given; for example, "$/P/main" with "lib" becomes
                            // "$/P/main/lib".
                            string branchQueryPath = string.IsNullOrWhiteSpace(relativeFolderUnderBranch) ? branchPath : branchPath.TrimEnd('/') + "/" + relativeFolderUnderBranch.Trim().TrimStart('/');

                            LogDebugMessage("Querying TFS history for the latest changeset on branch path '{0}'", branchPath);

                            // maxCount 1 with versionEnd Latest returns at most the newest
                            // changeset that touched that path.
                            IEnumerable<Changeset> changesetHistory = Server.QueryHistory(
                                /* path: */ branchQueryPath,
                                /* version: */ VersionSpec.Latest,
                                /* deletionId: */ 0,
                                /* recursion: */ RecursionType.Full,
                                /* user: */ null,
                                /* versionStart: */ null,
                                /* versionEnd: */ VersionSpec.Latest,
                                /* maxCount: */ 1,
                                /* includeChanges: */ true,
                                /* slotMode: */ false);

                            foreach (var cs in changesetHistory)
                            {
                                if (cs.ChangesetId > comparisonChangesetId)
                                {
                                    newChangesets.Add(cs);
                                }
                            }

                            elapsed = TimespanToString(stopwatch.Elapsed);
                            LogDebugMessage("Time taken to query TFS history for the latest changeset on branch path '{0}' is {1}", branchPath, elapsed);

                            // Restarted so that each branch's timing covers only its own query.
                            stopwatch.Restart();
                        }
                    }
                }

                // get all changesets that occurred after the latest changeset we have

                bool isGettingLatestChangesets = comparisonChangesetId == -1;

                // Without a comparison id there is no start version and maxCount is 1, so this
                // query adds only the newest changeset. With an id, maxCount is unbounded and
                // every later changeset is read.
                VersionSpec versionStart = comparisonChangesetId == -1 ? null : new ChangesetVersionSpec(comparisonChangesetId);
                int maxChangeCount = isGettingLatestChangesets ? 1 : int.MaxValue;
                string descriptor = isGettingLatestChangesets ? "the latest changeset" : "all changesets";
                // The relative folder under the branch is appended in both cases, so only changes
                // inside it are found.
                queryPath = !String.IsNullOrWhiteSpace(relativeFolderUnderBranch) ? queryPath.TrimEnd('/') + "/" + relativeFolderUnderBranch.Trim().TrimStart('/') : queryPath;

                LogDebugMessage("Querying TFS history for {0} on branch path '{1}'", descriptor, queryPath);

                IEnumerable<Changeset> changesets = Server.QueryHistory(
                    /* path: */ queryPath,
                    /* version: */ VersionSpec.Latest,
                    /* deletionId: */ 0,
                    /* recursion: */ RecursionType.Full,
                    /* user: */ null,
                    /* versionStart: */ versionStart,
                    /* versionEnd: */ VersionSpec.Latest,
                    /* maxCount: */ maxChangeCount,
                    /* includeChanges: */ true,
                    /* slotMode: */ false);

                // The branch queries and this query can return the same changeset;
                // CombineDuplicateChangesets merges such repeats afterwards.
                foreach (var cs in changesets)
                {
                    if (cs.ChangesetId > comparisonChangesetId)
                    {
                        newChangesets.Add(cs);
                    }
                }

                elapsed = TimespanToString(stopwatch.Elapsed);
                LogDebugMessage("Time taken to query TFS history for {0} on branch path '{1}' is {2}", descriptor, queryPath, elapsed);

                stopwatch.Restart();
            }
            catch (Exception ex)
            {
                throw new TFSClientException("Failed to query history of version control repository : {0}", ex.Message);
            }

            LogDebugMessage("Combining any duplicate changesets in list of {0} changesets", newChangesets.Count);
            List<Changeset> combinedChangesets = CombineDuplicateChangesets(newChangesets);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to combine changesets to list of {0} changesets is {1}", newChangesets.Count, elapsed);

            return combinedChangesets;
        }

        /// <summary>
        /// Merges entries that share a changeset id. The first occurrence is kept and gains any
        /// changes from later duplicates whose ChangeType and ItemId pair it lacks. Example: [10
        /// (edit item 5), 12, 10 (add item 7)] becomes [10 with both changes, 12], ordered by
        /// CreationDate. A list with fewer than two entries is returned as is, unsorted.
        /// </summary>
        private static List<Changeset> CombineDuplicateChangesets(List<Changeset> history)
        {
            if (history.Count < 2)
            {
                return history;
            }

            var historyById = new Dictionary<int, Changeset>();
            foreach (var cs in history)
            {
                if (!historyById.ContainsKey(cs.ChangesetId))
                {
                    historyById[cs.ChangesetId] = cs;
                    continue;
                }

                Changeset currentCs = historyById[cs.ChangesetId];
                if (currentCs != null)
                {
                    // The "ChangeType_ItemId" key treats two different change types on the same
                    // item as distinct changes.
                    var changesById = currentCs.Changes.ToDictionary(k => $"{k.ChangeType}_{k.Item.ItemId}", v => v);
                    foreach (var ch in cs.Changes)
                    {
                        var key = $"{ch.ChangeType}_{ch.Item.ItemId}";
                        if (!changesById.ContainsKey(key))
                        {
                            changesById[key] = ch;
                        }
                    }

                    // Writes the merged changes back onto the kept Changeset object, changing the
                    // instance returned by the server query.
                    currentCs.Changes = changesById.Values.ToArray();
                }
            }

            // Ordering by creation date gives the report chronological order rather than query
            // order.
            List<Changeset> combinedHistory = historyById.Values.OrderBy(x => x.CreationDate).ToList();

            return combinedHistory;
        }

        /// <summary>
        /// Brings workingDirectory in line with the server at changesetId (-1 for latest). The
        /// steps run in a fixed order: load hashes, list items, get branches, delete removed
        /// folders and then files, create folders and collect files, clean everything not planned
        /// for download, download, save hashes. Cleaning must come after CreateDownloadFolders,
        /// because the collected file paths form the exclude set.
        /// </summary>
        public void GetSource(
            string workingDirectory,
            int changesetId,
            string repositoryPath,
            string relativeFolder,
            bool includeRelativeFolder,
            string branch,
            string relativeFolderUnderBranch,
            bool includeBranchPath,
            bool includeRelativeFolderUnderBranch,
            bool excludeBranchChanges)
        {
            LogDebugMessage("Getting source files for TFS repository '{0}' - changesetId={1} - relativeFolder={2} - branch={3} - relativeFolderUnderBranch={4}", repositoryPath, changesetId, relativeFolder ?? string.Empty, branch ?? string.Empty, relativeFolderUnderBranch ?? string.Empty);

            var stopwatch = Stopwatch.StartNew();

            LogDebugMessage("Loading file hash dictionary for TFS repository '{0}'", repositoryPath);
            string fileHashDictionaryFile = workingDirectory.TrimEnd('/') + "/" + _fileHashDictionaryFileName;
            // Wrapped in a ConcurrentDictionary because DownloadFiles updates it from parallel
            // workers.
            ConcurrentDictionary<string, byte[]> fileHashes = new ConcurrentDictionary<string, byte[]>(Utils.LoadDictionary(fileHashDictionaryFile));

            string elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to load file hash dictionary for TFS repository path '{0}' was {1}", repositoryPath, elapsed);

            // -1 selects the latest version; any other id pins the tree to that changeset.
            VersionSpec version = changesetId == -1 ? VersionSpec.Latest : new ChangesetVersionSpec(changesetId);

            string basePath = String.IsNullOrWhiteSpace(repositoryPath) ? repositoryPath.Trim() : repositoryPath.Trim().TrimEnd('/') + "/" + (relativeFolder ?? string.Empty).Trim().TrimStart('/');
            string queryPath = String.IsNullOrWhiteSpace(branch) ? basePath : basePath.TrimEnd('/') + "/" + branch.Trim().TrimStart('/');
            // clientPath is the server prefix passed to Utils.BuildRelativePath when mapping items
            // to local paths. Example with "$/P", "src" and "main": includeBranchPath with
            // includeRelativeFolder gives "$/P", includeBranchPath alone gives "$/P/src", and
            // without includeBranchPath it equals queryPath "$/P/src/main".
            string clientPath = includeBranchPath ? (includeRelativeFolder ? repositoryPath : basePath) : queryPath;

            // The query is always narrowed to the relative folder under the branch. clientPath
            // gets it too only when includeRelativeFolderUnderBranch is false; for example, "lib"
            // makes queryPath "$/P/src/main/lib", and in that case clientPath becomes
            // "$/P/src/main/lib" as well.
            if (!string.IsNullOrEmpty(relativeFolderUnderBranch))
            {
                queryPath = queryPath.TrimEnd('/') + "/" + relativeFolderUnderBranch.Trim().TrimStart('/');
                if (!includeRelativeFolderUnderBranch)
                {
                    clientPath = clientPath.TrimEnd('/') + "/" + relativeFolderUnderBranch.Trim().TrimStart('/');
                }
            }

            // The trailing slash is removed so the prefix has one form whatever the inputs ended
            // with.
            clientPath = clientPath.TrimEnd('/');

            LogDebugMessage("Listing items for TFS repository path '{0}'", queryPath);

            stopwatch.Restart();

            // DeletedState.Any also returns deleted items, marked by a non-zero DeletionId; this
            // is how removed files and folders are found below.
            var itemSet = Server.GetItems(queryPath, version, RecursionType.Full, DeletedState.Any, ItemType.Any);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to get items for TFS repository path '{0}' was {1}", queryPath, elapsed);

            LogDebugMessage("Number of items for TFS repository path '{0}' is {1}", queryPath, itemSet == null || itemSet.Items == null ? 0 : itemSet.Items.Length);

            // Get list of all branches in Version Control Repository

            LogDebugMessage("Getting list of branches for TFS repository '{0}'", repositoryPath);

            stopwatch.Restart();

            List<string> allBranchPaths = null;
            try
            {
                allBranchPaths = GetBranchList();
            }
            catch (Exception ex)
            {
                Utils.LogMessage(MessageType.Error, "Failed to query branches in version control repository '{0}', {1}", repositoryPath, ex.Message);
                // A branch-list failure logs an error and returns before anything in the working
                // directory is deleted, created or downloaded.
                return;
            }

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to get branches list for TFS repository path '{0}' was {1}", queryPath, elapsed);

            LogDebugMessage("Number of branches for TFS repository '{0}' is {1}", repositoryPath, allBranchPaths == null ? 0 : allBranchPaths.Count);

            // These LINQ queries are lazy, so the branch filter runs again for each Count() and
            // for each later pass over the items.
            IEnumerable<Item> nonBranchItems = excludeBranchChanges ? itemSet.Items.Where(i => !IsItemPartOfBranch(allBranchPaths, i)) : itemSet.Items;

            if (String.IsNullOrWhiteSpace(branch?.Trim('/')))
            {
                LogDebugMessage("Number of non-branch items for TFS repository path '{0}' is {1}", queryPath, nonBranchItems == null ? 0 : nonBranchItems.Count());
            }

            // Get list of deleted folders and files

            IEnumerable<Item> folderItemsToDelete = nonBranchItems.Where(x => x.DeletionId != 0 && x.ItemType == ItemType.Folder);

            LogDebugMessage("Number of deleted folders for TFS repository path '{0}' is {1}", queryPath, folderItemsToDelete == null ? 0: folderItemsToDelete.Count());

            IEnumerable<Item> fileItemsToDelete = nonBranchItems.Where(x => x.DeletionId != 0 && x.ItemType == ItemType.File);

            LogDebugMessage("Number of deleted files for TFS repository path '{0}' is {1}", queryPath, fileItemsToDelete == null ? 0: fileItemsToDelete.Count());

            // Get list of items to download

            IEnumerable<Item> nonDeletedItems = nonBranchItems.Where(x => x.DeletionId == 0);

            LogDebugMessage("Number of non-deleted items for TFS repository path '{0}' is {1}", queryPath, nonDeletedItems == null ? 0: nonDeletedItems.Count());

            // Delete folders from the source directory that have been deleted in TFS

            stopwatch.Restart();

            DeleteFolderItems(workingDirectory, clientPath, folderItemsToDelete);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken deleting folders for TFS repository path '{0}' was {1}", queryPath, elapsed);

            // Next, delete the files

            stopwatch.Restart();

            DeleteFileItems(workingDirectory, clientPath, fileItemsToDelete);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken deleting files for TFS repository path '{0}' was {1}", queryPath, elapsed);

            // Now create the folders that need to be downloaded from TFS

            stopwatch.Restart();
            // Returns only files; folders are created here and never enter the download set.
            Dictionary<string, Item> todoItems = CreateDownloadFolders(workingDirectory, clientPath, nonDeletedItems);

            LogDebugMessage("Finished creating directories for TFS repository path '{0}'", queryPath);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken creating directories for TFS repository path '{0}' was {1}", queryPath, elapsed);

            LogDebugMessage("Cleaning up source files for TFS repository path '{0}'", queryPath);

            // Now cleanup tree that has not been accessed

            stopwatch.Restart();

            // The exclude set holds the absolute local path of every file to download, plus the
            // .hg folder and .hgignore file at the working-directory root. A folder survives
            // cleaning only if it holds an excluded file or a surviving subfolder.
            var pathsToExclude = new HashSet<string>(todoItems.Keys);
            string hgRepositoryFolder = Path.Combine(workingDirectory, ".hg");
            pathsToExclude.Add(hgRepositoryFolder); // we never want to delete a TFS-Hg repository
            string hgIgnoreFile = Path.Combine(workingDirectory, ".hgignore");
            pathsToExclude.Add(hgIgnoreFile);

            CleanTree(workingDirectory, pathsToExclude);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to clean up source files in TFS working directory '{0}' was {1}", workingDirectory, elapsed);

            // Now download the files

            stopwatch.Restart();

            LogDebugMessage("Starting tasks to check and download source files for TFS repository path '{0}'", queryPath);
            LogDebugMessage("Number of items to check and download '{0}'", todoItems.Count);

            int fileHashComputeCount = 0;
            // Returns the number of items that were not already up to date. fileHashComputeCount
            // counts local files that had to be hashed because no stored hash existed.
            var downloadedFiles = DownloadFiles(todoItems, fileHashes, workingDirectory, out fileHashComputeCount);

            LogDebugMessage("Finished tasks for downloading {0} source files for TFS repository path '{1}'. {2} file hashes were computed", downloadedFiles, queryPath, fileHashComputeCount);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken downloading {0} source files for TFS repository path '{1}' was {2}", downloadedFiles, queryPath, elapsed);

            // Save the file hash dictionary

            stopwatch.Restart();

            // Copied to a plain Dictionary for Utils.StoreDictionary; entries for files no longer
            // tracked were already removed inside DownloadFiles.
            Utils.StoreDictionary(fileHashes.ToDictionary(kvp => kvp.Key, kvp => kvp.Value), fileHashDictionaryFile);

            elapsed = TimespanToString(stopwatch.Elapsed);
            LogDebugMessage("Time taken to save dictionary for TFS repository path '{0}' was {1}", queryPath, elapsed);
        }

        /// <summary>
        /// Creates each live folder locally and returns the live files keyed by absolute local
        /// destination path. If two server items map to the same local path, the duplicate is
        /// logged and then Dictionary.Add throws ArgumentException, which ends GetSource.
        /// </summary>
        private Dictionary<string, Item> CreateDownloadFolders(string workingDirectory, string basePath, IEnumerable<Item> nonDeletedItems)
        {
            var itemsToDownload = new Dictionary<string, Item>();

            foreach (Item item in nonDeletedItems)
            {
                string relativePath = Utils.BuildRelativePath(basePath, item.ServerItem);
                string destFile = Path.Combine(workingDirectory, relativePath);

                if (item.ItemType == ItemType.Folder)
                {
                    if (!Directory.Exists(destFile))
                    {
                        Directory.CreateDirectory(destFile);
                    }
                }
                else if (item.ItemType == ItemType.File)
                {
                    if (itemsToDownload.ContainsKey(destFile))
                    {
                        LogDebugMessage("Duplicate file found: '{0}'", destFile);
                    }
                    itemsToDownload.Add(destFile, item);
                }
            }

            return itemsToDownload;
        }

        /// <summary>
        /// Removes local copies of files deleted on the server. Any failure for one item is
        /// swallowed, so the remaining items are still processed.
        /// </summary>
        private static void DeleteFileItems(string workingDirectory, string basePath, IEnumerable<Item> deletedFileItems)
        {
            foreach (Item item in deletedFileItems)
            {
                string relativePath = Utils.BuildRelativePath(basePath, item.ServerItem);
                string destFile = Path.Combine(workingDirectory, relativePath);

                try
                {
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Works like DeleteFileItems but deletes each folder recursively, removing everything
        /// beneath a folder deleted on the server.
        /// </summary>
        private static void DeleteFolderItems(string workingDirectory, string basePath, IEnumerable<Item> deletedFolderItems)
        {
            foreach (Item item in deletedFolderItems)
            {
                string relativePath = Utils.BuildRelativePath(basePath, item.ServerItem);
                string destFolder = Path.Combine(workingDirectory, relativePath);

                try
                {
                    if (Directory.Exists(destFolder))
                    {
                        Directory.Delete(destFolder, true);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Downloads each item unless the local file already matches it. Hash entries are keyed by
        /// path relative to workingDirectory; for example, "C:\w\src\a.cs" is stored under
        /// "src\a.cs". The return value counts items that reached the download step, whether or not
        /// the download succeeded.
        /// </summary>
        private int DownloadFiles(Dictionary<string, Item> itemsToDownload, ConcurrentDictionary<string, byte[]> fileHashes, string workingDirectory, out int hashComputeCount)
        {
            int fileDownloadCount = 0;
            int fileHashComputeCount = 0;
            hashComputeCount = 0;

            // At most five items are checked and downloaded at the same time.
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 5 };

            var sourceFilePaths = new HashSet<string>(itemsToDownload.Select(x => x.Key));

            foreach (var fileHashKey in fileHashes.Keys)
            {
                // Hash keys are stored relative to the working directory with the OS separator, so this
                // rebuilds the absolute path to match the download keys. Entries for files no
                // longer tracked are dropped so the saved dictionary does not grow without bound.
                string filePath = workingDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + fileHashKey;
                if (!sourceFilePaths.Contains(filePath))
                {
                    byte[] value;
                    fileHashes.TryRemove(fileHashKey, out value);
                }
            }

            Parallel.ForEach(itemsToDownload, parallelOptions, currentKeyValuePair =>
            {
                Item currentItem = currentKeyValuePair.Value;

                // create absolute path
                string destFile = currentKeyValuePair.Key;

                // create relative path, so we can use it for a lookup in the dictionary
                string key = destFile;
                // Key derivation is the inverse of the rebuild above: it strips the working
                // directory and the separator after it.
                if (workingDirectory.Length > 0 && key.StartsWith(workingDirectory))
                {
                    key = key.Substring(workingDirectory.Length).TrimStart(Path.DirectorySeparatorChar);
                }

                try
                {
                    // check if the file already exists
                    if (File.Exists(destFile) &&
                        new FileInfo(destFile).Length == currentItem.ContentLength)
                    {
                        // check if we have a stored hash for this file
                        byte[] existingFileByteArray;
                        // Records whether this call read and hashed the file itself.
                        bool wasHashCalculated = false;
                        // A stored hash is used as is, without reading the file. Only a missing
                        // entry makes this call open and MD5-hash the file.
                        if (!fileHashes.ContainsKey(key) || !fileHashes.TryGetValue(key, out existingFileByteArray))
                        {
                            // we don't have a stored hash, so we need to calculate it once...
                            using (var fileStream = File.Open(destFile, FileMode.Open))
                            {
                                var md5Provider = new MD5CryptoServiceProvider();
                                existingFileByteArray = md5Provider.ComputeHash(fileStream);
                                Interlocked.Increment(ref fileHashComputeCount);

                                // Stored right away, so a later run can skip hashing this file
                                // again.
                                fileHashes.AddOrUpdate(key, existingFileByteArray, (ss, ii) => existingFileByteArray);

                                wasHashCalculated = true;
                            }
                        }

                        // make sure the local file hash is the same the server has
                        // if they are not the same we now need to download the file
                        byte[] currentHash = currentItem.HashValue;
                        // The local MD5 is compared byte for byte with the server item's
                        // HashValue. A match skips the download, and the item is not counted.
                        if (existingFileByteArray.SequenceEqual(currentHash))
                        {
                            // we already have the correct file
                            return;
                        }
                        
                        if (wasHashCalculated)
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while checking is only logged; control then falls through to the
                    // download.
                    Utils.LogMessage(MessageType.Error, "Error checking if matching file with path '{0}' exists. Error message: {1}", destFile, ex.Message);
                }

                try
                {
                    // DownloadFile writes destFile. On success the stored hash becomes the
                    // server's, so the next run can skip the file without hashing it.
                    currentItem.DownloadFile(destFile);

                    // we know that the file has changed so we can update our hash to the server value
                    fileHashes.AddOrUpdate(key, currentItem.HashValue, (ss, ii) => currentItem.HashValue);
                }
                catch (Exception ex)
                {
                    // After the first failure, the code waits one second and tries once more.
                    LogDebugMessage("Error downloading file with path '{0}'. Retrying. Error message: {1}", destFile, ex.Message);

                    Thread.Sleep(1000);

                    try
                    {
                        currentItem.DownloadFile(destFile);

                        // we know that the file has changed so we can update our hash to the server value
                        fileHashes.AddOrUpdate(key, currentItem.HashValue, (ss, ii) => currentItem.HashValue);
                    }
                    catch (Exception ex2)
                    {
                        // After a second failure, only messages containing "concurrency" lead to
                        // further attempts, up to ten more, one second apart. Each failure in the
                        // loop counts numRetriesLeft down from 10; the tenth logs an error and
                        // clears eMessage, which ends the loop. At most twelve attempts are made
                        // in all.
                        int numRetriesLeft = 10;
                        var eMessage = ex2.Message;
                        if (!eMessage.Contains("concurrency"))
                        {
                            Utils.LogMessage(MessageType.Error, "Error downloading file with path '{0}' after retrying. Error message: {1}", destFile, ex2.Message);
                        }
                        else
                        {
                            do
                            {
                                LogDebugMessage("Error downloading file with path '{0}'. Retrying. Error message: {1}", destFile, ex.Message);

                                Thread.Sleep(1000);

                                try
                                {
                                    currentItem.DownloadFile(destFile);

                                    // we know that the file has changed so we can update our hash to the server value
                                    fileHashes.AddOrUpdate(key, currentItem.HashValue, (ss, ii) => currentItem.HashValue);

                                    // Clearing eMessage after a successful download ends the retry
                                    // loop.
                                    eMessage = string.Empty;
                                }
                                catch (Exception ex3)
                                {
                                    eMessage = ex3.Message;

                                    if (--numRetriesLeft < 1)
                                    {
                                        Utils.LogMessage(MessageType.Error, "Error downloading file with path '{0}' after retrying 10 times. Error message: {1}", destFile, eMessage);
                                        eMessage = string.Empty;
                                    }
                                }
                            } while (eMessage.Contains("concurrency"));
                        }
                    }
                }

                // Counts every item that was not skipped as matching, including items whose
                // download finally failed.
                Interlocked.Increment(ref fileDownloadCount);
            });

            hashComputeCount = fileHashComputeCount;
            return fileDownloadCount;
        }

        /// <summary>
        /// Returns true if the item's server path starts, ignoring case, with any branch path; the
        /// order of the list does not affect the result here.
        /// </summary>
        private static bool IsItemPartOfBranch(List<string> allBranchPaths, Item item)
        {
            bool result = false;

            foreach (string bp in allBranchPaths)
            {
                if (item.ServerItem.StartsWith(bp, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes one file under rootPath. Path.Combine returns its second argument when that
        /// argument is rooted, so the absolute paths passed by CleanTree are used unchanged.
        /// </summary>
        private static void DeleteFile(string rootPath, string file)
        {
            string filePath = Path.Combine(rootPath, file);
            try
            {
                var fileInfo = new FileInfo(filePath);

                if (!fileInfo.Exists)
                {
                    return;
                }

                // Read-only is cleared first, because deleting a read-only file fails. An IO or
                // access error then gets one more try after a one-millisecond pause.
                fileInfo.Attributes = fileInfo.Attributes & ~FileAttributes.ReadOnly;

                try
                {
                    fileInfo.Delete();
                }
                catch (IOException)
                {
                    Thread.Sleep(1);
                    fileInfo.Delete();
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(1);
                    fileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                // The file may have disappeared in the meantime, in which case there is nothing to
                // report. Otherwise two more attempts follow, and a final failure logs the first
                // exception's message.
                if (!File.Exists(filePath))
                {
                    return;
                }

                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    try
                    {
                        System.IO.File.Delete(filePath);
                    }
                    catch
                    {
                        Utils.LogMessage(MessageType.Error, "Could not delete file '{0}'. Error message: {1}", filePath, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same strategy as DeleteFile, but for a directory and everything beneath it.
        /// </summary>
        private static void DeleteDirectory(DirectoryInfo dirInfo)
        {
            string dirPath = dirInfo.FullName;

            try
            {
                if (!dirInfo.Exists)
                {
                    return;
                }

                // Clears read-only only on the directory itself, not on its contents.
                dirInfo.Attributes = dirInfo.Attributes & ~FileAttributes.ReadOnly;

                try
                {
                    dirInfo.Delete(true);
                }
                catch (IOException)
                {
                    Thread.Sleep(1);
                    dirInfo.Delete(true);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(1);
                    dirInfo.Delete(true);
                }
            }
            catch (Exception ex)
            {
                if (!Directory.Exists(dirPath))
                {
                    return;
                }

                try
                {
                    Directory.Delete(dirPath, true);
                }
                catch
                {
                    try
                    {
                        System.IO.Directory.Delete(dirPath, true);
                    }
                    catch
                    {
                        Utils.LogMessage(MessageType.Error, "Could not delete directory with path '{0}'. Error message: {1}", dirPath, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every file and folder under rootPath that is not in pathsToExclude, using an
        /// explicit stack instead of recursion. A folder with subfolders is visited twice. The
        /// first visit pushes it back marked SubFoldersAdded and then pushes its children, so they
        /// are processed before its own files; its removal is decided on the second visit. rootPath
        /// itself is never removed, because it is popped last, when the stack is empty.
        /// </summary>
        private static void CleanTree(string rootPath, HashSet<string> pathsToExclude)
        {
            try
            {
                // This check uses the set's default, case-sensitive comparer, while the checks
                // below ignore case.
                if (pathsToExclude.Contains(rootPath) || !Directory.Exists(rootPath))
                {
                    return;
                }

                var useExcludeList = pathsToExclude != null && pathsToExclude.Count > 0;

                // http://stackoverflow.com/questions/2985259/deleting-folder-and-sub-folders-but-excluding-specified-files/16446029#16446029
                var directoryStack = new Stack<FolderStackItem>(50);

                directoryStack.Push(new FolderStackItem(rootPath));

                while (directoryStack.Count > 0)
                {
                    var stackItem = directoryStack.Pop();
                    var path = stackItem.Path;
                    var dirInfo = new DirectoryInfo(path);
                    bool shouldIgnoreThisDirectory = false;

                    // Reparse points such as junctions and symbolic links are not enumerated, so
                    // nothing behind a link is walked.
                    if (!dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        // PLEASE keep this as enumerable and lazy, for now
                        // Add in all the child directories, but push onto the stack so we can process depth first
                        if (!stackItem.SubFoldersAdded)
                        {
                            IEnumerable<string> subFolders = Enumerable.Empty<string>();

                            try
                            {
                                subFolders = Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly);
                            }
                            catch (Exception ex)
                            {
                                if (Directory.Exists(path))
                                {
                                    Utils.LogMessage(MessageType.Error, "Could not get list of folders under '{0}'. Error message: {1}", path, ex.Message);
                                }
                                // If the subfolders cannot be listed, this folder is skipped
                                // entirely, leaving it and its files in place.
                                continue;
                            }

                            if (subFolders.Any())
                            {
                                stackItem.SubFoldersAdded = true;
                                directoryStack.Push(stackItem);

                                foreach (string subFolder in subFolders)
                                {
                                    // An excluded subfolder is neither pushed nor walked, and it
                                    // marks the parent to be kept on this visit.
                                    if (useExcludeList && pathsToExclude.Contains(subFolder, StringComparer.OrdinalIgnoreCase))
                                    {
                                        shouldIgnoreThisDirectory = true;
                                        continue;
                                    }

                                    directoryStack.Push(new FolderStackItem(subFolder));
                                }

                                // back to the stack to process sub folders
                                continue;
                            }
                        }

                        IEnumerable<string> files = Enumerable.Empty<string>();

                        try
                        {
                            files = Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly);
                        }
                        catch (Exception ex)
                        {
                            if (Directory.Exists(path))
                            {
                                Utils.LogMessage(MessageType.Error, "Could not get list of files under '{0}'. Error message: {1}", path, ex.Message);
                            }
                            // If the files cannot be listed, the whole clean-up ends rather than
                            // just this folder.
                            return;
                        }

                        foreach (string file in files)
                        {
                            // Excluded files are left in place and mark their folder to be kept.
                            if (useExcludeList && pathsToExclude.Contains(file, StringComparer.OrdinalIgnoreCase))
                            {
                                shouldIgnoreThisDirectory = true;
                                continue;
                            }

                            DeleteFile(path, file);
                        }
                    }

                    // shouldIgnoreThisDirectory is reset on each pop. On a parent's second visit,
                    // a kept subfolder is therefore detected only through the check for remaining
                    // subdirectories.
                    if (!shouldIgnoreThisDirectory && directoryStack.Count >= 1)
                    {
                        // this will only purge if the directory is empty, so we have to subtract our excluded folders
                        if (!useExcludeList || !stackItem.SubFoldersAdded || !dirInfo.EnumerateDirectories("*", SearchOption.TopDirectoryOnly).Any())
                        {
                            // DeleteDirectory removes the folder recursively; by this point its
                            // files have been handled and its subfolders visited.
                            DeleteDirectory(dirInfo);
                        }
                        // if we couldn't remove it, it wasn't empty, and we can safely continue
                    }
                }
            }
            catch (Exception ex)
            {
                if (Directory.Exists(rootPath))
                {
                    Utils.LogMessage(MessageType.Error, "Could not delete directory tree under '{0}'. Error message: {1}", rootPath, ex.Message);
                }
            }
        }

        /// <summary>
        /// One pending folder on the CleanTree stack. SubFoldersAdded is false on the first visit
        /// and true once the folder has been pushed back to wait for its children. Because this is
        /// a struct, setting the flag on the popped copy before pushing affects only the pushed
        /// item.
        /// </summary>
        private struct FolderStackItem
        {
            public readonly string Path;
            public bool SubFoldersAdded;

            public FolderStackItem(string path, bool subFoldersAdded = false)
            {
                Path = path;
                SubFoldersAdded = subFoldersAdded;
            }
        }

        /// <summary>
        /// Builds compact duration text: whole minutes, then seconds and milliseconds. Examples:
        /// 75.5 s gives "1m 15s 500ms", 2.3 s gives "2s 300ms", and 0.25 s gives "250ms".
        /// </summary>
        private string TimespanToString(TimeSpan ts)
        {
            var result = string.Empty;

            if (ts.TotalMinutes >= 1)
            {
                // Whole minutes come from truncating TotalMinutes, so 119 s shows "1m" followed by
                // "59s".
                result += ((int)ts.TotalMinutes) + "m ";
            }

            if (ts.TotalSeconds >= 1)
            {
                // Once minutes are shown, only the leftover seconds (0 to 59) follow; otherwise
                // the total seconds are shown.
                result += ((int)(ts.TotalMinutes >= 1 ? ts.Seconds : ts.TotalSeconds)) + "s ";
            }

            result += ((int)(ts.TotalSeconds >= 1 ? ts.Milliseconds : ts.TotalMilliseconds)) + "ms";

            return result;
        }

        /// <summary>
        /// Virtual, so a derived client can build the collection differently. Authenticate is
        /// called right away, so bad credentials or an unreachable server fail here, wrapped in
        /// TFSClientException with the server URL.
        /// </summary>
        protected virtual TfsTeamProjectCollection GetTeamProjectCollection(string server, string username, string password, bool useBasicAuth)
        {
            ICredentials credentials = GetCredentials(username, password);

            // A malformed server string throws here, before the try block; GetVersionControlServer
            // then wraps that error as a service access failure.
            var serverUri = new Uri(server);
            var collection = new TfsTeamProjectCollection(serverUri, credentials);
            try
            {
                collection.Authenticate();
                return collection;
            }
            catch (Exception ex)
            {
                throw new TFSClientException("Failed to authenticate with server {0} : {1}", server, ex.Message);
            }
        }

        protected VersionControlServer GetVersionControlServer(string server, string username, string password, bool useBasicAuth)
        {
            try
            {
                // A TFSClientException from authentication passes through unchanged; any other
                // failure, including a bad URL, becomes an access error naming the server.
                var collection = GetTeamProjectCollection(server, username, password, useBasicAuth);
                var versionControlServer = (VersionControlServer)collection.GetService(typeof(VersionControlServer));
                return versionControlServer;
            }
            catch (TFSClientException) { throw; }
            catch (Exception ex)
            {
                throw new TFSClientException("Failed to access Version Control Service of {0} : {1}", server, ex.Message);
            }
        }

        /// <summary>
        /// Returns the server paths of all non-deleted branches, nested ones included through full
        /// recursion, sorted longest first so prefix matches find the most specific branch.
        /// Example: "$/P/main/feature" comes before "$/P/main".
        /// </summary>
        protected virtual List<string> GetBranchList()
        {
            return
                Server.QueryRootBranchObjects(RecursionType.Full)
                .Where(b => !b.Properties.RootItem.IsDeleted)
                .Select(b => b.Properties.RootItem.Item)
                .OrderByDescending(b => b.Length)
                .ToList();
        }

        /// <summary>
        /// Throws TFSClientException unless repositoryPath is exactly a team project root and
        /// relativeFolder, if given, names an existing folder. Example: "$/P" looks up project "P",
        /// whose ServerItem must equal "$/P" ignoring case; "$/P/sub" fails either the name lookup
        /// or that comparison.
        /// </summary>
        public void Validate(string repositoryPath, string relativeFolder)
        {
            TeamProject teamProject = null;

            try
            {
                // Strips the "$/" prefix to get the project name, so "$/P" becomes "P".
                string tpName = repositoryPath.StartsWith("$/") ? repositoryPath.Substring(2) : repositoryPath;
                teamProject = Server.TryGetTeamProject(tpName);
            }
            catch (Exception ex)
            {
                throw new TFSClientException("Failed to verify Team Project '{0}': {1}", repositoryPath, ex.Message);
            }

            // Lower-casing both sides makes the match case-insensitive; for example, "$/p" matches
            // a project whose ServerItem is "$/P".
            if (teamProject == null || teamProject.ServerItem.ToLower() != repositoryPath.ToLower())
            {
                throw new TFSClientException("Team Project '{0}' does not exist on the server as a TFS repository. If it is a Git repository running on TFS or VSTS, use the Git repository type.", repositoryPath);
            }

            // nothing more to do if the relative folder is not used.
            if (string.IsNullOrWhiteSpace(relativeFolder))
            {
                return;
            }

            relativeFolder = relativeFolder.Trim();

            // A blank or "/" relative folder means the project root, which is already known to
            // exist.
            if (relativeFolder == "/")
            {
                return;
            }
            
            string fullPath = repositoryPath.Trim().TrimEnd('/') + "/" + relativeFolder;

            // The two checks tell a missing path apart from one that exists but is a file.
            if (!Server.ServerItemExists(fullPath, ItemType.Any))
            {
                throw new TFSClientException("Path '{0}' does not exist on the server", fullPath);
            }

            if (!Server.ServerItemExists(fullPath, ItemType.Folder))
            {
                throw new TFSClientException("Path '{0}' is not a folder on the server", fullPath);
            }
        }
    }
}
