/*
 * Turns a Surround SCM repository element from a FinalBuilder Server export into a Continua
 * plug-in definition. It also finds an existing repository that points at the same path and
 * branch, and produces HTML notes telling the user what was not carried over. The constructor
 * passes the XML to the base class and then builds PlugIn from GetPluginProperties. GetMatch reads
 * that PlugIn afterwards, so it relies on the constructor having run first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class SurroundSCMRepository : Repository
    {
        #region Constructors
        public SurroundSCMRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) : base(xml, fbsDefaultPollingInterval)
        {
            // PlugIn is assigned only after the base constructor returns, so the property list is
            // built from the xml argument here rather than from anything the base stored.
            PlugIn = new PlugInDTO("Surround SCM", GetPluginProperties(xml, defaultPassword));
        }
        #endregion

        #region Methods (protected & public)
        /// <summary>
        /// Each lookup is a relative XPath, so it reads a child element of the node the navigator
        /// sits on. SelectSingleNode gives null when the element is missing, and that setting is
        /// then simply left out.
        /// </summary>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var pluginProperties = new List<PlugInPropertyDTO>();
            var repoPath = xml.SelectSingleNode(@"Repository");
            // Repository is the one XML setting that is always written. When the element is
            // absent, the literal placeholder text is stored instead, so the user sees something
            // to replace.
            var repo = repoPath == null ? "REPOSITORY PATH" : repoPath.Value;
            pluginProperties.Add(new PlugInPropertyDTO("Repository", repo));

            var recursive = xml.SelectSingleNode(@"Recursive");
            if (recursive != null)
                pluginProperties.Add(new PlugInPropertyDTO("Recursive", recursive.Value));

            var branch = xml.SelectSingleNode(@"Branch");
            if (branch != null)
                pluginProperties.Add(new PlugInPropertyDTO("Branch", branch.Value));

            var server = xml.SelectSingleNode(@"SurroundServer");
            if (server != null)
                pluginProperties.Add(new PlugInPropertyDTO("Server", server.Value));

            var port = xml.SelectSingleNode(@"SurroundPort");
            if (port != null)
                pluginProperties.Add(new PlugInPropertyDTO("ServerPort", port.Value));

            var username = xml.SelectSingleNode(@"Username");
            if (username != null)
                pluginProperties.Add(new PlugInPropertyDTO("UserName", username.Value));
            
            // The password is never read from the XML; the caller's defaultPassword is always
            // stored.
            pluginProperties.Add(new PlugInPropertyDTO("Password", defaultPassword));

            return pluginProperties;
        }

        /// <summary>
        /// Returns the first candidate whose Repository and Branch both equal this one's, ignoring
        /// case; for example, "$/Proj" with branch "Main" matches "$/PROJ" with "main". A candidate
        /// with no Branch property never matches, even when this repository has none: the missing
        /// value here becomes "", but the candidate must still carry the property. Null input gives
        /// null.
        /// </summary>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            var repositoryProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "Repository");
            var repository = repositoryProp == null ? "" : repositoryProp.Value;
            var branchProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "Branch");
            var branch = branchProp == null ? "" : branchProp.Value;

            return repos.FirstOrDefault(x =>
            {
                var repoPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Repository");
                if (repoPath == null || repoPath.Value.ToLower() != repository.ToLower()) return false;
                var branchPath = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Branch");
                return branchPath != null && branchPath.Value.ToLower() == branch.ToLower();
            });
        }

        /// <summary>
        /// Fills {0} with the base Name and {1} with the base help text for "Surround SCM".
        /// </summary>
        public override string GetHtmlInstructions()
        {
            return string.Format(@"<h2>{0} - Surround SCM Repository Created</h2>
                <p>Continua uses the FinalBuilder Server's 'Select by Repository Path' property to populate the 'Repository Path' and 'Branch' properties in Continua. If you were using the working directory to point FinalBuilder Server to your repository, you will need to configure this manually.</p>
                <p>Continua was not able to port your Surround SCM password over to Continua. Please update the password property on this repository.</p>
                <p>The property 'Get When Triggering' was not transferred as Continua automatically manages all checkouts and will always have the latest version from source control.</p>
                {1}
            ",
                            Name, GetPropertyCollectorHelp("Surround SCM"));
        }
        #endregion
    }
}
