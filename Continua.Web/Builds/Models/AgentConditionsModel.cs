using Continua.Common.Expressions.DataTransferObjects;
using System;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	/// <summary>
	/// Data to populate the AgentConditions partial view
	/// </summary>
	public class AgentConditionsModel
	{
		/// <summary>
		/// Creates an empty AgentConditionsModel, which can be used if an unsaved agent (aka it has no id) is being edited.
		/// Since the agent codition section's visibility relies on there being an agent Id then it won't show, so  this will be fine.
		/// </summary>
		public AgentConditionsModel()
		{
			Conditions = new List<ExpressionDTO>();
		}

		/// <summary>
		/// Populates an <code>AgentConditionsModel</code> with the supplied values
		/// </summary>
		/// <param name="agentId"></param>
		/// <param name="conditions"></param>
		/// <param name="conditionsEnabled"></param>
		public AgentConditionsModel(Guid agentId, List<ExpressionDTO> conditions, bool conditionsEnabled)
		{
			AgentId = agentId;
			Conditions = conditions;
			ConditionsEnabled = conditionsEnabled;
		}

		public Guid AgentId { get; set; }
		public List<ExpressionDTO> Conditions { get; set; }
		public bool ConditionsEnabled { get; set; }
	}
}
