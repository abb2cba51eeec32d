/*
 * Builds the view model for one repository row in a wizard page from a repository DTO. It fills in
 * edit, delete, check, event log, scope change and branch mapping links, according to the caller's
 * permissions and, when given, the configuration and project the row is shown for. The method
 * relies on the controller's Url helper and TimeZoneOffsetInfo, so it must run within a request.
 */
using System;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Models;

namespace Continua.Web.Builds.Controllers
{
    public abstract class WizardController : ContinuaController
    {
        #region Protected methods

        /// <summary>
        /// When configurationDTO is null, the repository is never marked selected and gets no
        /// mappings link; projectSlug only matters for branch-aware repositories that have a
        /// configuration.
        /// </summary>
        protected RepositoryModel GenerateRepositoryModel(RepositoryDTO repoDTO, bool hasEditPermissions = true, bool hasCheckRepositoriesPermissions = true, ConfigurationDTO configurationDTO = null, string projectSlug = null)
        {
            var repoModel = new RepositoryModel(repoDTO);
            repoModel.EditHref = hasEditPermissions ? Url.RouteUrl("Repositories_Admin_Default", new { action = "edit", repoDTO.Id }) : null;
            repoModel.DeleteHref = hasEditPermissions ? Url.RouteUrl("Repositories_Admin_Default", new { action = "delete", repoDTO.Id }) : null;
            // The check link needs both the permission and an enabled repository; a disabled one
            // gets null.
            repoModel.CheckHref = hasCheckRepositoriesPermissions && repoModel.Enabled ? Url.RouteUrl("Repositories_Admin_Default", new { action = "checkNow", repoDTO.Id }) : null;
            repoModel.EventLogHref = Url.RouteUrl("Administration_default", new { controller = "events", action = "index", id = repoDTO.Id });

            var updateRepositoryScopeUrl = Url.Action("UpdateRepositoryScope", new { id = repoDTO.Id });
            repoModel.UsedBy = Helpers.UsedBy(repoDTO, Url).ToHtmlString();
            // Each scope link points at the same action and is set to an empty string when that
            // scope change does not apply. The project link shows unless the repository is
            // project-scoped without a configuration, the configuration link only while no
            // configuration is set, and the global link whenever a project or configuration is
            // set.
            repoModel.UpdateScopeToProjectHref = repoModel.Project == null || repoModel.Configuration != null ? updateRepositoryScopeUrl : string.Empty;
            repoModel.UpdateScopeToConfigHref = repoModel.Configuration == null ? updateRepositoryScopeUrl : string.Empty;
            repoModel.UpdateScopeToGlobalHref = repoModel.Project != null || repoModel.Configuration != null ? updateRepositoryScopeUrl : string.Empty;

            repoModel.IsSelected = configurationDTO != null && configurationDTO.Repositories.Any(x => x.Id == repoDTO.Id);

            repoModel.LastCheckedHumanised = repoDTO.LastChecked.ToHumanizedSummary(TimeZoneOffsetInfo, true);
            var lastCheckedClientTime = repoDTO.LastChecked.ToClientTime(TimeZoneOffsetInfo);
            // An unset LastChecked shows as "Never", and the ticks fall back to 0 when no client
            // time exists, so sorting puts such rows first.
            repoModel.LastCheckedString = repoDTO.LastChecked.HasBeenSet() ? lastCheckedClientTime.Value.ToShortDateString() + " " + lastCheckedClientTime.Value.ToShortTimeString() : "Never";
            repoModel.LastCheckedTicks = lastCheckedClientTime.HasValue ? lastCheckedClientTime.Value.Ticks : 0;

            if (repoDTO.IsBranchAware)
            {
                if (configurationDTO != null && projectSlug != null)
                {
                    repoModel.MappingsHref = Url.Action("GetRepositoryBranchMappings", new { projectSlug, configurationId = configurationDTO.Id, repositoryId = repoDTO.Id });
                }

                // Mappings stay hidden with an inline style unless the given configuration lists
                // this repository, the same test as IsSelected.
                var referencedByConfiguration = configurationDTO != null && configurationDTO.Repositories.Any(x => x.Id == repoDTO.Id);
                repoModel.MappingsDisplayStyle = referencedByConfiguration ? string.Empty : "display: none";
            }

            return repoModel;
        }

        #endregion Protected methods
    }
}
