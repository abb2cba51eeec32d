/*
 * Pairs a configuration's id and name with its project name and a visibility flag, set through the
 * four-argument constructor or the properties.
 */
using System;

namespace Continua.Web.Builds.Models
{
	public class ConfigurationVisibleModel
	{
		public string ProjectName { get; set; }
		public Guid ConfigurationId { get; set; }
		public string ConfigurationName { get; set; }
		public bool Visible { get; set; }

		public ConfigurationVisibleModel() { }

		public ConfigurationVisibleModel(string projName, Guid configId, string configName, bool visible)
		{
			ProjectName = projName;
			ConfigurationId = configId;
			ConfigurationName = configName;
			Visible = visible;
		}
	}
}
