/*
 * Builds a "Bazaar" plug-in description from a repository XML node, matches it to an existing
 * repository by URL, and produces HTML notes for the person running the import. The constructor
 * fills PlugIn through GetPluginProperties, and GetMatch reads back the "RepositoryURL" property
 * written there.
 */
using System;
using System.Linq;
using Continua.Plugins.DTO;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Xml.XPath;

namespace ImportFBS.Repositories
{
    class BazaarRepository : Repository
    {
        public BazaarRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Bazaar", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var properties = new List<PlugInPropertyDTO>();

            // The XML element is named Repository but is stored under the property name
            // "RepositoryURL". The password comes from defaultPassword.
            var x = xml.SelectSingleNode("Repository");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("RepositoryURL", x.Value));
            }


            properties.Add(new PlugInPropertyDTO("Password", defaultPassword));

            return properties;

        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            var urlProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepositoryURL");
            // In the Accurev and file-system types a missing value falls back to "". Here a
            // missing URL means nothing can match, so null is returned without scanning.
            if (urlProp == null)
            {
                return null;
            }
            var url = urlProp.Value;

            return repos.FirstOrDefault(x =>
            {
                var prop = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL");
                if (prop == null)
                {
                    return false;
                }
                // The comparison ignores case, so "Trunk" and "trunk" count as the same
                // repository. The first match wins, and null means none matched.
                return prop.Value.ToLower() == url.ToLower();
            });
        }

        public override string GetHtmlInstructions()
        {
            // {0} is the repository Name and {1} is whatever GetPropertyCollectorHelp returns for
            // "Bazaar".
            return String.Format(@"<h2>{0} - Bazaar Repository Created</h2>
                <p>Please check the username and password fields on this bazaar repository to make sure that it can connect correctly.</p>
                <p>Bazaar Trigger Options were not imported as Continua automatically handles local repository updates.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Bazaar"));
        }
    }
}
