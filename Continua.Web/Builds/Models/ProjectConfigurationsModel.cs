using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	/// <summary>
	/// Data to populate the Configuration section in the Builds module (only available if the user has permissions)
	/// </summary>
	public class ProjectConfigurationsModel
	{
		/// <summary>
		/// Creates an empty ProjectConfigurationsModel
		/// </summary>
		public ProjectConfigurationsModel() : this(new EntityDTO(), new Tuple<ConfigurationDTO, IEnumerable<BuildDTO>>[] { })
		{
		}

		/// <summary>
		/// Populates a ProjectConfigurationsModel with the supplied values.
		/// </summary>
		/// <param name="project">Project with the configurations</param>
		/// <param name="configurations">Configurations and latest builds for each</param>
		public ProjectConfigurationsModel(EntityDTO project, IEnumerable<Tuple<ConfigurationDTO, IEnumerable<BuildDTO>>> configurations)
		{
			// Each tuple pairs a configuration with its latest builds. The default constructor
			// passes an empty project and no pairs, so the view can list nothing without null
			// checks.
			this.Project = project;
			this.Configurations = configurations;
		}

		public EntityDTO Project { get; set; }
		public IEnumerable<Tuple<ConfigurationDTO, IEnumerable<BuildDTO>>> Configurations { get; set; }
	}
}
