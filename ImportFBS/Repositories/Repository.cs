/*
 * Abstract base for imported repositories; it is itself a RepositoryDTO filled from an XML node.
 * The constructor sets the name, description, enabled and skip-validation flags, and the exclude
 * patterns. It also converts the node's polling interval to one of a few fixed intervals.
 * Subclasses build the PlugIn properties and decide how to match an existing repository.
 * SetNonMatchingName makes the name unique against a list of existing repositories, and
 * ConvertToRepositoryDTO copies the values onto a plain DTO.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    abstract class Repository : RepositoryDTO
    {
        /// <summary>
        /// This fallback is used when the node's interval is 0 or missing; it stays 0 if the given
        /// text fails to parse.
        /// </summary>
        private readonly int fbsDefaultPollingInterval;

        protected Repository(XPathNavigator xml, string fbsDefaultPollingInterval)
        {
            var repNameElement = xml.SelectSingleNode("Name");
            // All spaces are removed, so "My Repo" becomes "MyRepo".
            if (repNameElement != null && repNameElement.Value != null) Name = repNameElement.Value.Replace(" ", "");

            var descriptionElement = xml.SelectSingleNode("Description");
            if (descriptionElement != null) Description = descriptionElement.Value;

            SkipValidation = true;

            Enabled = true;

            // This must run before GetInterval, which reads this field for the zero case.
            int.TryParse(fbsDefaultPollingInterval, out this.fbsDefaultPollingInterval);

            var excludeFilesElement = xml.SelectSingleNode("ExcludeFiles");
            if (excludeFilesElement != null && excludeFilesElement.Value != null) ChangesetExcludePatterns = excludeFilesElement.Value.Replace(";", "\n");

            GetInterval(xml);
        }

        /// <summary>
        /// Copies the fields onto a plain RepositoryDTO.
        /// </summary>
        public RepositoryDTO ConvertToRepositoryDTO()
        {
            return new RepositoryDTO
            {
                Name = Name,
                PlugIn = PlugIn,
                Description = Description,
                Interval = Interval,
                ChangesetExcludePatterns = ChangesetExcludePatterns,
                SkipValidation = SkipValidation,
                Enabled = Enabled
            };
        }

        protected void GetInterval(XPathNavigator xml)
        {
            int pollInterval;
            var pollIntervalElement = xml.SelectSingleNode("PollingInterval");
            // A missing node counts as 0 and uses the fallback. Text that does not parse leaves
            // Interval unchanged.
            if (int.TryParse(pollIntervalElement == null ? "0" : pollIntervalElement.Value, out pollInterval))
            {
                if (pollInterval == 0)
                {
                    Interval = fbsDefaultPollingInterval;
                    return;
                }
                // Each band maps to a fixed interval: up to 4500 gives 30, up to 10000 gives 60,
                // up to 30000 gives 300, and above that 1800. For example, 6000 gives 60, and a
                // negative value also gives 30.
                if (pollInterval <= 4500)
                {
                    Interval = 30;
                    return;
                }
                if (pollInterval <= 10000)
                {
                    Interval = 60;
                    return;
                }
                if (pollInterval <= 30000)
                {
                    Interval = 300;
                    return;
                }
                if (pollInterval >= 30000)
                {
                    Interval = 1800;
                }
            }
        }

        static protected string GetPropertyCollectorHelp(string repoType)
        {
            return string.Format(@"
				<p>
					Continua will try to automatically link your {0} repository to your installed {0} instance. 
					If you have installed {0} in a non-standard location then it may need to be linked manually. Continua uses property connectors to link repositories to {0} install instances.
					If the default property collectors cannot find an installed copy of {0} then you will need to create a new property collector that points to your {0} install.
					Property collectors can be created in the Property Collector section under Administration. 
				</p>
				<p>
					Continua uses Ant patterns for all exclude file pattern matches. Excludes have been imported, however these may need to be checked to ensure they are excluding the correct files.
					For more information on Ant patterns see the Continua Wiki.
				</p>
			", repoType);
        }

        /// <summary>
        /// Appends _0, _1 and so on to the base name until no listed repository has that exact
        /// name. The comparison is case-sensitive. For example, with "Core" and "Core_0" already
        /// present the name becomes "Core_1". A name that is already unique is kept.
        /// </summary>
        public void SetNonMatchingName(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return;
            var newName = Name;
            var i = 0;
            while (repos.Any(x => x.Name == newName))
            {
                newName = string.Format("{0}_{1}", Name, i);
                i++;
            }
            Name = newName;
        }

        protected abstract List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword);
        public abstract RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos);
        public abstract string GetHtmlInstructions();
    }
}
