/*
 * Serves the administration pages and AJAX endpoints for build agents: listing agents by status,
 * the paged compatibility matrix, one agent's detail page, its properties, authorisation,
 * concurrent-stage limit, conditions and shared resources. Almost every action first calls
 * RequirePermission or RequireAnyPermissions, then reaches the backend through
 * With<IAgentRegistrationService> or With<ISharedResourceService>, capturing the result into a
 * local from inside the lambda. Page actions send errors to HandleException and still render with
 * an empty default model. AJAX actions return Json(HandleAjaxException(ex)) instead.
 * GenerateAgentModel and SharedResourceToModel turn service DTOs into the shapes the views and
 * scripts read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;
using Continua.Web.Builds;
using Continua.Web.Builds.Models;
using Continua.Common;
using Continua.Common.SharedResources;
using Continua.Shared.Utils;
using Microsoft.CSharp.RuntimeBinder;

namespace Continua.Web.Builds.Controllers {
    /// <summary>
    /// Any method here that reads or writes agent data checks the "Administration.ManageCIAgents"
    /// permission before its first service call; the shared-resource actions check a pair of
    /// permissions instead.
    /// </summary>
    public class _AgentsController : AdministrationController {
        /// <summary>
        /// Builds the view model for one agent row, including its action links and display strings.
        /// Authorise, Unauthorise and SetLimit reuse it, so their JSON matches what ViewAll
        /// returns. A null DTO throws on its first member access, and the calling action's catch
        /// reports that.
        /// </summary>
        protected AgentModel GenerateAgentModel(RegisteredAgentSlimDTO agentDTO) {
            AgentModel agentModel = new AgentModel(agentDTO);
            // Each link is built from the agent id. EditConcurrentStagesHref passes it as agentId
            // because that is the parameter name EditLimit binds.
            agentModel.ViewHref = Url.Action("view", new { id = agentModel.AgentId });
            agentModel.UnauthoriseHref = Url.Action("unauthorise", new { id = agentModel.AgentId });
            agentModel.AuthoriseHref = Url.Action("authorise", new { id = agentModel.AgentId });
            agentModel.DeleteHref = Url.Action("delete", new { id = agentModel.AgentId });
            agentModel.EditConcurrentStagesHref = Url.Action("editLimit", new { agentId = agentModel.AgentId });

            // With no authorization record, IsAuthorised and the AuthorisedBy fields are left as
            // the AgentModel constructor set them.
            if (agentDTO.Authorization != null)
            {
                agentModel.IsAuthorised = true;
                // An authorization with no user is shown as "System" rather than a person's name.
                agentModel.AuthorisedBy = agentDTO.Authorization.User == null ? "System" : agentDTO.Authorization.User.FullName;
                agentModel.AuthorisedDateHumanised = (agentDTO.Authorization.Date.ToHumanizedSummary(this.TimeZoneOffsetInfo, true));
            }

            // Zero is the stored value for no limit. For example, 0 prints "Unlimited" and 3
            // prints "3".
            agentModel.MaxConcurrentStagesPrinted = agentDTO.MaxConcurrentStages == 0 ? "Unlimited" : agentDTO.MaxConcurrentStages.ToString();
            agentModel.LastActiveHumanised = (agentDTO.LastActive.ToHumanizedSummary(this.TimeZoneOffsetInfo, true));
            agentModel.ContinuaServerVersion = Constants.ProductVersion.ToString();
            Version agentVersion;
            // LowestVersion names whichever side runs the older version. An agent at 2.0 against a
            // server at 1.5 gives "server". An equal or lower agent version gives "agent".
            if (Version.TryParse(agentDTO.Version, out agentVersion))
            {
                agentModel.LowestVersion = agentVersion > Constants.ProductVersion ? "server" : "agent";
            }
            else
            {
                // An agent version string that will not parse is treated as the lower one, so the
                // agent is named.
                agentModel.LowestVersion = "agent";
            }
            // LastActive is shifted to the client's time zone before formatting, so the long date
            // and time shown match the viewer's clock.
            var clientTime = agentDTO.LastActive.ToClientTime(this.TimeZoneOffsetInfo);
            agentModel.LastActiveString = clientTime.ToLongDateString()+" "+clientTime.ToLongTimeString();
            agentModel.ConditionsEnabled = agentDTO.ConditionsEnabled;
            return agentModel;
        }

        /// <summary>
        /// With returnJson the same list goes back as JSON on a GET, which needs AllowGet, instead
        /// of rendering the view.
        /// </summary>
        [HttpGet]
        [Breadcrumb("Agents", "*Administration")]
        public ActionResult ViewAll(bool returnJson = false, string filter = null) {
            // Starts as an empty array so a permission or service failure still renders an empty
            // list rather than failing on null.
            IEnumerable<RegisteredAgentSlimDTO> agents = new RegisteredAgentSlimDTO[] { };
            try {
                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                { agents = x.GetRegisteredAgents(true, true, filter); });
            } catch (Exception ex) { HandleException(ex); }
            // The projection runs after the try block, so it only ever sees either the service
            // result or the empty default.
            var agentList = agents.Select(x => GenerateAgentModel(x)).ToList();
            if (returnJson) { return Json(agentList, JsonRequestBehavior.AllowGet); }
            return View(agentList);
        }

        [HttpGet]
        [Breadcrumb("Agents")]
        public ActionResult Online(){
            IEnumerable<RegisteredAgentSlimDTO> agents = new RegisteredAgentSlimDTO[] { };
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                // Busy agents are listed with online ones, because this page asks for both
                // statuses.
                var flags = new[] { AgentStatus.Online, AgentStatus.Busy };
                With<IAgentRegistrationService>(x =>
                { agents = x.GetRegisteredAgentsWithStatus(flags); });
            } catch (Exception ex) { HandleException(ex); }
            // Unlike ViewAll, these status pages pass the raw DTOs to the view without going
            // through GenerateAgentModel.
            return View(agents);
        }

        [HttpGet]
        [Breadcrumb("Agents")]
        public ActionResult Offline()
        {
            IEnumerable<RegisteredAgentSlimDTO> agents = new RegisteredAgentSlimDTO[] { };
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                var flags = new[] { AgentStatus.Offline };
                With<IAgentRegistrationService>(x =>
                { agents = x.GetRegisteredAgentsWithStatus(flags); });
            }
            catch (Exception ex) { HandleException(ex); }
            return View(agents);
        }

        [HttpGet]
        [Breadcrumb("Agents")]
        public ActionResult UnAuthorised(){
            IEnumerable<RegisteredAgentSlimDTO> agents = new RegisteredAgentSlimDTO[] { };
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                // The unauthorised list asks for the NotAuthorised status only.
                var flags = new[] { AgentStatus.NotAuthorised };
                With<IAgentRegistrationService>(x =>
                { agents = x.GetRegisteredAgentsWithStatus(flags); });
            }
            catch (Exception ex) { HandleException(ex); }
            return View(agents);
        }

        [HttpGet]
        [Breadcrumb("Compatibility Matrix", "*Administration")]
        public ActionResult Matrix() 
        {
            // The first GET always shows page 1 with 10 rows. Later pages come from the POST
            // overload below.
            Paging initialPaging = new Paging(1,10);
            IPageableEnumeration<AgentCompatibilityDTO> compatibilityList = new PageableEnumeration<AgentCompatibilityDTO>();
            try {
                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                { compatibilityList = x.GetAgentCompatibilityList(initialPaging); });
                // The hash is stored in ViewBag for the view. It is only set when the fetch
                // succeeded, because a failure jumps to the catch first.
                ViewBag.HashCode = GetCompatibilityListHashCode(compatibilityList);
            } catch (Exception ex) { HandleException(ex); }

            return View(compatibilityList);
        }

        /// <summary>
        /// Returns an order-independent fingerprint of the page's rows, or an empty string when the
        /// list or its items are null.
        /// </summary>
        private static String GetCompatibilityListHashCode(IPageableEnumeration<AgentCompatibilityDTO> compatibilityList)
        {
            if (compatibilityList == null || compatibilityList.Items == null)
                return String.Empty;
            // Sorting by project, then configuration, then agent name fixes the order fed to
            // GetSequenceHashCode. The same rows returned in another order therefore feed it the
            // same sequence.
            return compatibilityList.Items
                .OrderBy(x => x.Project.Name)
                .ThenBy(x => x.Configuration.Name)
                .ThenBy(x => x.Agent.Name)
                .GetSequenceHashCode();
        }

        /// <summary>
        /// Paging request for the matrix. It returns the re-rendered partial as HTML together with
        /// paging totals and the fingerprint, so the page can swap the table in place.
        /// </summary>
        [HttpPost]
        [Breadcrumb("Compatibility Matrix", ParentAction ="Index")]
        public ActionResult Matrix(Paging paging)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                // Initialised to an empty enumeration so the variable is definitely assigned
                // before the lambda fills it.
                IPageableEnumeration<AgentCompatibilityDTO> compatibilityList = new PageableEnumeration<AgentCompatibilityDTO>();
                With<IAgentRegistrationService>(x =>
                { compatibilityList = x.GetAgentCompatibilityList(paging); });
                // The fingerprint is computed on exactly the rows that are rendered into html, so
                // the two always describe the same page.
                var hashCode = GetCompatibilityListHashCode(compatibilityList);
                var result = new { 
                    success = true, 
                    html = RenderPartialViewToString("Partial/_AgentMatrix", compatibilityList),
                    total = compatibilityList.TotalCount,
                    pageSize = compatibilityList.PageSize,
                    hashCode = hashCode
                };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpGet]
        [Breadcrumb("Agent: {0}", ParentAction = "ViewAll")]
        [ActionName("view")]
        public ActionResult ViewAgent(Guid id, bool recollect = false)
        {
            RegisteredAgentDTO agentDTO = new RegisteredAgentDTO();
            IEnumerable<AgentCompatibilityDTO> compatibilityDTOs = new AgentCompatibilityDTO[] {};
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    // The refresh runs before the reads, so the agent and compatibility data below
                    // already reflect the re-collected properties.
                    if (recollect)
                    {
                        x.RefreshAgentProperties(id);
                    }
                    agentDTO = x.GetRegisteredAgentById(id);
                    compatibilityDTOs = x.GetAgentCompatibilityListForAgent(id);
                    // The flash is only queued after both reads succeed. A failure anywhere in the
                    // lambda skips it.
                    if (recollect)
                    {
                        Flash(FlashType.Information,"The agent properties have been refreshed",true);
                    }
                });
            } catch (Exception ex) { HandleException(ex); }
            ViewBag.Compatibility = compatibilityDTOs;
            // Fills the "Agent: {0}" breadcrumb with the hostname. After a failure this is the
            // hostname of the empty DTO created above.
            SetBreadcrumbData(new[] {new BreadcrumbData("view",null,new[] { agentDTO.Hostname })});
            return View(agentDTO);
        }

        [HttpGet]
        public ActionResult Property(Guid id, Guid propertyId)
        {
            // Returns one property as JSON on a GET. If the service returns null, the JSON body is
            // null.
            PropertyDTO property = null;
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    property = x.GetAgentProperty(id, propertyId);
                });
                return Json(property, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Property(Guid id, PropertyDTO property)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                object idval;
                Guid routeId;
                // An id carried in the route takes precedence over the bound parameter, but only
                // when it is a string that parses as a Guid. Otherwise the bound id is kept.
                if (RouteData.Values.TryGetValue("id", out idval) && Guid.TryParse(idval as string, out routeId))
                {
                    id = routeId;
                }
                With<IAgentRegistrationService>(x =>
                { property = x.SetAgentProperty(id, property); });
                // A property counts as overridden when it is neither read-only nor user-created
                // and its value differs from the default or collected value. For example, Value
                // "8" with DefaultOrCollectedValue "4" is overridden.
                var overridden = !property.ReadOnly && !property.IsUserCreated && property.Value != property.DefaultOrCollectedValue;
                // The link title shows the value a revert would restore. The example above gives
                // "(default:4)". It stays empty when there is no default.
                var collectorDefaultOrCollectedValue = overridden && property.DefaultOrCollectedValue != null
                    ? String.Format("(default:{0})", property.DefaultOrCollectedValue)
                    : String.Empty;
                return Json(new
                    {
                        id = property.Id,
                        key = property.Key,
                        namespace_ = property.Namespace,
                        name = property.PropertyName,
                        value = property.Value,
                        defaultOrCollectedValue = property.DefaultOrCollectedValue,
                        isUserCreated = property.IsUserCreated,
                        canUnset = !property.ReadOnly,
                        type = property.ReadOnly ? "Read Only" : property.IsUserCreated ? "User" : overridden ? "Overridden" : "Default",
                        unsetHref = Url.Action("property", "_agents", new { id, propertyId = property.Id }),
                        deleteHref = Url.Action("deleteproperty", "_agents", new { id, propertyId = property.Id }),
                        unsetLinkText = property.IsUserCreated ? "[Delete]" : overridden ? "[Revert]" : String.Empty,
                        unsetLinkClass = property.IsUserCreated ? "delete" : overridden ? "revert" : String.Empty,
                        unsetLinkTitle = collectorDefaultOrCollectedValue
                    }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult DeleteProperty(Guid id, Guid propertyId)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                PropertyDTO property = null;
                With<IAgentRegistrationService>(x =>
                {  property = x.UnsetAgentProperty(id, propertyId); });
                // A null result means nothing is left to show, so the client just receives true.
                if (property == null)
                {
                    return Json(true);
                }
                // When a property comes back, it is described with the same rules and JSON shape
                // as the Property POST, so the row can be redrawn in its reverted state.
                var overridden = !property.ReadOnly && !property.IsUserCreated && property.Value != property.DefaultOrCollectedValue;
                var collectorDefaultOrCollectedValue = overridden && property.DefaultOrCollectedValue != null
                    ? String.Format("(default:{0})", property.DefaultOrCollectedValue)
                    : String.Empty;
                return Json(new
                {
                    id = property.Id,
                    key = property.Key,
                    namespace_ = property.Namespace,
                    name = property.PropertyName,
                    value = property.Value,
                    defaultOrCollectedValue = property.DefaultOrCollectedValue,
                    isUserCreated = property.IsUserCreated,
                    canUnset = !property.ReadOnly,
                    type = property.ReadOnly ? "Read Only" : property.IsUserCreated ? "User" : overridden ? "Overridden" : "Default",
                    unsetHref = Url.Action("property", "_agents", new { id, propertyId = property.Id }),
                    deleteHref = Url.Action("deleteproperty", "_agents", new { id, propertyId = property.Id }),
                    unsetLinkText = property.IsUserCreated ? "[Delete]" : overridden ? "[Revert]" : String.Empty,
                    unsetLinkClass = property.IsUserCreated ? "delete" : overridden ? "revert" : String.Empty,
                    unsetLinkTitle = collectorDefaultOrCollectedValue
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Authorise(Guid id)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                RegisteredAgentSlimDTO agent = null;
                With<IAgentRegistrationService>(x =>
                { agent = x.Authorize(id); });
                var agentModel = GenerateAgentModel(agent);                
                return Json(agentModel);
            } catch(Exception ex){
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult AuthoriseAll(String agentStatus)
        {
            try
            {
                // The status string is mapped before the permission check. An unrecognised name
                // produces an empty status array, which is still passed to the service.
                var agentStatusFlags = ToAgentStatusFlags(agentStatus);

                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                { x.AuthorizeAll(agentStatusFlags); });
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult UnauthoriseAll(String agentStatus)
        {
            try
            {
                var agentStatusFlags = ToAgentStatusFlags(agentStatus);

                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                { x.DeauthorizeAll(agentStatusFlags); });
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Maps a status group name to the statuses sent to the service. "All" means Online plus
        /// Offline only; Busy and NotAuthorised are not included. Any other value, including null,
        /// yields an empty array.
        /// </summary>
        private static AgentStatus[] ToAgentStatusFlags(String agentStatus)
        {
            var agentStatusFlags = new List<AgentStatus>();
            switch (agentStatus)
            {
                case "All":
                    {
                        agentStatusFlags.Add(AgentStatus.Online);
                        agentStatusFlags.Add(AgentStatus.Offline);
                        break;
                    }
                case "Online":
                    {
                        agentStatusFlags.Add(AgentStatus.Online);
                        break;
                    }
                case "Offline":
                    {
                        agentStatusFlags.Add(AgentStatus.Offline);
                        break;
                    }
                case "Unauthorised":
                    {
                        agentStatusFlags.Add(AgentStatus.NotAuthorised);
                        break;
                    }
            }
            return agentStatusFlags.ToArray();
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                { x.Delete(id); });
                return Json(new { id = id });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Unauthorise(Guid id)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                RegisteredAgentSlimDTO agent = null;
                With<IAgentRegistrationService>(x =>
                { agent = x.Deauthorize(id); });
                var agentModel = GenerateAgentModel(agent);
                return Json(agentModel);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult SetLimit(Guid agentId, int limit) {
            try {   
            RequirePermission("Administration.ManageCIAgents");
             RegisteredAgentSlimDTO agent = null;
            With<IAgentRegistrationService>(x =>
                { agent = x.SetConcurrentStages(agentId, limit); });
                var agentModel = GenerateAgentModel(agent);
                return Json(agentModel);
            } catch(Exception ex){
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpGet]
        public ActionResult EditConditions(Guid agentId) {
            List<ExpressionDTO> agentConditions;
            bool agentConditionsEnabled;
            try {
                RequirePermission("Administration.ManageCIAgents");
                agentConditions = null;
                // Defaults to enabled and no conditions until the service call overwrites both.
                agentConditionsEnabled = true;
                With<IAgentRegistrationService>(x =>
                {
                    var agent = x.GetRegisteredAgentById(agentId);
                    // ToList copies the agent's conditions into the List type AgentConditionsModel
                    // takes.
                    agentConditions = agent.Conditions.ToList();
                    agentConditionsEnabled = agent.ConditionsEnabled;
                });

                AgentConditionsModel conditionsModel = new AgentConditionsModel(agentId, agentConditions, agentConditionsEnabled);
                return Json(conditionsModel, JsonRequestBehavior.AllowGet);
            } catch (Exception ex) {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpGet]
        public ActionResult EditLimit(Guid agentId)
        {
            int agentConcurrentStages;
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                agentConcurrentStages = 0;
                With<IAgentRegistrationService>(x =>
                { agentConcurrentStages = x.GetAgentConcurrentStages(agentId); });
                var editLimitResult = new {agentId, limit = agentConcurrentStages};
                return Json(editLimitResult, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult EnableConditions(Guid agentId)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                var success = false;
                With<IAgentRegistrationService>(x =>
                { success = x.SetConditionsAvailability(agentId, true); });
                return Json(success ? true : false);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult DisableConditions(Guid agentId)
        {
            try
            {
                RequirePermission("Administration.ManageCIAgents");
                var success = false;
                // The body is the negation of the value returned by
                // SetConditionsAvailability(agentId, false).
                With<IAgentRegistrationService>(x =>
                { success = x.SetConditionsAvailability(agentId, false); });
                return Json(!success);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult EditConditions(AgentConditionsModel agentConditionsModel) {
            List<ExpressionDTO> agentConditions;
            Guid agentId;
            try {
                RequirePermission("Administration.ManageCIAgents");
                agentId = agentConditionsModel.AgentId;
                agentConditions = agentConditionsModel.Conditions;
                With<IAgentRegistrationService>(x =>
                { agentConditions = x.UpdateAgentConditions(agentId, agentConditions, agentConditionsModel.ConditionsEnabled); });
                // Each condition becomes { left, right, op }. Enum.GetName gives the operator's
                // member name, and DeCamelCase reformats it for display. The array is sent under
                // the key "success".
                var conditionEditResult = new { agentId = agentId, success = agentConditions.Select(x => new { left = x.Left, right = x.Right, op = Enum.GetName(typeof(Operator), x.Operator).DeCamelCase() }).ToArray(), enabled=agentConditionsModel.ConditionsEnabled };
                return Json(conditionEditResult);
            } catch (Exception ex) {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult GetQuerySuggestions(String current) {
            IEnumerable<Suggestion> suggestions = new Suggestion[] { };
            try
            {
                With<IAgentRegistrationService>(x =>
                { suggestions = x.GetQuerySuggestions(current); });
            } catch(Exception ex){
                // A failure is only logged to the event log, and the empty default array is
                // returned. The caller never receives an error object from this action.
                WriteToEventLog(String.Format("Error getting query suggestions for '{0}': {1}",current,ex.Message));
            }
            return Json(suggestions.ToArray());
        }

        /// <summary>
        /// Shared save path for new and edited shared resources. It sends the DTO with the agent id
        /// to the service and returns the saved result through SharedResourceToModel.
        /// </summary>
        private ActionResult Save(Guid agentId, SharedResourceDTO sharedResource) 
        {
            try
            {
                With<ISharedResourceService>(x =>
                { sharedResource = x.SaveSharedResource(sharedResource, agentId); });
            } catch (Exception ex) {
                return Json(HandleAjaxException(ex),JsonRequestBehavior.AllowGet);
            }
            return Json(SharedResourceToModel(sharedResource, agentId), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult NewSharedResource(Guid id, SharedResourceDTO sharedResource)
        {
            // The permission check sits outside Save's try block, so a refusal here is not turned
            // into HandleAjaxException JSON by this controller.
            RequireAnyPermissions("Administration.ManageCIAgents", "Administration.Administrator");

            // Any Id the client posted is overwritten with Guid.Empty before saving, so this path
            // never sends an existing resource's id.
            sharedResource.Id = Guid.Empty;
            return Save(id, sharedResource);
        }

        [HttpPost]
        public ActionResult EditSharedResource(Guid id, Guid agentId, SharedResourceDTO sharedResource)
        {
            RequireAnyPermissions("Administration.ManageCIAgents", "Administration.Administrator");

            return Save(agentId, sharedResource);
        }

        /// <summary>
        /// Has no verb attribute, so it answers any request that reaches it with the resource as
        /// JSON, allowing GET.
        /// </summary>
        public ActionResult EditSharedResource(Guid id, Guid agentId) 
        {
            RequireAnyPermissions("Administration.ManageCIAgents", "Administration.Administrator");

            try
            {
                var sharedResource = new SharedResourceDTO();
                With<ISharedResourceService>(x =>
                { sharedResource = x.GetSharedResource(id, agentId); });

                return Json(sharedResource, JsonRequestBehavior.AllowGet);
            } catch(Exception ex) {
                return Json(HandleAjaxException(ex),JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult DeleteSharedResource(Guid id, Guid agentId) 
        {
            // This action checks ManageCIServer or Administrator, while the other agent actions
            // here check ManageCIAgents.
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            try
            {
                SharedResourceDTO sharedResource = null;
                With<ISharedResourceService>(x =>
                { sharedResource = x.DeleteSharedResource(id, agentId); });

                // A null result means the resource is gone entirely, and the client gets true.
                // Otherwise the remaining resource is returned as its row model.
                if (sharedResource == null)
                {
                    return Json(true);
                }
                return Json(SharedResourceToModel(sharedResource, agentId), JsonRequestBehavior.AllowGet);

            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult RefreshSharedResources(Guid agentId) 
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            IEnumerable<SharedResourceDTO> serverSharedResources = new List<SharedResourceDTO>();
            try
            {
                With<ISharedResourceService>(x =>
                { serverSharedResources = x.GetAgentSharedResources(agentId); });

            } catch(Exception ex) {
                return Json(HandleAjaxException(ex));
            }
            return Json(new
                            {
                                sharedResources = serverSharedResources.Select(sharedResource => SharedResourceToModel(sharedResource, agentId)),
                                length = serverSharedResources.Count()
                            });
        }

        /// <summary>
        /// Projects a shared resource into the anonymous row object the shared-resource table
        /// reads. It returns dynamic so callers can pass the anonymous type on.
        /// </summary>
        private dynamic SharedResourceToModel(SharedResourceDTO sharedResource, Guid agentId)
        {
            return new
                       {
                           id = sharedResource.Id,
                           key = sharedResource.Key,
                           namespace_ = sharedResource.Namespace,
                           editable = true,
                           allowautomaticlabelcreation = sharedResource.AllowAutomaticLabelCreation,
                           allowbuildcompletedautotrigredtoexceedquota = sharedResource.AllowBuildCompletedTriggersToExceededQuota,
                           hasItemQuotasSetting = sharedResource.Items.Any(i => i.Quotas.Any(q => q.AgentId == agentId && q.Quota>0)),
                           name = sharedResource.Name,
                           type = Enum.GetName(typeof(SharedResourceType), sharedResource.Type).DeCamelCase(),
                           view = new { },
                           locked = sharedResource.LockUsage(agentId),
                           quota = sharedResource.TotalQuotaAsText(agentId),
                           usedby = Helpers.UsedBy(sharedResource, Url).ToHtmlString(),
                           permissionsCount = sharedResource.Configurations.Count,
                           editUrl = Url.Action("editsharedresource", "_agents", new { id = sharedResource.Id }),
                           deleteUrl = Url.Action("deletesharedresource", "_agents", new { id = sharedResource.Id })
                       };
        }
    }
}
