/*
 * Declares the severities used for console messages and the contract a version-specific client
 * meets: build credentials, connect to a server, check a path for changes since a changeset, fetch
 * source into a working directory and validate a path.
 */
using System.Net;

using Microsoft.TeamFoundation.VersionControl.Client;

using Continua.Modules.Builds.TeamFoundation;

namespace Continua.TFS.Common
{
    /// <summary>
    /// Utils.LogMessage maps each value to a console prefix and treats any unknown value as debug.
    /// </summary>
    public enum MessageType
    {
        Debug,
        Warning,
        Error
    }
    
    public interface ITFSClient
    {
        LogLevel LoggingLevel { get; set; }

        ICredentials GetCredentials(string username, string password);

        void Connect(string server, string username, string password, bool useBasicAuthentication);

        bool CheckForChanges(int comparisonChangesetId, string repositoryPath, string rootFolder, string branch,
            string relativeFolderUnderBranch);

        void GetSource(string workingDirectory, int changesetId, string repositoryPath,
            string relativeFolder, bool includeRelativeFolder, string branch, string relativeFolderUnderBranch,
            bool includeBranchPath, bool includeRelativeFolderUnderBranch, bool excludeBranchChanges);

        void Validate(string repositoryPath, string relativeFolder);
    }
}
