/*
 * Turns an imported completion trigger definition into a "Build Completed" plugin: the base
 * constructor reads name, description, active flag and variables, then the plugin's properties
 * come from the CompletionType and ProjectID child nodes of the same XML.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System.Xml.XPath;

namespace ImportFBS.Triggers
{
    /// <summary>
    /// Build Completed trigger
    /// </summary>
	class ProjectCompletionTrigger : Trigger
	{
		public ProjectCompletionTrigger(XPathNavigator xml) 
			: base(xml)
		{
			this.PlugIn = new PlugInDTO();
			this.PlugIn.Name = "Build Completed";
			this.PlugIn.Properties = GetProjectCompletionProperties(xml);
		}

		/// <summary>
		/// Get the properties from the fBS definition.
		/// </summary>
		/// <param name="xml">Passed in by the FBS Importer.</param>
		/// <returns>List of Plugin Properties</returns>
		private static List<PlugInPropertyDTO> GetProjectCompletionProperties(XPathNavigator xml)
		{
			List<PlugInPropertyDTO> props = new List<PlugInPropertyDTO>();

			XPathNavigator node = xml.SelectSingleNode("CompletionType");
			if (node != null)
			{
				// A CompletionType value outside the three cases adds no TriggerOn property. For
				// example, "Any" becomes "OnEither".
				switch (node.Value)
				{
					case "Success":
						props.Add(new PlugInPropertyDTO("TriggerOn", "OnSuccess"));
						break;
					case "Failure":
						props.Add(new PlugInPropertyDTO("TriggerOn", "OnFailure"));
						break;
					case "Any":
						props.Add(new PlugInPropertyDTO("TriggerOn", "OnEither"));
						break;
				}
			}

			node = xml.SelectSingleNode("ProjectID");
			if (node != null)
			{
				string project = node.Value;
				// An empty or missing ProjectID adds no FBSProjectID property, so the list can
				// hold zero, one or two entries.
				if (!string.IsNullOrEmpty(project))
				{
					props.Add(new PlugInPropertyDTO("FBSProjectID", project));
				}
			}

			return props;
		}
	}
}
