
/*
 * Shared constants for the web layer: a default local server host and port, setting keys and
 * dialog namespaces under the "Server." prefix, bare property names, and cache lifetimes in
 * seconds.
 */
namespace Continua.Web
{
    public static class WebConstants
    {
        public const string ServerHostname = "localhost";
        public const int ServerPort = 9000;
        public const string ServerShowDisabledConfigsKey = "Server.ProjectsView.ShowDisabledConfigs";
        public const string ServerShowStageWarningsKey = "Server.AllViews.ShowStageWarnings";
        public const string ServerEnableRememberMeKey = "Server.Login.EnableRememberMe";
        public const string ServerQueueOptionsNamespace = "Server.QueueOptionsDialog";
        public const string ServerBranchMappingsNamespace = "Server.BranchMappingsDialog";
        public const string ServerRepositoryMappingsNamespace = "Server.UserRepositoryMappings";
        /// <summary>
        /// Bare property names without the "Server." prefix that the keys above carry.
        /// </summary>
        public const string SortBranchesByDescendingLastCommitDatePropertyName = "SortBranchesByDescendingLastCommitDate";
        public const string SortTagsByDescendingModifiedDatePropertyName = "SortTagsByDescendingModifiedDate";
        public const string RemoveDomainFromDefaultMappingUsernamesPropertyName = "RemoveDomainFromDefaultMappingUsernames";


        /// <summary>
        /// Each lifetime is named after the setting it belongs to; values are seconds, e.g. 5 for
        /// showing disabled configurations and 30 for stage warnings.
        /// </summary>
        public const int ServerShowDisabledConfigsCacheExpirationSeconds = 5;
        public const int ServerShowStageWarningsCacheExpirationSeconds = 30;
        public const int ServerEnableRememberMeCacheExpirationSeconds = 10;
        public const int ServerQueueOptionsSortBranchesByLastCommitDateCacheExpirationSeconds = 10;
        public const int ServerBranchMappingsSortBranchesByLastCommitDateCacheExpirationSeconds = 10;
        public const int ServerQueueOptionsSortTagsByModifiedDateCacheExpirationSeconds = 10;
        public const int ServerRepositoryMappingsRemoveDomainFromDefaultMappingUsernamesCacheExpirationSeconds = 10;
    }
}
