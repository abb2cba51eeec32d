// Stand-in for the server core: the variables service, answering from the application and project variables kept in
// memory and from the server process's environment.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Data;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Server.Services
{
	public class VariablesService : IVariablesService
	{
		private readonly Table<StoredVariable> _variables;

		public VariablesService(IDatabaseFactory databaseFactory)
		{
			_variables = databaseFactory.Store.Table<StoredVariable>();
		}

		public IEnumerable<VariableDTO> GetApplicationVariables(NamedEntityDTO variableNamespace = null)
		{
			return _variables.Where(v => v.ProjectId == null && (variableNamespace == null || string.Equals(v.Variable.Namespace, variableNamespace.Name, StringComparison.OrdinalIgnoreCase)))
				.Select(v => v.Variable).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public IEnumerable<VariableDTO> GetEnvironmentVariables(NamedEntityDTO variableNamespace = null)
		{
			return Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
				.Select(e => new VariableDTO { Name = (string)e.Key, Value = (string)e.Value, Namespace = variableNamespace?.Name, ElementType = ElementType.String })
				.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public IEnumerable<VariableDTO> GetProjectVariables(Guid projectId)
		{
			return _variables.Where(v => v.ProjectId == projectId).Select(v => v.Variable).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public VariableDTO GetApplicationVariable(Guid id)
		{
			var stored = _variables.Get(id);
			return ServiceHelpers.Require(stored != null && stored.ProjectId == null ? stored.Variable : null, "variable", id);
		}

		public VariableDTO AddVariable(VariableDTO variable, Guid? projectId = null)
		{
			Validate(variable, projectId);
			variable.Id = Guid.NewGuid();
			variable.Persisted = true;
			_variables.Save(variable.Id, new StoredVariable { ProjectId = projectId, Variable = variable });
			return variable;
		}

		public VariableDTO UpdateVariable(VariableDTO variable, Guid? projectId = null)
		{
			Get(variable.Id, projectId);
			Validate(variable, projectId);
			variable.Persisted = true;
			_variables.Save(variable.Id, new StoredVariable { ProjectId = projectId, Variable = variable });
			return variable;
		}

		public void DeleteVariable(Guid id, Guid? projectId = null)
		{
			Get(id, projectId);
			_variables.Remove(id);
		}

		/// <summary>
		/// Variable values are stored as given: no references are ever being replaced.
		/// </summary>
		public (VariableReferenceReplacementStatus status, string message) GetVariableReferenceReplacementStatus(Guid? projectId, Guid? configurationId)
		{
			return (VariableReferenceReplacementStatus.None, null);
		}

		private StoredVariable Get(Guid id, Guid? projectId)
		{
			var stored = _variables.Get(id);
			return ServiceHelpers.Require(stored != null && stored.ProjectId == projectId ? stored : null, "variable", id);
		}

		private void Validate(VariableDTO variable, Guid? projectId)
		{
			ServiceHelpers.RequireText(variable.Name, "The variable name");
			if (!variable.Name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
			{
				throw ServiceHelpers.Invalid($"The variable name '{variable.Name}' may only have letters, digits, '_' and '.'.");
			}
			if (_variables.Find(v => v.ProjectId == projectId && v.Variable.Id != variable.Id && string.Equals(v.Variable.Name, variable.Name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				throw ServiceHelpers.Invalid($"A variable named '{variable.Name}' already exists.");
			}
		}

		private class StoredVariable
		{
			public Guid? ProjectId { get; set; }

			public VariableDTO Variable { get; set; }
		}
	}
}
