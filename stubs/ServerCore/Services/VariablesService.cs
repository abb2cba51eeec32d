// Stand-in for the server core: the variables service, answering from the application and project variables that the
// builds module keeps in memory for its builds, and from the server process's environment.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public class VariablesService : IVariablesService
	{
		private readonly BuildServerData _data;

		public VariablesService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public IEnumerable<VariableDTO> GetApplicationVariables(NamedEntityDTO variableNamespace = null)
		{
			return Describe(null).Where(v => variableNamespace == null || string.Equals(v.Namespace, variableNamespace.Name, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		public IEnumerable<VariableDTO> GetEnvironmentVariables(NamedEntityDTO variableNamespace = null)
		{
			return Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
				.Select(e => new VariableDTO { Name = (string)e.Key, Value = (string)e.Value, Namespace = variableNamespace?.Name, ElementType = ElementType.String })
				.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public IEnumerable<VariableDTO> GetProjectVariables(Guid projectId)
		{
			return Describe(projectId);
		}

		public VariableDTO GetApplicationVariable(Guid id)
		{
			return Get(id, null).ToDTO<VariableDTO>();
		}

		public VariableDTO AddVariable(VariableDTO variable, Guid? projectId = null)
		{
			RequireEdit(projectId);
			var variables = Variables(projectId);
			Validate(variable, variables);
			var added = new ServerVariable(variable.Name.Trim(), variable.Value, variable.MaskValue) { Details = variable };
			lock (_data)
			{
				variables.Add(added);
			}
			return added.ToDTO<VariableDTO>();
		}

		public VariableDTO UpdateVariable(VariableDTO variable, Guid? projectId = null)
		{
			RequireEdit(projectId);
			var existing = Get(variable.Id, projectId);
			Validate(variable, Variables(projectId));
			existing.Name = variable.Name.Trim();
			existing.Value = variable.Value;
			existing.IsSecure = variable.MaskValue;
			existing.Details = variable;
			return existing.ToDTO<VariableDTO>();
		}

		public void DeleteVariable(Guid id, Guid? projectId = null)
		{
			RequireEdit(projectId);
			var existing = Get(id, projectId);
			lock (_data)
			{
				Variables(projectId).Remove(existing);
			}
		}

		/// <summary>
		/// Variable values are stored as given: no references are ever being replaced.
		/// </summary>
		public (VariableReferenceReplacementStatus status, string message) GetVariableReferenceReplacementStatus(Guid? projectId, Guid? configurationId)
		{
			return (VariableReferenceReplacementStatus.None, null);
		}

		/// <summary>
		/// The application variables, or the project's: those the builds of its configurations see.
		/// </summary>
		private List<ServerVariable> Variables(Guid? projectId)
		{
			return projectId == null ? _data.ApplicationVariables : _data.Project(projectId.Value).Variables;
		}

		/// <summary>
		/// A project's variables are changed by those who may edit the project.
		/// </summary>
		private static void RequireEdit(Guid? projectId)
		{
			if (projectId != null)
			{
				BuildsData.RequirePermission(projectId.Value, null, "Projects.Edit");
			}
		}

		private List<VariableDTO> Describe(Guid? projectId)
		{
			lock (_data)
			{
				return Variables(projectId).Select(v => v.ToDTO<VariableDTO>()).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
			}
		}

		private ServerVariable Get(Guid id, Guid? projectId)
		{
			lock (_data)
			{
				return ServiceHelpers.Require(Variables(projectId).FirstOrDefault(v => v.Id == id), "variable", id);
			}
		}

		private void Validate(VariableDTO variable, List<ServerVariable> variables)
		{
			ServiceHelpers.RequireText(variable.Name, "The variable name");
			if (!variable.Name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
			{
				throw ServiceHelpers.Invalid($"The variable name '{variable.Name}' may only have letters, digits, '_' and '.'.");
			}
			lock (_data)
			{
				if (variables.Any(v => v.Id != variable.Id && string.Equals(v.Name, variable.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
				{
					throw ServiceHelpers.Invalid($"A variable named '{variable.Name}' already exists.");
				}
			}
		}
	}
}
