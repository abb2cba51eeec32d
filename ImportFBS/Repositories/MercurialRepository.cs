/*
 * Builds a Mercurial repository definition from an imported XML node and finds an equivalent
 * existing repository. The base constructor reads the shared fields first. This constructor then
 * stores the properties from GetPluginProperties as a "Mercurial" PlugIn. Those properties are a
 * source path, a branch mode with its default branch, and a property namespace. GetMatch compares
 * the source path and both branch settings against each candidate. GetHtmlInstructions explains
 * where the source path came from and that no credentials were set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class MercurialRepository : Repository
    {
        public MercurialRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Mercurial", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            //Gets the remote location and repository properties and adds them to the source path property,
            //RemoteLocation is used in preference over local repository
            var remoteLocationNode = xml.SelectSingleNode("RemoteLocation");
            var repositoryNode = xml.SelectSingleNode("Repository");
            // An absent RemoteLocation node is treated like an empty one, so the Repository node
            // is used in both cases.
            var remoteSourcePath = remoteLocationNode == null ? "" : remoteLocationNode.Value;
            // For example, an empty RemoteLocation with a Repository value of "C:\repo" gives
            // SourcePath "C:\repo".
            var sourcePath = string.IsNullOrEmpty(remoteSourcePath) ? repositoryNode.Value : remoteSourcePath;
            props.Add(new PlugInPropertyDTO("SourcePath", sourcePath));

            //Gets the remote branch
            var isRemoteBranchNode = xml.SelectSingleNode("IsRemoteBranch");
            var remoteBranchNode = xml.SelectSingleNode("RemoteBranch");
            // The flag must be exactly "true", since the comparison is case-sensitive, and
            // RemoteBranch must be non-empty. Otherwise the else branch monitors all branches.
            if (isRemoteBranchNode != null && isRemoteBranchNode.Value == "true" && !String.IsNullOrEmpty(remoteBranchNode.Value))
            {
                props.Add(new PlugInPropertyDTO("BranchMonitorType", "SingleBranch"));
                props.Add(new PlugInPropertyDTO("DefaultBranch", remoteBranchNode.Value));
            }
            else //Defaults to using all branches. Could be a local repository
            {
                props.Add(new PlugInPropertyDTO("BranchMonitorType", "AllBranches"));
                // Mercurial's standard branch name "default" is used when no single branch is
                // chosen.
                props.Add(new PlugInPropertyDTO("DefaultBranch", "default"));
            }

            // This property is the only one of the three fields that GetMatch does not compare.
            props.Add(new PlugInPropertyDTO("PropertyNamespace", "Mercurial.Default"));

            return props;
        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            // Missing properties on this repository become empty strings for the comparison below.
            var sourcePathProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "SourcePath");
            var sourcePath = sourcePathProp == null ? "" : sourcePathProp.Value;
            var branchTypeProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "BranchMonitorType");
            var branchType = branchTypeProp == null ? "" : branchTypeProp.Value;
            var defaultBranchProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "DefaultBranch");
            var defaultBranch = defaultBranchProp == null ? "" : defaultBranchProp.Value;

            // Returns the first candidate whose SourcePath, BranchMonitorType and DefaultBranch
            // equal this one's, ignoring case. A candidate lacking any of them is skipped, and
            // null is returned when nothing matches.
            return repos.FirstOrDefault(x =>
            {
                var sourceProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "SourcePath");
                if (sourceProp == null || sourceProp.Value.ToLower() != sourcePath.ToLower()) return false;
                var repoBranchTypeProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "BranchMonitorType");
                if (repoBranchTypeProp == null || repoBranchTypeProp.Value.ToLower() != branchType.ToLower()) return false;
                var defaultBranchCheck = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DefaultBranch");
                if (defaultBranchCheck == null || defaultBranchCheck.Value.ToLower() != defaultBranch.ToLower()) return false;
                return true;
            });
        }

        public override string GetHtmlInstructions()
        {
            // {0} is the repository name and {1} is the shared help text from the base class.
            return string.Format(@"<h2>{0} - Mercurial Repository Created</h2>
				<p>When importing Mercurial repositories Continua will first try to match FinalBuilder Server's 'Remote Repository Connection String' to Continua's 'Source Path' property. If this is not set then it uses the 'Repository to Monitor' property.
				Check this field in Continua to make sure it is pointing to the correct repository.</p>
				<p>No username or password have been set on this repository in Continua. If your Mercurial repository requires authentication then please update these properties.</p>
				{1}
			", Name, GetPropertyCollectorHelp("Mercurial"));
        }
    }
}
