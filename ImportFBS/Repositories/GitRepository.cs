/*
 * Builds a Git repository definition from one imported repository XML node and finds an equivalent
 * repository among existing ones. The base constructor first reads the shared fields (name,
 * description, polling interval, excludes). This constructor then calls GetPluginProperties and
 * stores the result as a "Git" PlugIn. GetMatch reads back those stored properties, so it relies
 * on the constructor having finished. GetHtmlInstructions adds Git-specific notes to the shared
 * property collector text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class GitRepository : Repository
    {
        public GitRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            // The properties are built here rather than in the base constructor, so PlugIn stays
            // unset until the base fields are in place.
            PlugIn = new PlugInDTO("Git", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            // When RemoteRepository is absent, no RepositoryURL property is added, and GetMatch
            // then compares against an empty URL.
            var repoUrl = xml.SelectSingleNode("RemoteRepository");
            if (repoUrl != null) props.Add(new PlugInPropertyDTO("RepositoryURL", repoUrl.Value));

            var branch = xml.SelectSingleNode("RemoteBranch");
            // A missing or empty RemoteBranch means monitoring all branches, with "main" as the
            // default; any other value monitors only that branch, e.g. "release" gives
            // SingleBranch with DefaultBranch "release".
            if ((branch == null) || branch.Value == string.Empty)
            {
                props.Add(new PlugInPropertyDTO("BranchMonitorType", "AllBranches"));
                props.Add(new PlugInPropertyDTO("DefaultBranch", "main"));
            }
            else
            {
                props.Add(new PlugInPropertyDTO("BranchMonitorType", "SingleBranch"));
                props.Add(new PlugInPropertyDTO("DefaultBranch", branch.Value));
            }
            // Every imported Git repository gets the same supplied password, which the
            // instructions text asks the user to replace.
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            props.Add(new PlugInPropertyDTO("Recursive", "true"));
            return props;
        }


        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            // A property missing on this repository becomes an empty string, so it can only match
            // a candidate whose value is also empty.
            var urlProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepositoryURL");
            var url = urlProp == null ? string.Empty : urlProp.Value;
            var branchProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "BranchMonitorType");
            var branch = branchProp == null ? string.Empty : branchProp.Value;
            var defaultBranchProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "DefaultBranch");
            var defaultBranch = defaultBranchProp == null ? string.Empty : defaultBranchProp.Value;
            // Returns the first existing repository whose URL, branch mode and default branch all
            // equal this one's, ignoring case, or null when none does. A candidate missing any of
            // the three properties is rejected.
            return repos.FirstOrDefault(x =>
            {
                var xUrlProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL");
                if (xUrlProp == null || xUrlProp.Value.ToLower() != url.ToLower()) return false;
                var xBranchProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "BranchMonitorType");
                if (xBranchProp == null || xBranchProp.Value.ToLower() != branch.ToLower()) return false;
                var xDefaultBranchProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DefaultBranch");
                if (xDefaultBranchProp == null || xDefaultBranchProp.Value.ToLower() != defaultBranch.ToLower()) return false;
                return true;
            });
        }

        public override string GetHtmlInstructions()
        {
            // {0} is the repository name and {1} is the shared collector and exclude-pattern help.
            return string.Format(@"<h2>{0} - Git Repository Created</h2>
                <p>When importing Git repositories, Continua uses the 'Remote Respository' field as the Git 'Repository Url'. If this is not the correct property to use then you will need to configure the Repository Url to point to the correct location.</p>
                <p>The newly created Git repository has used the default password. Please configure this repository's username and password credentials so that it can correctly connect to your Git source.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Git"));
        }
    }
}
