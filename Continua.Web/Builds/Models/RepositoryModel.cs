/*
 * Copies the identity, state, owning project and configuration of a RepositoryDTO into a settable
 * view model. Links, status, icon and changeset figures are left for other code to fill in. Every
 * property has a public setter, so the constructor only gives starting values.
 */
using System;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A source repository as the repository lists show it, with its links and status.
    /// </summary>
    public class RepositoryModel
    {
        /// <summary>
        /// Reads the DTO's members directly, so a null repository throws NullReferenceException.
        /// IsSelected, UsedBy and every link, status and count member keep their defaults: null for
        /// strings, false for IsSelected, 0 for the ticks and counts.
        /// </summary>
        public RepositoryModel(RepositoryDTO repository)
        {
            Id = repository.Id;
            Name = repository.Name;
            Description = repository.Description;
            Enabled = repository.Enabled;
            IsBranchAware = repository.IsBranchAware;
            Project = repository.Project;
            Configuration = repository.Configuration;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public bool IsBranchAware { get; set; }
        public SecurableEntityDTO Project { get; set; }
        public EntityDTO Configuration { get; set; }
        public bool IsSelected { get; set; }
        public string UsedBy { get; set; }

        public string EditHref { get; set; }
        public string DeleteHref { get; set; }
        public string CheckHref { get; set; }
        public string EventLogHref { get; set; }
        public string MappingsHref { get; set; }
        public string MappingsDisplayStyle { get; set; }
        public string UpdateScopeToProjectHref { get; set; }
        public string UpdateScopeToConfigHref { get; set; }
        public string UpdateScopeToGlobalHref { get; set; }

        public string LastCheckedHumanised { get; set; }
        public string LastCheckedString { get; set; }
        public long LastCheckedTicks { get; set; }
        public string StatusText { get; set; }
        public string CurrentOperation { get; set; }
        public string IconType { get; set; }
        public string Icon { get; set; }

        /// <summary>
        /// ChangesetCount, BranchCount and TagCount are 0, and the latest-changeset texts null,
        /// until set.
        /// </summary>
        public int ChangesetCount { get; set; }
        public int BranchCount { get; set; }
        public int TagCount { get; set; }
        public string LatestChangesetCreated { get; set; }
        public string LatestChangesetComment { get; set; }
        public string LatestBranchDisplayName { get; set; }
    }
}
