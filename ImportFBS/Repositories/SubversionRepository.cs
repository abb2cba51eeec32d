/*
 * Builds a Subversion repository definition from an exported XML element and finds an existing
 * repository with the same URL. The base constructor reads the shared settings first, then
 * GetPluginProperties produces the plugin properties: a RepositoryURL from GetRepoPath, an
 * optional UserName and the shared default password. GetMatch compares only that URL against
 * candidates, and GetHtmlInstructions renders the post-import notes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    /// <summary>
    /// Subversion source built from an exported repository element. The URL is composed from Method
    /// and SvnPath.
    /// </summary>
    class SubversionRepository : Repository
    {
        public SubversionRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            // PlugIn is set only after the base constructor has run, and GetMatch reads its
            // property list.
            PlugIn = new PlugInDTO("Subversion", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            props.Add(GetRepoPath(xml));

            var user = xml.SelectSingleNode("Username");
            // UserName is added only when a Username node exists, while Password is always added
            // with the same default value.
            if (user != null) props.Add(new PlugInPropertyDTO("UserName", user.Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));

            return props;
        }

        static private PlugInPropertyDTO GetRepoPath(XPathNavigator xml)
        {
            var beg = "";
            var methodProp = xml.SelectSingleNode("Method");
            // An unrecognised Method value leaves the prefix empty, so the URL is the bare path.
            if (methodProp == null) beg = "svn://"; //Default method to svn
            else
            {
                switch (methodProp.Value)
                {
                    case "SVN": beg = "svn://"; break;
                    case "FILE": beg = "file://"; break;
                    case "HTTP": beg = "http://"; break;
                    case "HTTPS": beg = "https://"; break;
                    case "SSH": beg = "ssh://"; break;
                }
            } //Set the beginning of the url to the correct method

            var svnPathProp = xml.SelectSingleNode("SvnPath");
            var svnPath = svnPathProp == null ? "SVNPATH" : svnPathProp.Value;

            return new PlugInPropertyDTO("RepositoryURL", string.Format("{0}{1}", beg, svnPath));
        }

        /// <summary>
        /// Matches on RepositoryURL alone, ignoring case, and the first match wins.
        /// </summary>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            var urlProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepositoryURL");
            var url = urlProp == null ? "" : urlProp.Value;
            return repos.FirstOrDefault(x =>
            {
                var xUrlProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL");
                // A candidate with no RepositoryURL never matches, and a missing URL on this side
                // compares as empty.
                return (xUrlProp != null && xUrlProp.Value.ToLower() == url.ToLower());
            });
        }

        public override string GetHtmlInstructions()
        {
            // Slot {0} takes the repository name and slot {1} takes the Subversion help from
            // GetPropertyCollectorHelp.
            return string.Format(@"<h2>{0} - Subversion Repository Created</h2>
                <p>Continua has used FinalBuilder Server's Subversion 'Select by SVN URI' property when setting Continua's 'Repository URL'. If you were previously connecting with 'Select by Working Folder' then please update the 'Repository URL' property in Continua.</p>
                <p>The 'Get Latest Automatically' property was ignored as Continua automatically manages your repositories and any changesets that are detected.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Subversion"));
        }
    }
}
