// Stand-in for the server core: the services that describe the plug-ins a configuration's build event handlers and
// triggers may use. The build event handlers are 028's plug-ins as BuildEventHandlerPlugInRegistration registered
// them, their choices of stage, repository, variable and build event filled from the configuration; no trigger
// plug-in is loaded by this server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Stepping.Variables;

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
			var configuration = _data.Configuration(configurationId);
			return _host.PlugInTypes.Select(t => Describe(t, configuration)).ToList();
		}

		public PlugInDescription GetPlugInByName(Guid configurationId, string name)
		{
			var configuration = _data.Configuration(configurationId);
			var type = _host.PlugInTypes.FirstOrDefault(t => ConfigurationService.PlugInName(t) == name);
			return Describe(ServiceHelpers.Require(type, "build event handler plug-in", name), configuration);
		}

		/// <summary>
		/// The plug-in's description, with the choices its getter types ask of the server: the configuration's stages
		/// by edit id, its repositories by id (those whose tags hold the filter), the names of the variables its builds
		/// start with, and the build events the plug-in offers for the filter, tagged for the visibility rules. A blank
		/// choice, where the attribute names one, carries the property's empty value.
		/// </summary>
		private PlugInDescription Describe(Type plugInType, Configuration configuration)
		{
			var plugIn = (BuildEventHandlerPlugIn)Activator.CreateInstance(plugInType);
			var description = _manager.GetPlugInDescriptionFromInstance(plugIn);
			foreach (var property in description.Properties)
			{
				var propertyInfo = plugInType.GetProperty(property.PropertyName, BindingFlags.Public | BindingFlags.Instance);
				var attribute = propertyInfo.GetCustomAttribute<PlugInPropertyAttribute>(true);
				var options = GetValueOptions(plugIn, attribute, property.ValueOptions, configuration);
				if (options == null)
					continue;
				if (attribute.ValueOptionsGetterBlankSelectionText != null)
					options.Insert(0, new PlugInPropertyValueOption(propertyInfo.PropertyType == typeof(Guid) ? Guid.Empty.ToString() : string.Empty, attribute.ValueOptionsGetterBlankSelectionText));
				property.ValueOptions = options;
			}
			return description;
		}

		private List<PlugInPropertyValueOption> GetValueOptions(BuildEventHandlerPlugIn plugIn, PlugInPropertyAttribute attribute, List<PlugInPropertyValueOption> memberOptions, Configuration configuration)
		{
			var filter = attribute.ValueOptionsGetterTagFilter;
			if (attribute.ValueOptionsGetterType == typeof(StagePropertyValueOptionsGetterType))
			{
				lock (configuration.Stages)
					return configuration.Stages.Select(s => new PlugInPropertyValueOption(s.EditId.ToString(), s.Name)).ToList();
			}
			if (attribute.ValueOptionsGetterType == typeof(RepositoryPropertyValueOptionsGetterType))
			{
				lock (configuration.Repositories)
					return configuration.Repositories.Select(r => new PlugInPropertyValueOption(r.Id.ToString(), r.Name, Tags(r.TagAware ? "Tagable" : null, IsRemoteGit(r) ? "RemoteGit" : null)))
						.Where(o => filter == null || o.Tag.Split(',').Contains(filter)).ToList();
			}
			if (attribute.ValueOptionsGetterType == typeof(VariableNameValueOptionsGetter))
			{
				var names = new List<string>();
				foreach (var variables in new[] { configuration.Variables, configuration.Project.Variables, _data.ApplicationVariables })
				{
					lock (variables)
						names.AddRange(variables.Select(v => v.Name));
				}
				return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => new PlugInPropertyValueOption(n, n)).ToList();
			}
			if (attribute.ValueOptionsGetterType == typeof(BuildEventsPropertyValueOptionsGetterType) && memberOptions != null && plugIn is ISelectableBuildEventHandlerPlugIn selectable)
			{
				// the events' own list, without the excluded display names, keeps only those the plug-in offers
				return memberOptions.Join(selectable.GetSelectableEvents(filter), o => o.Id, e => e.Value.ToString(),
					(o, e) => new PlugInPropertyValueOption(o.Id, o.DisplayName, Tags(e.IsStageEvent ? "StageEvent" : null, e.HasStatus ? "HasStatus" : null))).ToList();
			}
			return null;
		}

		private static bool IsRemoteGit(Repository repository)
		{
			return string.Equals(repository.RepositoryType, "git", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(repository.RepositoryUrl);
		}

		private static string Tags(params string[] tags)
		{
			return string.Join(",", tags.Where(t => t != null));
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
