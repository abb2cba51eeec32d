/*
 * Serves the browser's workflow editor for one build configuration: it loads stages, saves them,
 * and validates actions and rule text through IConfigurationService. Load gives the client a tick
 * timestamp. The client sends that timestamp back to UpdateCheck and Save, which compare it with
 * the in-memory record of the last save for each configuration to see whether someone else saved
 * since. Save runs its check and the service update inside a per-configuration lock. It then
 * records the save time and user, and returns a new timestamp for the client to use next. Service
 * errors come back as JSON AjaxError results, and unterminated-string JSON errors are rewritten to
 * include the JSON around the fault.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using Continua.Common.Services.Faults;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.API.PlugIns;
using Continua.Plugins.DTO;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Web.Models;
using Continua.Web.PlugIn;
using VariableDTO = Continua.Variables.Common.DataTransferObjects.VariableDTO;

namespace Continua.Web.Builds.Controllers
{
    public class _WorkflowController : AdministrationController
    {
        // Keep a cache of the last time a configuration's workflow information was saved, and by who.
        private static readonly ConcurrentDictionary<Guid, LastUpdateDetails> _configurationUpdateDetails =
            new ConcurrentDictionary<Guid, LastUpdateDetails>();

        /// <summary>
        /// Per-configuration locks used by Save. The tuple type is what the locked function
        /// returns, so a rejected save passes its update message out of the lock unchanged.
        /// </summary>
        private static readonly LockList<Guid, (bool isUpdated, string message)> _configurationUpdateDetailsLocks =
            new LockList<Guid, (bool isUpdated, string message)>();

        /// <summary>
        /// Details recorded for each successful Save. LastUpdated is taken from UtcNow, so its
        /// ticks compare directly with the timestamps handed to the client.
        /// </summary>
        private class LastUpdateDetails
        {
            public LastUpdateDetails()
            {
                // The parameterless form and Default mean "never saved": MinValue has zero ticks,
                // so UpdateCheck treats it as no newer than any non-negative load timestamp.
                LastUpdated = DateTime.MinValue;
                LastUpdatedBy = string.Empty;
            }

            public LastUpdateDetails(DateTime lastUpdated, string lastUpdatedBy)
            {
                LastUpdated = lastUpdated;
                LastUpdatedBy = lastUpdatedBy;
            }

            public DateTime LastUpdated { get; set; }

            public string LastUpdatedBy { get; set; }

            public static LastUpdateDetails Default => new LastUpdateDetails();
        }

        [HttpPost]
        public ActionResult Load(Guid id)
        {
            var configuration = new ConfigurationDTO();
            // Taken before the fetch, so a save that finishes while the stages are being read is
            // later than this time and is reported by the next UpdateCheck rather than missed.
            var timestamp = DateTime.UtcNow.Ticks;

            try
            {
                With<IConfigurationService>(x => { configuration = x.GetConfigurationById(id, true, true, false); });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            // The timestamp is sent as a string, and UpdateCheck and Save parse it back into a
            // long.
            return Json(new
            {
                stages = configuration.Stages,
                timestamp = timestamp.ToString()
            });
        }

        [HttpPost]
        public ActionResult UpdateCheck(Guid id, string loadDateTimeTicks)
        {
            // A missing or non-numeric timestamp counts as not updated, and the reply then carries
            // no message field.
            if (loadDateTimeTicks == null ||
                !long.TryParse(loadDateTimeTicks, out var ticks))
            {
                return Json(new
                {
                    isUpdated = false
                });
            }

            var tuple = UpdateCheck(id, ticks);
            return Json(new
            {
                isUpdated = tuple.isUpdated,
                message = tuple.message
            });
        }

        /// <summary>
        /// Reports a change only when a save recorded by this process is strictly newer than the
        /// load. With load ticks 1000, a save at 1000 is not reported but one at 1001 is. The
        /// record is a static dictionary filled only by Save, so after an application restart
        /// nothing is reported until the next save.
        /// </summary>
        private (bool isUpdated, string message) UpdateCheck(Guid id, long loadDateTimeTicks)
        {
            // Check to see if the configuration has been updated since we loaded it.  This compares to the last time we 
            // specifically updated it from a save.
            if (!_configurationUpdateDetails.TryGetValue(id, out var details) ||
                details.LastUpdated.Ticks <= loadDateTimeTicks)
            {
                return (isUpdated: false, message: string.Empty);
            }

            var currentUserFullName = Continua.Web.Helpers.GetFullName(User.Identity);

            // When the last saver is the current user, the message names a separate browser
            // session instead of the user's own name.
            var updatedBy = details.LastUpdatedBy == currentUserFullName
                ? "you in a separate browser session"
                : details.LastUpdatedBy;

            // The user name is HTML-encoded before it is inserted into the HTML; the title shows the exact
            // client time and the text shows the humanized time.
            var message = string.Format(
                "The workflow for this configuration was updated by <span id=\"updatedByText\">{0}</span> <span title=\"{1}\">{2}</span>.",
                System.Web.HttpUtility.HtmlEncode(updatedBy),
                Continua.Web.Helpers.ToClientTime(details.LastUpdated, TimeZoneOffsetInfo),
                Continua.Web.Helpers.ToHumanizedSummary(details.LastUpdated, TimeZoneOffsetInfo, true));

            return (isUpdated: true, message: message);
        }

        [HttpPost]
        public ActionResult Save(Guid id, string stagesJson, string loadDateTimeTicks)
        {
            StageDefinitionDTO[] stages;
            var savedAt = DateTime.UtcNow;

            try
            {
                // MaxJsonLength is raised to int.MaxValue so large workflows are not rejected by
                // the serializer's default length limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                stages = serializer.Deserialize<StageDefinitionDTO[]>(stagesJson);

                savedAt = DateTime.UtcNow;

                // Saves of the same configuration are serialised so that one user can't overwrite
                // another user's changes while a save is in progress.
                var tuple = _configurationUpdateDetailsLocks.WithFuncLock(id, configId =>
                {
                    // Refuse to save if the configuration was saved after this workflow was loaded.
                    if (loadDateTimeTicks != null &&
                        long.TryParse(loadDateTimeTicks, out var ticks))
                    {
                        // Check to see if the configuration has been updated since we loaded it.
                        var updateCheckTuple = UpdateCheck(configId, ticks);
                        if (updateCheckTuple.isUpdated)
                        {
                            // Returning the check result leaves the stages unsaved and the record
                            // unchanged; the code below turns this into success false with
                            // isUpdated true.
                            return updateCheckTuple;
                        }
                    }

                    var updateMessage = string.Empty;
                    // Taken inside the lock just before the service call. It becomes both the
                    // recorded LastUpdated and the timestamp returned to the client, so that
                    // client's next UpdateCheck compares equal ticks and does not flag its own
                    // save.
                    savedAt = DateTime.UtcNow;
                    With<IConfigurationService>(x => { updateMessage = x.UpdateStagesForConfig(id, stages); });

                    var currentUserFullName = Continua.Web.Helpers.GetFullName(User.Identity);
                    var newUpdateDetails = new LastUpdateDetails(savedAt, currentUserFullName);
                    // If UpdateStagesForConfig throws, this line is not reached, so the previous
                    // record stays and the catch below builds the error.
                    _configurationUpdateDetails.AddOrUpdate(id, newUpdateDetails, (_, _) => newUpdateDetails);

                    return (isUpdated: false, message: updateMessage);
                });

                var isUpdated = tuple.isUpdated;
                var message = tuple.message;

                // NOTE: Don't use AjaxError here, otherwise we lose the message.  AjaxError messages don't account for having
                //       had a message already and just overwrite messages.  AjaxError is just for exceptions.
                if (isUpdated)
                {
                    return Json(new
                    {
                        success = false,
                        isUpdated = true,
                        message
                    });
                }

                // The returned timestamp replaces the client's load time, so later checks compare
                // against this save.
                return Json(new
                {
                    success = true,
                    message,
                    timestamp = savedAt.Ticks.ToString(),
                });
            }
            catch (Exception ex)
            {
                // Deserialization errors about an unterminated string get a message that includes
                // the offending JSON fragment; any other exception falls back to the standard
                // handling.
                var ajaxError = GetImprovedUnterminatedStringError(ex, id, stagesJson);
                ajaxError ??= HandleAjaxException(ex);

                return Json(ajaxError);
            }
        }

        /// <summary>
        /// Returns null unless the exception is an ArgumentException whose message mentions an
        /// unterminated string and holds a positive position in parentheses. The fragment takes up
        /// to 1000 characters before the position and the rest of a 2000-character window after it,
        /// joined by ^*^. At position 300 that is characters 0 to 299, then 1700 characters from
        /// 300. At 5000 it is characters 4000 to 4999, then 1000 characters from 5000. The original
        /// exception is kept as the inner exception.
        /// </summary>
        private AjaxError GetImprovedUnterminatedStringError(Exception ex, Guid configId, string stagesJson)
        {
            AjaxError ajaxError = null;

            if (ex is ArgumentException &&
                ex.Message != null &&
                ex.Message.IndexOf("Unterminated string passed in", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var match = Regex.Match(ex.Message, @"\(\d+\)");
                if (match.Success)
                {
                    if (int.TryParse(match.Value?.TrimStart('(')?.TrimEnd(')'), out var errorIndex) && errorIndex > 0)
                    {
                        var surroundingFragmentBegin = errorIndex < 1000 ? 0 : errorIndex - 1000;
                        var surroundingFragmentLength = errorIndex < 1000 ? errorIndex : 1000;
                        var fragmentBeforeError = stagesJson.SafeSubstring(surroundingFragmentBegin, surroundingFragmentLength);
                        var fragmentAfterError = stagesJson.SafeSubstring(errorIndex, 2000 - surroundingFragmentLength);
                        var argEx = new ArgumentException($"Unterminated string found in JSON sent when saving stages for configuration with id {configId}. Character position is {errorIndex} marked by ^*^ in following fragment of JSON: {fragmentBeforeError}^*^{fragmentAfterError}", ex);
                        ajaxError = HandleAjaxException(argEx);
                    }
                }
            }

            return ajaxError;
        }

        /// <summary>
        /// Unlike the JSON actions, this returns a rendered view of the named action's properties
        /// in table layout, showing names, enabled state, tabs and comments.
        /// </summary>
        [HttpPost]
        public ActionResult Action(Guid id, string name)
        {
            var model = new PlugInModel(TimeZoneOffsetInfo);

            try
            {
                With<IConfigurationService>(x => { model.PlugInDescription = x.GetActionByName(id, name); });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            var permissions = GetPermissions();

            var renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions, false)
            {
                Style = RenderStyle.Table,
                RenderName = true,
                RenderEnabled = true,
                RenderTabsView = true,
                RenderComments = true
            };

            return View(renderer);
        }

        /// <summary>
        /// A new policy is built on each call, so the two-hour absolute expiry counts from the
        /// moment the list is stored.
        /// </summary>
        private CacheItemPolicy ActionDescriptionsCIP()
        {
            return new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(2)
            };
        }

        /// <summary>
        /// Guards filling the actionDescriptionsSlim cache entry, so only one request at a time
        /// queries the service on a miss.
        /// </summary>
        private static readonly object _actionDescriptionsCacheLock = new object();

        [HttpPost]
        public ActionResult Actions(Guid id)
        {
            // Don't cache the full descriptions, its too heavy handed and memory cache has a 2GB limit.  Just cache
            // the simple version.

            IList<PlugInDescriptionSlim> actions;
            try
            {
                // After double-locking, typecast result of cache.GetItem() and return.
                actions = MemoryCache.Default.Get("actionDescriptionsSlim") as IList<PlugInDescriptionSlim>;
                if (actions == null)
                {
                    lock (_actionDescriptionsCacheLock)
                    {
                        // Read again inside the lock because another request may have filled the
                        // entry while this one waited.
                        actions = MemoryCache.Default.Get("actionDescriptionsSlim") as IList<PlugInDescriptionSlim>;
                        if (actions == null)
                        {
                            With<IConfigurationService>(x => { actions = x.GetActionDescriptionsSlim(id); });
                            // If the service throws, nothing is stored and the next request tries
                            // again.
                            MemoryCache.Default.Set("actionDescriptionsSlim", actions, ActionDescriptionsCIP());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(actions);
        }

        [HttpPost]
        public ActionResult ActionDescription(Guid id, string name)
        {
            var description = new PlugInDescription();

            try
            {
                With<IConfigurationService>(x => { description = x.GetActionByName(id, name); });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(description);
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult ValidateAction(Guid id, PlugInDTO action)
        {
            try
            {
                // With request validation off, markup reaches the bound action. The name is passed
                // through RemoveHtmlXss before validation, and this changed action is what gets
                // returned on success.
                action.Name = action.Name.RemoveHtmlXss();

                With<IConfigurationService>(x => { x.ValidateAction(action, id); });
            }
            catch (Exception ex)
            {
                var ajaxError = HandleAjaxException(ex);
                // Only ValidationFault errors get IsError and ErrorOverride set; other exceptions
                // keep what HandleAjaxException produced.
                if (ex is FaultException<ValidationFault>)
                {
                    ajaxError.IsError = true;
                    ajaxError.ErrorOverride = true;
                }

                return Json(ajaxError);
            }

            return Json(action);
        }

        [HttpPost]
        public ActionResult ValidateWorkspaceRules(Guid id, string rules)
        {
            var wsRules = new List<WorkspaceRuleDTO>();

            try
            {
                // The rule text goes to the service, and the rule objects it returns come back as
                // a JSON list. The repository-rule and artifact-rule actions below work the same
                // way with their own service calls.
                With<IConfigurationService>(x => { wsRules = x.ValidateWorkspaceRules(id, rules).ToList(); });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(wsRules);
        }

        [HttpPost]
        public ActionResult ValidateWorkspaceRepositoryRules(Guid id, string rules)
        {
            var wsRules = new List<WorkspaceRuleDTO>();

            try
            {
                With<IConfigurationService>(x => { wsRules = x.ValidateWorkspaceRepositoryRules(id, rules).ToList(); });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(wsRules);
        }

        [HttpPost]
        public ActionResult ValidateArtifactRules(Guid id, string rules)
        {
            var artifactRules = new List<ArtifactRuleDTO>();

            try
            {
                With<IConfigurationService>(x => { artifactRules = x.ValidateArtifactRules(id, rules).ToList(); });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(artifactRules);
        }
    }
}
