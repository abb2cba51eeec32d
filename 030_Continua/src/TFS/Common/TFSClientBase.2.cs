using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Net;

using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.Client;

using Continua.Modules.Builds.TeamFoundation;

namespace Continua.TFS.Common
{
    public abstract partial class TFSClientBase : ITFSClient
    {
        protected enum DownloadFileStatus
        {
            New,
            Changed,
            Unchanged
        }

        #region Properties

        private TfsTeamProjectCollection _tpc;
        private VersionControlServer _vcs;
        
        #endregion

        #region Methods

        /// <summary>
        /// Returns the version control server as a protected property to this class
        /// </summary>
        /// <returns></returns>
        protected VersionControlServer GetVersionControlServer()
        {
            // The service is cached once it has been fetched. Until this has been called, _vcs
            // stays null and the members that read _vcs directly treat the client as not
            // connected.
            if (_vcs == null)
            {
                _vcs = _tpc.GetService<VersionControlServer>();
            }

            return _vcs;
        }

        /// <summary>
        /// Returns a team project collection
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="useBasicAuth"></param>
        /// <returns></returns>
        protected virtual TfsTeamProjectCollection GetTeamProjectCollection(string server, string username, string password, bool useBasicAuth)
        {
            return new TfsTeamProjectCollection(new Uri(server), GetCredentials(username, password));
        }

        protected Workspace FindWorkspace(string workingDirectory)
        {
            if (_vcs == null)
            {
                throw new TFSClientException("Not connected to repository server.");
            }

            // If the folder is not mapped, this falls back to the machine's only workspace.
            // Returns null when there are none, and throws when there is more than one.
            Workspace workspace = _vcs.TryGetWorkspace(workingDirectory);

            if (workspace == null)
            {
                Workspace[] wsList = _vcs.QueryWorkspaces(null, null, Environment.MachineName);
                if (wsList.Length == 0)
                {
                    return null;
                }
                else if (wsList.Length > 1)
                {
                    throw new TFSClientException("Multiple workspaces found on the local machine with the same name.  Unable to determine which workspace to use.");
                }
                else if (wsList.Length == 1)
                {
                    workspace = wsList[0];
                }
            }

            return workspace;
        }

        /// <summary>
        /// Compares the stored SHA-1 for serverPath with the current server content. status stays
        /// New when there is no stored hash, when the item is deleted, or when hashing fails. The
        /// return value is always false as written.
        /// </summary>
        protected bool TryGetDownloadStatus(Dictionary<string, byte[]> hashes, string serverPath, out DownloadFileStatus status)
        {
            status = DownloadFileStatus.New;

            if (hashes == null || !hashes.ContainsKey(serverPath))
                return false;

            Item sourceItemData = _vcs.GetItem(serverPath);

            if (sourceItemData.DeletionId > 0)
                return false;

            DateTime lastKnownDate = DateTime.MinValue;

            bool fileAlreadyMissing = false;

            try
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    lastKnownDate = sourceItemData.CheckinDate;

                    byte[] sourceHash;
                    using (Stream sourceStream = sourceItemData.DownloadFile())
                    {
                        sourceHash = sha1.ComputeHash(sourceStream);
                    }

                    // Unchanged means the content matches exactly what was hashed on an earlier
                    // run.
                    if (hashes[serverPath].SequenceEqual(sourceHash))
                    {
                        status = DownloadFileStatus.Unchanged;
                    }
                    else
                    {
                        status = DownloadFileStatus.Changed;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogMessage(MessageType.Warning, "An error occurred while calculating the status for {0} : {1}", serverPath, e.Message);
            }

            return fileAlreadyMissing;
        }

        protected void DownloadFile(string serverPath, string localPath)
        {
            if (_vcs == null)
            {
                throw new TFSClientException("Not connected to repository server.");
            }

            Item downloadFile = _vcs.GetItem(serverPath);

            if (downloadFile == null)
            {
                Utils.LogMessage(MessageType.Debug, "Unable to find item on server, '{0}' may no longer exist!", serverPath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                downloadFile.DownloadFile(localPath);
            }

        }

        /// <summary>
        /// Adds or replaces hashes only for files whose changeset is later than
        /// comparisonChangesetId; older entries stay in the dictionary. latestChangeset is the
        /// largest changeset among all items, folders included, or 0 if there are none. It always
        /// returns true or throws.
        /// </summary>
        protected bool GenerateHashes(Dictionary<string, byte[]> hashes, int comparisonChangesetId, string repositoryPath, out int latestChangeset)
        {
            Utils.LogMessage(MessageType.Debug, "Finding all items for path '{0}'", repositoryPath);

            var items = _vcs.GetItems(repositoryPath, VersionSpec.Latest, RecursionType.Full);

            latestChangeset = 0;

            if (items != null)
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    foreach (var item in items.Items)
                    {
                        Utils.LogMessage(MessageType.Debug, "Checking item {0}", item.ServerItem);
                        // For example, items at changesets 10, 15 and 12 give 15.
                        if (latestChangeset < item.ChangesetId)
                            latestChangeset = item.ChangesetId;

                        if (item.ItemType == ItemType.File)
                        {
                            if (item.ChangesetId > comparisonChangesetId)
                            {
                                Utils.LogMessage(MessageType.Debug, "Item {0} was updated in {1}, was previous changeset {2}", item.ServerItem, item.ChangesetId, comparisonChangesetId);
                                // Calculate the hash now
                                byte[] hash;
                                using (Stream stream = item.DownloadFile())
                                {
                                    hash = sha1.ComputeHash(stream);
                                }
                                hashes[item.ServerItem] = hash;
                            }
                            else
                            {
                                Utils.LogMessage(MessageType.Debug, "Item {0} was not updated as changeset {1} is not a later than {2}", item.ServerItem, item.ChangesetId, comparisonChangesetId);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new TFSClientException("Unable to fetch information for the path '{0}'", repositoryPath);
            }

            return true;
        }

        #endregion

        #region ITFSClient implementation

        public ICredentials GetCredentials(string username, string password)
        {
            return new NetworkCredential(username, password);
        }

        /// <summary>
        /// Nothing contacts the server here unless the subclass authenticates, as basic auth does.
        /// </summary>
        public void Connect(string server, string username, string password, bool useBasicAuthentication)
        {
            _tpc = GetTeamProjectCollection(server, username, password, useBasicAuthentication);
        }

        public bool CheckForChanges(int comparisonChangesetId, string repositoryPath, string rootFolder, string branch,
            string relativeFolderUnderBranch)
        {
            Workspace workspace = null;
            bool areChanges = false;

            // GetHashPath is defined in another part of this partial class. Both CheckForChanges
            // and GetSource read this same file.
            var hashPath = GetHashPath();

            if (LogLevel.Debug == LoggingLevel)
            {
                Utils.LogMessage(MessageType.Debug, repositoryPath);
                Utils.LogMessage(MessageType.Debug, rootFolder);
                Utils.LogMessage(MessageType.Debug, hashPath);
                Utils.LogMessage(MessageType.Debug, comparisonChangesetId.ToString());
            }

            // Load our existing file list, with hashes
            var hashes = Utils.LoadDictionary(hashPath);

            try
            {
                int latestChangesetId = comparisonChangesetId;
                // -1 is the revision's default when none is given. It always reports changes and
                // hashes no files.
                if (comparisonChangesetId == -1)
                {

                    // We don't know the changeset to compare with, so just determine what the latest changeset is
                    // and assume that all files are out-of-date (trigger a build)

                    if (string.IsNullOrWhiteSpace(branch)) 
                    {
                        // Paths are joined by plain concatenation, so each part must carry its own
                        // leading '/'.
                        repositoryPath = repositoryPath + relativeFolderUnderBranch;
                    }
                    else
                    {
                        repositoryPath = repositoryPath + branch + relativeFolderUnderBranch;
                    }

                    Utils.LogMessage(MessageType.Debug, repositoryPath);
                    
                    var items = _vcs.GetItems(repositoryPath, VersionSpec.Latest, RecursionType.Full);
                    if (items != null)
                    {
                        foreach (var item in items.Items)
                        {
                            if (latestChangesetId < item.ChangesetId)
                                latestChangesetId = item.ChangesetId;

                        }
                        areChanges = true;
                    }
                    else
                    {
                        throw new TFSClientException("Unable to fetch information for the path '{0}'", repositoryPath);
                    }
                }
                else
                {
                    // Calculate the hashes of all files after the changeset to compare with
                    areChanges = GenerateHashes(hashes, comparisonChangesetId, repositoryPath, out latestChangesetId);
                }

                if (LogLevel.Debug == LoggingLevel)
                {
                    Utils.LogMessage(MessageType.Debug, hashPath);
                    Utils.LogMessage(MessageType.Debug, comparisonChangesetId.ToString());
                    Utils.LogMessage(MessageType.Debug, repositoryPath);
                    Utils.LogMessage(MessageType.Debug, rootFolder);
                    Utils.LogMessage(MessageType.Debug, comparisonChangesetId.ToString());
                }
                // Store the new hashes for persistent use again next run
                Utils.StoreDictionary(hashes, hashPath);

                // Return the latest changeset so we know where we are with subsequent runs
                Console.WriteLine("##continua[logstamp]<{0}>", latestChangesetId);
            }
            finally
            {
                if (workspace != null)
                    workspace.Delete();
            }

            return areChanges;
        }

        /// <summary>
        /// Downloads every file under the computed server path at the given changeset, or at the
        /// latest one when changesetId is 0 or less, skipping files whose stored hash matches the
        /// server content. includeBranchPath and includeRelativeFolderUnderBranch are not read.
        /// </summary>
        public void GetSource(string workingDirectory, int changesetId, string repositoryPath, 
            string relativeFolder, bool includeRelativeFolder, string branch, string relativeFolderUnderBranch,
            bool includeBranchPath, bool includeRelativeFolderUnderBranch, bool excludeBranchChanges)
        {
            // Updated records
            int updated = 0;

            var hashes = Utils.LoadDictionary(GetHashPath());

            // Get a new ref to the version control server, just in case
            VersionControlServer vcs = _tpc.GetService<VersionControlServer>();

            // Set up the root repository path as the server path
            string serverPath = repositoryPath;

            // Set up the local working directory path
            string absolutePath = workingDirectory;

            // Set up the local working directory path
            string localWorkingDirectoryPath = workingDirectory;

            //Deal with branches, this will only work if the branch path is one level deeper than the search root
            if (excludeBranchChanges == false)
            {
                // A null branch concatenates as empty, so this gives the same path as the other
                // branch.
                serverPath = repositoryPath + branch + relativeFolderUnderBranch;

                localWorkingDirectoryPath = absolutePath + relativeFolderUnderBranch;
            }
            else
            {
                serverPath = repositoryPath + relativeFolderUnderBranch;

                localWorkingDirectoryPath = absolutePath + relativeFolderUnderBranch;
            }

            // Tells the build server which local folder to collect files from, with the same
            // marker form used for logstamp.
            Console.WriteLine("##continua[publishArtifacts '{0}/**' => '']", localWorkingDirectoryPath);

            //Now for other folders
            if (includeRelativeFolder)
            {
                serverPath = serverPath + relativeFolder;

                localWorkingDirectoryPath = localWorkingDirectoryPath + relativeFolder;

                Console.WriteLine("##continua[publishArtifacts '{0}/**' => '']", localWorkingDirectoryPath);
            }

            Utils.LogMessage(MessageType.Debug, "Finding all items for path '{0}'", serverPath);

            ItemSet itemSet = vcs.GetItems(serverPath, changesetId > 0 ? (VersionSpec)new ChangesetVersionSpec(changesetId) : VersionSpec.Latest, RecursionType.Full);
            if (itemSet == null)
            {
                throw new TFSClientException("Unable to fetch information for the path '{0}'", serverPath);
            }
            else
            {
                bool pathCreated = false;

                foreach (Item item in itemSet.Items)
                {
                    if (item.ItemType == ItemType.File)
                    {
                        DownloadFileStatus status = DownloadFileStatus.New;
                        // Check to see if we could get a hash status, whether or not the file is missing
                        bool fileMissing = TryGetDownloadStatus(hashes, item.ServerItem, out status);

                        // If the file is unchanged and not missing, then we can skip it
                        if (status == DownloadFileStatus.Unchanged && !fileMissing)
                        {
                            continue;
                        }

                        if (!pathCreated)
                        {
                            // Double-check to see that the destination exists only after a file has been detected as being downloaded
                            if (!Directory.Exists(localWorkingDirectoryPath))
                            {
                                Directory.CreateDirectory(localWorkingDirectoryPath);
                            }

                            pathCreated = true;
                        }

                        Utils.LogMessage(MessageType.Debug, "Downloading file '{0}' to '{1}'", item.ServerItem, localWorkingDirectoryPath);

                        // The local path passed is the folder itself, not a file inside it.
                        DownloadFile(item.ServerItem, localWorkingDirectoryPath);

                        updated++;
                    }
                }
            }

            Utils.LogMessage(MessageType.Debug, "Successfully downloaded {0} item(s)", updated);
        }

        public void Validate(string repositoryPath, string relativeFolder)
        {
            // Append the relative folder
            repositoryPath += relativeFolder;

            var path = _vcs.GetItem(repositoryPath);

            Utils.LogMessage(MessageType.Debug, "ServerItem.ItemType: {0}", path.ItemType);
            Utils.LogMessage(MessageType.Debug, "ServerItem.ChangeType: {0}", path.ChangeType);

            // A missing path makes GetItem throw before this check is reached.
            if (path.ItemType != ItemType.Folder)
            {
                Utils.LogMessage(MessageType.Debug, "The root path: {0} is not a folder.", repositoryPath);
                throw new ArgumentException("The root path: " + repositoryPath + " is not a folder.");
            }

            Utils.LogMessage(MessageType.Debug, "The root path: {0} is a valid folder.", repositoryPath);
        }

        #endregion
    }
}
