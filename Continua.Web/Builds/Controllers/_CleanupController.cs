/*
 * Serves the build cleanup (expiration) policy screens. Index renders the global policy into a
 * view. The other actions answer ajax calls with JSON: saving or running the policy, and reading,
 * editing, deleting or un-overriding single rules. Rule actions first check permissions for the
 * scope (configuration, project or server) through RequireEditPermissionsForScope. Each service
 * call runs inside a With<T> lambda that writes its result into a local. Exceptions inside the try
 * blocks are turned into JSON by HandleAjaxException.
 */
using System;
using System.Web.Mvc;
using System.Web.UI;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Models;

namespace Continua.Web.Builds.Controllers
{
    public class _CleanupController : AdministrationController
    {
        /// <summary>
        /// The permission check sits outside the try, but a failure to load the global policy is
        /// passed to HandleException and the view still renders, with CleanupPolicy left unset.
        /// </summary>
        [Breadcrumb("Cleanup", "*Administration"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult Index()
        {
            var model = new ConfigurationCleanupModel();

            RequirePermission("Administration.ManageCIServer");

            try
            {
                With<IBuildExpirationPolicyService>(x =>
                {
                    model.CleanupPolicy = x.GetGlobalPolicy();
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(model);
        }

        /// <summary>
        /// With saveChanges false, the posted policy is not stored and the existing policy is run,
        /// yet the request is still rejected when policy is null. A null runNow counts as false for
        /// both create and update.
        /// </summary>
        [HttpPost]
        public ActionResult Cleanup(BuildCleanupPolicyDTO policy, bool saveChanges, bool? runNow)
        {
            try
            {
                RequirePermission("Administration.ManageCIServer");

                if (policy == null) { return Json(new AjaxError("Policy is missing from the request!")); }

                // Guid.Empty marks a policy that has never been saved, so it goes to CreatePolicy
                // rather than UpdatePolicy.
                if (saveChanges)
                {
                    // if the id is empty, create a new policy
                    if (policy.Id == Guid.Empty) { With<IBuildExpirationPolicyService>(x => x.CreatePolicy(policy, runNow ?? false)); }
                    else { With<IBuildExpirationPolicyService>(x => x.UpdatePolicy(policy, runNow ?? false)); }
                }
                else { With<IBuildExpirationPolicyService>(x => x.RunPolicy()); }

                return Json(true);
            }
            catch (Exception e) { return Json(HandleAjaxException(e)); }
        }

        /// <summary>
        /// AllowGet is needed because MVC otherwise refuses to return JSON for a GET request.
        /// </summary>
        [HttpGet]
        public ActionResult EditRule(Guid id, Guid? configurationId, Guid? projectId)
        {
            try
            {
                RequireEditPermissionsForScope(configurationId, projectId);

                BuildCleanupPolicyRuleDTO policyRule = null;

                With<IBuildExpirationPolicyService>(x =>
                {
                    policyRule = x.GetPolicyRuleById(id);
                });

                return Json(policyRule, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e) { return Json(HandleAjaxException(e)); }
        }

        /// <summary>
        /// Saves a rule and returns a CleanupPolicyRuleModel carrying the URLs for the follow-up
        /// actions and the links to the scopes that the rule inherits from or overrides.
        /// </summary>
        [HttpPost]
        public ActionResult EditRule(BuildCleanupPolicyRuleDTO policyRule, Guid? configurationId, Guid? projectId)
        {
            try
            {
                // the minimum number of builds can't be greater than the maximum
                if (policyRule.MinimumBuilds > policyRule.MaximumBuilds) { return Json(new AjaxError("The maximum number of builds to retain must be greater than the minimum")); }

                RequireEditPermissionsForScope(configurationId, projectId);

                var policyId = Guid.Empty;
                var overridesProjectPolicyRule = false;

                // Captured before the save because policyRule.Id is overwritten with the returned
                // id further down.
                bool isCreate = policyRule.Id == Guid.Empty;

                With<IBuildExpirationPolicyService>(x =>
                {
                    (Guid, bool) tupleResult = x.CreateOrUpdatePolicyRule(policyRule);

                    policyId = tupleResult.Item1;
                    overridesProjectPolicyRule = tupleResult.Item2;
                });

                // An empty id means the service reported no saved rule, so the caller gets false
                // and no model.
                if (policyId.IsEmpty()) { return Json(false); }

                policyRule.Id = policyId;

                var model = new CleanupPolicyRuleModel(policyRule, configurationId, projectId);

                // The same configurationId and projectId go into each URL, so later calls re-run
                // the same scope permission check.
                model.DeleteRuleUrl = Url.Action("DeleteRule", "_cleanup", new { id = model.Id, configurationId, projectId, target = "ci" });
                model.EditRuleUrl = Url.Action("EditRule", "_cleanup", new { id = model.Id, configurationId, projectId, target = "ci" });
                model.RemoveRuleOverrideUrl = Url.Action("RemoveRuleOverride", "_cleanup", new { id = model.Id, configurationId, projectId, target = "ci" });

                // Only a new rule reports OldId, the id of the rule it overrides.
                if (isCreate) { model.OldId = policyRule.OverridesPolicyRuleId; }

                model.InheritedScopeUrl = string.Empty;
                // A rule with no ProjectId came from the global policy and links to the global
                // cleanup page, for server admins only. A project rule links to the project's
                // cleanup page only when projectId was supplied and the user can edit that
                // project. In every other case the link stays empty.
                if (model.Inherited)
                {
                    if (policyRule.ProjectId.IsNullOrEmpty()) { model.InheritedScopeUrl = HasPermission("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty; }
                    else if (projectId == null) { model.InheritedScopeUrl = string.Empty; }
                    else { model.InheritedScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { id = policyRule.ProjectSlug }) : string.Empty; }
                }

                model.OverriddenScopeUrl = string.Empty;
                model.OverridesProjectPolicyRule = overridesProjectPolicyRule;
                // This uses the same link rules as the inherited case, but chooses between project
                // and global by the flag returned from CreateOrUpdatePolicyRule.
                if (model.Overrides)
                {
                    if (model.OverridesProjectPolicyRule)
                    {
                        if (projectId == null) { model.OverriddenScopeUrl = string.Empty; }
                        else { model.OverriddenScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { id = policyRule.ProjectSlug }) : string.Empty; }
                    }
                    else { model.OverriddenScopeUrl = HasPermission("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty; }
                }

                return Json(model);
            }
            catch (Exception e) { return Json(HandleAjaxException(e)); }
        }

        /// <summary>
        /// The configuration takes precedence. If both ids are set, only Configurations.Edit on the
        /// configuration is checked. If neither is set, server-wide administration permission is
        /// required.
        /// </summary>
        private void RequireEditPermissionsForScope(Guid? configurationId, Guid? projectId)
        {
            if (!configurationId.IsNullOrEmpty())
            {
                ConfigurationDTO configuration = null;

                // If the service throws here, the exception reaches the calling action's catch
                // block.
                With<IConfigurationService>(x => { configuration = x.GetConfigurationById(configurationId.Value); });
                RequirePermission(configuration, "Configurations.Edit");
            }
            else if (!projectId.IsNullOrEmpty())
            {
                ProjectDTO project = null;

                With<IProjectService>(x => { project = x.GetProjectById(projectId.Value); });
                RequirePermission(project, "Projects.Edit");
            }
            else { RequirePermission("Administration.ManageCIServer"); }
        }

        [HttpPost]
        public ActionResult DeleteRule(Guid id, Guid? configurationId, Guid? projectId)
        {
            try
            {
                RequireEditPermissionsForScope(configurationId, projectId);

                bool deleted = false;

                With<IBuildExpirationPolicyService>(x => { deleted = x.DeletePolicyRuleById(id); });

                // On success the id is echoed back in an object. If the service reports nothing
                // deleted, the result is false.
                if (deleted) { return Json(new { id }); }

                return Json(false);
            }
            catch (Exception e) { return Json(HandleAjaxException(e)); }
        }

        [HttpPost]
        public ActionResult RemoveRuleOverride(Guid id, Guid? configurationId, Guid? projectId)
        {
            try
            {
                RequireEditPermissionsForScope(configurationId, projectId);

                BuildCleanupPolicyRuleDTO policyRule = null;

                With<IBuildExpirationPolicyService>(x => { policyRule = x.RemoveRuleOverrideById(id); });

                // ErrorOverride is set so the error message is passed through in the form written
                // here.
                if (policyRule == null) { return Json(new AjaxError() { ErrorMessage = $"The policy rule with id '{id}' was not found! Try refreshing the page.", ErrorOverride = true}); }

                var model = new CleanupPolicyRuleModel(policyRule, configurationId, projectId);

                // These links are built the same way as in the POST EditRule, around the rule that
                // the service now returns.
                model.DeleteRuleUrl = Url.Action("DeleteRule", "_cleanup", new { id = model.Id, configurationId, projectId, target = "ci" });
                model.EditRuleUrl = Url.Action("EditRule", "_cleanup", new { id = model.Id, configurationId, projectId, target = "ci" });
                model.RemoveRuleOverrideUrl = Url.Action("RemoveRuleOverride", "_cleanup", new { id = model.Id, configurationId, projectId, target = "ci" });

                model.InheritedScopeUrl = string.Empty;
                if (model.Inherited)
                {
                    if (policyRule.ProjectId.IsNullOrEmpty()) { model.InheritedScopeUrl = HasPermission("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty; }
                    else if (projectId == null) { model.InheritedScopeUrl = string.Empty; }
                    else { model.InheritedScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { id = policyRule.ProjectSlug }) : string.Empty; }
                }

                model.OverriddenScopeUrl = string.Empty;
                if (model.Overrides)
                {
                    // Unlike EditRule, the project-or-global choice comes from the flag on the
                    // returned DTO.
                    if (policyRule.OverridesProjectPolicyRule)
                    {
                        if (projectId == null) { model.OverriddenScopeUrl = string.Empty; }
                        else { model.OverriddenScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { id = policyRule.ProjectSlug }) : string.Empty; }
                    }
                    else { model.OverriddenScopeUrl = HasPermission("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty; }
                }

                // Both ids are returned because model.Id comes from the rule the service returned
                // and may differ from the id that was sent.
                return Json(new { id, model });
            }
            catch (Exception e) { return Json(HandleAjaxException(e)); }
        }

        /// <summary>
        /// Returns the policy a scope would inherit. When both ids are given, this is the project's
        /// effective policy. Otherwise it is the global one. For example, a configurationId with no
        /// projectId yields the global policy.
        /// </summary>
        [HttpPost]
        public ActionResult GetInheritedPolicy(Guid? configurationId, Guid? projectId)
        {
            try
            {
                BuildCleanupPolicyDTO policy = null;

                // if not the system, get the parent policy
                With<IBuildExpirationPolicyService>(x => 
                {
                    if (configurationId.HasValue && projectId.HasValue)
                    {
                        policy = x.GetEffectivePolicyForProject(projectId.Value);
                    }
                    else
                    {
                        policy = x.GetGlobalPolicy();
                    }
                });

                return Json(policy, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e) { return Json(HandleAjaxException(e)); }
        }

    }
}
