using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System.Xml.XPath;

namespace ImportFBS.Triggers
{
	/// <summary>
	/// Trigger for repositories
	/// </summary>
	class RepositoryTrigger : Trigger
	{
		public RepositoryTrigger(XPathNavigator xml, RepositoryDTO repo)
			: base(xml)
		{
			this.PlugIn = new PlugInDTO();
			this.PlugIn.Name = "Repository";
			this.PlugIn.Properties = this.GetRepositoryTriggerProperties(xml, repo);

			XPathNavigator node = xml.SelectSingleNode("Active");
			this.Enabled = node != null ? node.Value == "true" : false;
		}

		/// <summary>
		/// Extract the repository trigger properties from the xml
		/// </summary>
		private List<PlugInPropertyDTO> GetRepositoryTriggerProperties(XPathNavigator xml, RepositoryDTO repo)
		{
			List<PlugInPropertyDTO> props = new List<PlugInPropertyDTO>();
			if (repo != null)
			{
				// Without a repository no RepositoryId property is added.
				props.Add(new PlugInPropertyDTO("RepositoryId", repo.Id.ToString()));
			}

			// Trigger delay passed in from SPollingTriggerPlugIn
			XPathNavigator node = xml.SelectSingleNode("TriggerDelay");
			if (node != null)
			{
				// Both delay elements map to QuietPeriod. If both are present the list holds two
				// QuietPeriod entries.
				props.Add(new PlugInPropertyDTO("QuietPeriod", node.Value));
			}

			// Trigger delay passed in from SConstantPollingTriggerProps
			XPathNavigator psNode = xml.SelectSingleNode("QuietPeriod");
			if (psNode != null)
			{
				props.Add(new PlugInPropertyDTO("QuietPeriod", psNode.Value));
			}

			// FBS doesn't support trigger at branch level so always set to all branches
			props.Add(new PlugInPropertyDTO("TriggerBranchType", "AllBranches"));
			// An empty pattern goes with AllBranches, so no branch filter applies.
			props.Add(new PlugInPropertyDTO("BranchPattern", ""));
			props.Add(new PlugInPropertyDTO("OnlyNotifyTriggeringUsers", "false"));

			return props;
		}
	}
}
