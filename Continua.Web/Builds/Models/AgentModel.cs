/*
 * Adapts a registered-agent summary for display in an agent view. The constructor copies the DTO's
 * fields onto this object, and because the class derives from the DTO it can be passed anywhere
 * that DTO is accepted. The status properties are computed from the Status flags on every read.
 * The href and display-string properties are left unset by the constructor and keep whatever value
 * is assigned afterwards.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
	public class AgentModel : RegisteredAgentSlimDTO
	{
		/// <summary>
		/// Fields are copied one by one, so a field added to the DTO keeps its default value here
		/// unless it is also added to this list.
		/// </summary>
		public AgentModel(RegisteredAgentSlimDTO dto)
		{
			this.AgentId = dto.AgentId;
			this.Address = dto.Address;
			this.Hostname = dto.Hostname;
			this.Port = dto.Port;
			this.Version = dto.Version;
			this.Name = dto.Name;
			this.Authorization = dto.Authorization;
			this.LastActive = dto.LastActive;
			this.Status = dto.Status;
			this.MaxConcurrentStages = dto.MaxConcurrentStages;
			this.ConditionCount = dto.ConditionCount;
			this.PropertyCount = dto.PropertyCount;
			this.FaultCount = dto.FaultCount;
			this.SharedResourceCount = dto.SharedResourceCount;
			this.Faults = dto.Faults;
		}

		// Hrefs

		public string ViewHref { get; set; }
		public string DeleteHref { get; set; }
		public string AuthoriseHref { get; set; }
		public string UnauthoriseHref { get; set; }
		public string EditConcurrentStagesHref { get; set; }

		// From AgentStatus

		public bool IsOnline { get { return Status.HasFlag(AgentStatus.Online) && Status.HasFlag(AgentStatus.Authorised); } }

		public bool IsOffline { get { return Status.HasFlag(AgentStatus.Offline); } }
		public bool IsUnauthorised { get { return Status.HasFlag(AgentStatus.Online) && Status.HasFlag(AgentStatus.NotAuthorised); } }
		public bool Incompatible { get { return Status.HasFlag(AgentStatus.Incompatible); } }
		public bool NoAccessToServer { get { return Status.HasFlag(AgentStatus.NoReverseAccess); } }
		public bool VersionDifferent { get { return Status.HasFlag(AgentStatus.MixedVersion); } }
		public bool IsLicensed { get { return Status.HasFlag(AgentStatus.Licensed); } }      

		/// <summary>
		/// Unlike the flag-based properties above, this is not derived from Status and holds only
		/// the value assigned to it.
		/// </summary>
		public bool IsAuthorised { get; set; }
		public string AuthorisedBy { get; set; }
		public string AuthorisedDateHumanised { get; set; }
		public string MaxConcurrentStagesPrinted { get; set; }
		public string LastActiveHumanised { get; set; }
		public string LastActiveString { get; set; }
		public string ContinuaServerVersion { get; set; }
		public string LowestVersion { get; set; }
	}
}
