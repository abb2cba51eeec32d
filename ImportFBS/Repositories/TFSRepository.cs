/*
 * Maps a Team Foundation Server repository element into a Continua plug-in named "Team Foundation
 * Server". It then matches that plug-in against existing repositories by server and path, and
 * writes HTML notes on the fields left behind. The constructor builds PlugIn from the xml once the
 * base constructor has run, and GetMatch reads that PlugIn's properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class TFSRepository : Repository
    {
        #region Constructors
        public TFSRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Team Foundation Server", GetPluginProperties(xml, defaultPassword));
        }
        #endregion

        #region Methods (protected & public)
        /// <summary>
        /// Server, UserName and RepoPath come from optional child elements and are skipped when
        /// missing. The XML's SourceControlPath is stored under the name RepoPath, which is the
        /// name GetMatch later looks up.
        /// </summary>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var pluginProperties = new List<PlugInPropertyDTO>();
            var serverName = xml.SelectSingleNode(@"ServerName");
            if (serverName != null)
                pluginProperties.Add(new PlugInPropertyDTO("Server", serverName.Value));

            var username = xml.SelectSingleNode(@"Username");
            if (username != null)
                pluginProperties.Add(new PlugInPropertyDTO("UserName", username.Value));
            
            // Password is always the supplied default, and Version is always fixed to "TFS2010",
            // whatever the XML holds.
            pluginProperties.Add(new PlugInPropertyDTO("Password", defaultPassword));

            var sourceControlPath = xml.SelectSingleNode(@"SourceControlPath");
            if (sourceControlPath != null)
                pluginProperties.Add(new PlugInPropertyDTO("RepoPath", sourceControlPath.Value));
            pluginProperties.Add(new PlugInPropertyDTO("Version", "TFS2010"));
            return pluginProperties;
        }

        /// <summary>
        /// The first candidate whose Server and RepoPath equal this one's, compared
        /// case-insensitively, wins; a server of "tfs01" matches "TFS01". Properties absent here
        /// compare as "", yet the candidate must still carry both names to match. Null input
        /// returns null.
        /// </summary>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            var serverProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "Server");
            var server = serverProp == null ? "" : serverProp.Value;
            var repoPathProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepoPath");
            var path = repoPathProp == null ? "" : repoPathProp.Value;

            return repos.FirstOrDefault(x =>
            {
                var serverPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Server");
                if (serverPath == null || serverPath.Value.ToLower()!=server.ToLower()) return false;
                var repoPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepoPath");
                return repoPath != null && repoPath.Value.ToLower()==path.ToLower();
            });
        }

        /// <summary>
        /// {0} is the base Name; {1} is the base help text for "TFS".
        /// </summary>
        public override string GetHtmlInstructions()
        {
            return string.Format(@"<h2>{0} - TFS Repository Created</h2>
                <p>Continua could not import the password field from FinalBuilder Server to Continua. Please update this field to correctly connect to your TFS source.</p>
                <p>The properties 'Recurse', 'Get Latest' and 'Workspace' were not imported as Continua automatically handles all imports and will always recurse through your TFS sources.</p>
                {1}
            ",
                            Name, GetPropertyCollectorHelp("TFS"));
        }
        #endregion
    }
}
