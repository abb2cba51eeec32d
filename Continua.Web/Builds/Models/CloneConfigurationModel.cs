/*
 * Holds the choices offered when cloning a configuration: available repositories, other projects,
 * the current project and edit-permission flags. The constructor starts the three lists empty,
 * while CurrentProject stays null until assigned.
 */
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	public class CloneConfigurationModel
	{
		public CloneConfigurationModel()
		{
			Repositories = new List<EntityDTO>();
			OtherProjects = new List<SecurableEntityDTO>();
			ProjectRepositories = new List<EntityDTO>();
		}

		public IList<EntityDTO> Repositories { get; set; }
		public IList<SecurableEntityDTO> OtherProjects { get; set; }
		public SecurableEntityDTO CurrentProject { get; set; }
		public IList<EntityDTO> ProjectRepositories { get; set; }
		public bool HasGlobalEditPerms { get; set; }
		public bool HasProjectEditPerms { get; set; }
	}
}
