/*
 * Hashes and downloads version-control items for a client connected through a team project
 * collection. GenerateHashes walks the items under a path at the latest version, SHA-1 hashing
 * files changed after a comparison changeset and recording the highest changeset seen.
 * TryGetDownloadStatus rehashes a server file and compares it with those stored hashes to classify
 * it, and DownloadFile writes one item to disk. FindWorkspace, DownloadFile and the hashing
 * helpers all read the cached _vcs, so it must be set before they run.
 */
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

        /// <summary>
        /// The collection from which GetVersionControlServer resolves the version control service
        /// on first use; _vcs caches that result.
        /// </summary>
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
            if (_vcs == null)
            {
                _vcs = _tpc.GetService<VersionControlServer>();
            }

            return _vcs;
        }

        protected Workspace FindWorkspace(string workingDirectory)
        {
            // Reads the cached field rather than calling GetVersionControlServer, so the server
            // must already have been resolved at least once or this throws.
            if (_vcs == null)
            {
                throw new TFSClientException("Not connected to repository server.");
            }

            Workspace workspace = _vcs.TryGetWorkspace(workingDirectory);

            if (workspace == null)
            {
                // Falls back to all workspaces on this machine, with no name or owner filter:
                // exactly one is used even though it was not matched to workingDirectory, none
                // gives null, and two or more throw.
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

        protected bool TryGetDownloadStatus(Dictionary<string, byte[]> hashes, string serverPath, out DownloadFileStatus status)
        {
            // Status starts as New and stays New whenever the path has no stored hash, the item is
            // deleted, or hashing fails.
            status = DownloadFileStatus.New;

            if (hashes == null || !hashes.ContainsKey(serverPath))
                return false;

            Item sourceItemData = _vcs.GetItem(serverPath);

            // A positive DeletionId marks a deleted item, which is not downloaded for comparison.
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

                    // Compares byte by byte with the hash stored for this path; both are SHA-1, so
                    // equal sequences mean identical content.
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
                // Failures while downloading or hashing are only logged, leaving the status as
                // New.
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

            // A missing item is logged at debug level and skipped rather than raised as an error.
            if (downloadFile == null)
            {
                Utils.LogMessage(MessageType.Debug, "Unable to find item on server, '{0}' may no longer exist!", serverPath);
            }
            else
            {
                // Creates any missing parent folders so the download can write to a fresh path.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                downloadFile.DownloadFile(localPath);
            }

        }

        protected bool GenerateHashes(Dictionary<string, byte[]> hashes, int comparisonChangesetId, string repositoryPath, out int latestChangeset)
        {
            Utils.LogMessage(MessageType.Debug, "Finding all items for path '{0}'", repositoryPath);

            // Full recursion at the latest version returns the path itself and everything below
            // it.
            var items = _vcs.GetItems(repositoryPath, VersionSpec.Latest, RecursionType.Full);

            latestChangeset = 0;

            if (items != null)
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    foreach (var item in items.Items)
                    {
                        Utils.LogMessage(MessageType.Debug, "Checking item {0}", item.ServerItem);
                        // Tracks the highest changeset over all items, folders included; for items
                        // at changesets 8, 12 and 15 with comparison 10, latestChangeset ends as
                        // 15 and only files at 12 and 15 are hashed.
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
                                // Overwrites any entry already held for the path, so hashes loaded
                                // from a previous run are refreshed only for files changed since
                                // the comparison changeset.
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

            // Reaching here always returns true; a null item set is reported by the exception
            // above instead.
            return true;
        }

        #endregion
    }
}
