/*
 * Builds an "Accurev" plug-in description from a repository XML node and finds an existing
 * repository with the same server, depot and stream. The constructor passes the node to
 * GetPluginProperties, which copies each child element it finds into a named property. GetMatch
 * later reads those same property names back from PlugIn to compare against the candidates, so the
 * names written in one method and read in the other must stay in step.
 */
using System.Linq;
using Continua.Plugins.DTO;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Xml.XPath;

namespace ImportFBS.Repositories
{
    class AccurevRepository : Repository
    {
        public AccurevRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Accurev", GetPluginProperties(xml, defaultPassword));
        }

        /// <summary>
        /// A missing Server, Username, Depot or Stream element just leaves that property out. The
        /// password is always added, and it comes from defaultPassword rather than the XML.
        /// </summary>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var properties = new List<PlugInPropertyDTO>();
           
            var x = xml.SelectSingleNode("Server");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("Server", x.Value));
            }

            x = xml.SelectSingleNode("Username");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("UserName", x.Value));
            }

            properties.Add(new PlugInPropertyDTO("Password", defaultPassword));

            x = xml.SelectSingleNode("Depot");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("Depot", x.Value));
            }

            x = xml.SelectSingleNode("Stream");

            if (x != null)
            {
                properties.Add(new PlugInPropertyDTO("Stream", x.Value));
            }



            return properties;

        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            // A property missing on this side becomes "", so only a candidate whose own value is
            // empty text could match it.
            var serverPlugIn = PlugIn.Properties.FirstOrDefault(x => x.Name == "Server");
            var server = serverPlugIn == null ? "" : serverPlugIn.Value;
            var depotPlugIn = PlugIn.Properties.FirstOrDefault(x => x.Name == "Depot");
            var depot = depotPlugIn == null ? "" : depotPlugIn.Value;
            var streamPlugIn = PlugIn.Properties.FirstOrDefault(x => x.Name == "Stream");
            var stream = streamPlugIn == null ? "" : streamPlugIn.Value;

            // Returns the first candidate whose Depot, Server and Stream all equal ours ignoring
            // case, so "MAIN" matches "main". User name and password play no part, and a candidate
            // lacking any of the three properties never matches.
            return repos.FirstOrDefault(x =>
            {
                var depotProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Depot");
                if (depotProp == null || depotProp.Value.ToLower() != depot.ToLower())
                {
                    return false;
                }

                var serverProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Server");
                if (serverProp == null || serverProp.Value.ToLower() != server.ToLower())
                {
                    return false;
                }

                var streamProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Stream");
                if (streamProp == null || streamProp.Value.ToLower() != stream.ToLower())
                {
                    return false;
                }

                return true;
            });
        }

        public override string GetHtmlInstructions()
        {
            return null;
        }
    }
}
