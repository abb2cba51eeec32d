// Part of the server stand-in (stubs/ServerCore): the context a build event handler describes itself in, naming the
// repositories and stages of its configuration.
using System;
using System.Linq;
using Continua.Modules.Builds.API.EventHandlers.Context;

namespace Continua.ServerCore.EventHandlers
{
	public class BuildEventHandlerDescriptionContext : IBuildEventHandlerDescriptionContext
	{
		private readonly Configuration _configuration;

		public BuildEventHandlerDescriptionContext(Configuration configuration)
		{
			_configuration = configuration;
		}

		public Guid ConfigurationVersionId { get; set; }

		public string GetRepositoryName(Guid repositoryId)
		{
			lock (_configuration.Repositories)
				return _configuration.Repositories.FirstOrDefault(r => r.Id == repositoryId)?.Name;
		}

		public string GetStageName(Guid stageDefinitionEditId)
		{
			lock (_configuration.Stages)
				return _configuration.Stages.FirstOrDefault(s => s.EditId == stageDefinitionEditId)?.Name;
		}
	}
}
