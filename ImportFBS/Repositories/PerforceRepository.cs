/*
 * Builds a Perforce repository definition from an imported XML node and finds an equivalent
 * existing repository. The base constructor reads the shared fields. This constructor then stores
 * a "Perforce" PlugIn holding a server, an optional user name, the supplied password, an optional
 * view map and an optional ticket flag. GetViewMap reduces the multi-line file spec to its first
 * line. GetMatch looks only at the server and the view map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class PerforceRepository : Repository
    {
        public PerforceRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Perforce", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            var serverPort = xml.SelectSingleNode("Server");
            // When the Server node is absent, the literal "SetServer:SetPort" is written so that a
            // Server property still exists.
            var server = serverPort == null ? "SetServer:SetPort" : serverPort.Value;
            props.Add(new PlugInPropertyDTO("Server", server));
            
            var user = xml.SelectSingleNode("Username");
            // The UserName property is left out entirely when the node is missing.
            if (user != null) props.Add(new PlugInPropertyDTO("UserName", user.Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            
            //Sets the ViewMaps based on the FileSpec property
            var viewMap = GetViewMap(xml);
            if (viewMap != null) props.Add(viewMap);

            var useTickets = xml.SelectSingleNode("UseTicketBasedAuthentication");
            // The "true" check ignores case, so "True" also turns tickets on. Any other value, or
            // no node, leaves the UseTickets property out.
            if (useTickets != null && useTickets.Value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                props.Add(new PlugInPropertyDTO("UseTickets", "true"));
            }
            
            return props;
        }

        private static PlugInPropertyDTO GetViewMap(XPathNavigator xml)
        {
            //FileSpec property can be a multi-line value, Perforce view maps are only ever 1 line so only setting that.
            var fileSpecNode = xml.SelectSingleNode("Filespec");
            if (fileSpecNode == null) return null;
            var filespec = fileSpecNode.Value;
            // The split happens only on the exact Environment.NewLine sequence. For example, on
            // Windows "//depot/a/...\r\n//depot/b/..." becomes "//depot/a/...". A value with a
            // different line ending is kept whole.
            var firstLine = filespec.Contains(Environment.NewLine)
                ? filespec.Substring(0, filespec.IndexOf(Environment.NewLine))
                : filespec;
            return new PlugInPropertyDTO("ViewMaps", firstLine);
        }

        /// <summary>
        /// User name, password and tickets are ignored, so two repositories with the same server
        /// and view map match even with different credentials.
        /// </summary>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) return null;
            var serverProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "Server");
            var server = serverProp == null ? "" : serverProp.Value;
            var viewMapProp = PlugIn.Properties.FirstOrDefault(x => x.Name == "ViewMaps");
            var viewmap = viewMapProp == null ? "" : viewMapProp.Value;
            // Returns the first candidate with an equal Server and an equal ViewMaps, ignoring
            // case, or null. If this repository has no ViewMaps, only a candidate with an empty
            // ViewMaps value matches.
            return repos.FirstOrDefault(x =>
            {
                var xServerProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name.Equals("Server"));
                if (xServerProp == null || xServerProp.Value.ToLower() != server.ToLower()) return false;
                var xViewMapProp = x.PlugIn.Properties.FirstOrDefault(y => y.Name.Equals("ViewMaps"));
                return (xViewMapProp != null && xViewMapProp.Value.ToLower() == viewmap.ToLower());
            });
        }

        public override string GetHtmlInstructions()
        {
            // {0} is the repository name and {1} is the shared collector help.
            return string.Format(@"<h2>{0} - Perforce Repository Created</h2>
                <p>Continua has used the defaultPassword for this Perforce repository. Please update this password to correctly connect to your Perforce source.</p>
                <p>Continua requires the server and port property to connect to your Perforce source. If this was not set in FinalBuilder Server then it will need to be configured in Continua before you can connect to your Perforce source.</p>
                <p>The property 'Sync Latest' was not imported into Continua as all syncing is handled automatically by Continua.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Perforce"));
        }
    }
}
