/*
 * Describes a file-system repository as a "File System" plug-in holding a path and a recursion
 * flag, and finds an existing repository with the same pair. The properties that
 * GetPluginProperties writes under the names "DirectoryPath" and "Recursive" are the ones GetMatch
 * reads back, so both methods must agree on those names.
 */
using System;
using System.Linq;
using Continua.Plugins.DTO;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Xml.XPath;


namespace ImportFBS.Repositories
{
    class FileSystemRepository : Repository
    {
        public FileSystemRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
			PlugIn = new PlugInDTO("File System", GetPluginProperties(xml, defaultPassword));            
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var properties = new List<PlugInPropertyDTO>();

            // The XML Path and Recurse elements are renamed to DirectoryPath and Recursive. Either
            // one may be absent, and no password property is added here.
            var x = xml.SelectSingleNode("Path");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("DirectoryPath", x.Value));
            }

		 x = xml.SelectSingleNode("Recurse");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("Recursive", x.Value));
            }


           

            return properties;

        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            var pathPlugIn = PlugIn.Properties.FirstOrDefault(x => x.Name == "DirectoryPath");
            // Missing values fall back to "", which only a candidate with an empty value would
            // equal.
            var path = pathPlugIn == null ? "" : pathPlugIn.Value;

            var recursivePlugIn = PlugIn.Properties.FirstOrDefault(x => x.Name == "Recursive");
            var recursive = recursivePlugIn == null ? "" : recursivePlugIn.Value;

            // Both values are compared as text ignoring case, so a path "C:\Src" matches "c:\src"
            // and a flag "True" matches "true". A candidate missing either property is skipped,
            // and the first full match or null is returned.
            return repos.FirstOrDefault(x =>
            {
                var repoPathPlugIn = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DirectoryPath");
                if (repoPathPlugIn == null || repoPathPlugIn.Value.ToLower() != path.ToLower())
                {
                    return false;
                }

                var repoRecursivePlugIn = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Recursive");
                if (repoRecursivePlugIn == null || repoRecursivePlugIn.Value.ToLower() != recursive.ToLower())
                {
                    return false;
                }
                return true;
            });
        }

        public override string GetHtmlInstructions()
        {
			// Only the repository Name is substituted. Unlike the Bazaar text, no
			// property-collector help is appended.
			return String.Format(@"<h2>{0} - File System Repository Created</h2>
                <p>Options regarding when a build will be triggered for this file system repository were not imported into Continua as its triggering architecture is different from FinalBuilder Server.</p>
                
            ", Name);
        }
    }
}
