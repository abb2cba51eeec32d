/*
 * Holds a configuration with its triggers and project and global repositories for editing. The
 * constructor starts with a new DTO and zero-length arrays, so no member is null.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	public class ConfigurationEditModel
	{
		public ConfigurationEditModel()
		{
			this.Configuration = new ConfigurationDTO();
			this.Triggers = new TriggerDTO[0];
			this.ProjectRepositories = new RepositoryDTO[0];
			this.GlobalRepositories = new RepositoryDTO[0];
		}

		public ConfigurationDTO Configuration { get; set; }
		public IEnumerable<TriggerDTO> Triggers { get; set; }
		public IEnumerable<RepositoryDTO> ProjectRepositories { get; set; }
		public IEnumerable<RepositoryDTO> GlobalRepositories { get; set; }
	}
}
