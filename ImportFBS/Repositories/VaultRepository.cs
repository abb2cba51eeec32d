/*
 * Converts a Vault repository element into a Continua "Vault" plug-in, looks for an existing
 * repository with the same connection settings, and builds HTML guidance for the user. The
 * constructor fills PlugIn from the xml once the base constructor has run. GetMatch then compares
 * that PlugIn against each candidate in turn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class VaultRepository : Repository
    {
        #region Constructors
        public VaultRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Vault", GetPluginProperties(xml, defaultPassword));
        }
        #endregion

        #region Methods (protected & public)
        /// <summary>
        /// Each optional child element is copied only when present, and it is stored under
        /// Continua's name: UseSSL becomes EnableSSL and RepositoryPath becomes RepoPath.
        /// </summary>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var pluginProperties = new List<PlugInPropertyDTO>();
            var host = xml.SelectSingleNode(@"Host");
            if (host != null)
                pluginProperties.Add(new PlugInPropertyDTO("Host", host.Value));
            var useSSL = xml.SelectSingleNode(@"UseSSL");
            if (useSSL != null)
                pluginProperties.Add(new PlugInPropertyDTO("EnableSSL", useSSL.Value));
            var username = xml.SelectSingleNode(@"Username");
            if (username != null)
                pluginProperties.Add(new PlugInPropertyDTO("UserName", username.Value));
            
            // No password is taken from the XML; the caller's default is stored unconditionally,
            // between the connection and repository settings.
            pluginProperties.Add(new PlugInPropertyDTO("Password", defaultPassword));
            var repo = xml.SelectSingleNode(@"Repository");
            if (repo != null)
                pluginProperties.Add(new PlugInPropertyDTO("Repository", repo.Value));
            var repoPath = xml.SelectSingleNode(@"RepositoryPath");
            if (repoPath != null)
                pluginProperties.Add(new PlugInPropertyDTO("RepoPath", repoPath.Value));

            return pluginProperties;
        }

        /// <summary>
        /// Properties absent from this PlugIn are treated as "", so the comparisons below never
        /// call ToLower on a null value from this side.
        /// </summary>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            var hostProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "Host");
            var host = hostProp == null ? "" : hostProp.Value;
            var repositoryProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "Repository");
            var repository = repositoryProp == null ? "" : repositoryProp.Value;
            var repoPathProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepoPath");
            var repoPath = repoPathProp == null ? "" : repoPathProp.Value;
            var enableSslProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "EnableSSL");
            var enableSSL = enableSslProp == null ? "" : enableSslProp.Value;
            // A candidate must agree on all four of Host, Repository, RepoPath and EnableSSL,
            // compared ignoring case, and checking stops at the first mismatch. EnableSSL is
            // compared as text, so "True" matches "true" but not "1". A candidate lacking any of
            // the four names is rejected, and null input returns null.
            return repos.FirstOrDefault(x =>
            {
                var hostPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Host");
                if (hostPath == null || hostPath.Value.ToLower() != host.ToLower()) return false;
                var repositoryPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Repository");
                if (repositoryPath == null || repositoryPath.Value.ToLower() != repository.ToLower()) return false;
                var repoPathStr = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepoPath");
                if (repoPathStr == null || repoPathStr.Value.ToLower() != repoPath.ToLower()) return false;
                var sslPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "EnableSSL");
                return sslPath != null && sslPath.Value.ToLower() == enableSSL.ToLower();
            });
        }

        /// <summary>
        /// {0} is the base Name and {1} is the base help text for the label passed in.
        /// </summary>
        public override string GetHtmlInstructions()
        {
            return string.Format(@"<h2>{0} - Vault Repository Created</h2>
                <p>Continua could not import the password field from FinalBuilder Server to Continua. Please update this field to correctly connect to your TFS source.</p>
                {1}
            ",
                            Name, GetPropertyCollectorHelp("TFS"));
        }
        #endregion
    }
}
