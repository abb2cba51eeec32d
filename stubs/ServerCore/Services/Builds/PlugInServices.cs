// Stand-in for the server core: the services that describe the plug-ins a configuration's build event handlers and
// triggers may use. The build event handlers are 028's plug-ins as BuildEventHandlerPlugInRegistration registered
// them; no trigger plug-in is loaded by this server.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	public partial class BuildEventHandlerService : IBuildEventHandlerService
	{
		private readonly BuildServerData _data;
		private readonly BuildEventHandlerHost _host;
		private readonly PlugInManager<BuildEventHandlerPlugIn> _manager = new PlugInManager<BuildEventHandlerPlugIn>();

		public BuildEventHandlerService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
			_host = new BuildEventHandlerHost(_data);
		}

		public IEnumerable<PlugInDescription> GetPlugIns(Guid configurationId)
		{
			_data.Configuration(configurationId);
			return _host.PlugInTypes.Select(Describe).ToList();
		}

		public PlugInDescription GetPlugInByName(Guid configurationId, string name)
		{
			_data.Configuration(configurationId);
			var type = _host.PlugInTypes.FirstOrDefault(t => ConfigurationService.PlugInName(t) == name);
			return Describe(ServiceHelpers.Require(type, "build event handler plug-in", name));
		}

		private PlugInDescription Describe(Type plugInType)
		{
			return _manager.GetPlugInDescriptionFromInstance((BuildEventHandlerPlugIn)Activator.CreateInstance(plugInType));
		}
	}

	public partial class TriggerService : ITriggerService
	{
		private readonly BuildServerData _data;

		public TriggerService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public IEnumerable<PlugInDescription> GetPlugIns(Guid configurationId)
		{
			_data.Configuration(configurationId);
			return new List<PlugInDescription>();
		}

		public PlugInDescription GetPlugInByName(Guid configurationId, string name)
		{
			_data.Configuration(configurationId);
			throw ServiceHelpers.Missing("trigger plug-in", name);
		}
	}
}
