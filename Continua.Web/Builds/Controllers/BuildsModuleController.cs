/*
 * Gives the CI page controllers shared steps: fetching a configuration summary through the build
 * UI service, fetching an entity's activity stream through the core service, checking posted
 * prompt variables, and remembering the current configuration. An action calls
 * SetCurrentConfiguration while it runs, and after the action OnActionExecuted hands that
 * configuration to the view as ViewData["Configuration"]. Failures leave as service faults through
 * AsFault: a missing configuration as a resource-missing fault, a refused variable as a validation
 * fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Base of the CI pages that show one configuration or its builds.
    /// </summary>
    public abstract class BuildsModuleController : ContinuaController
    {
        /// <summary>
        /// Null until an action calls SetCurrentConfiguration, in which case OnActionExecuted adds
        /// nothing to ViewData.
        /// </summary>
        protected ConfigurationDTO _currentConfiguration;

        /// <summary>
        /// The summary of the configuration named id in the project with the slug, with the parts fetchType asks for.
        /// </summary>
        protected GlobalSummaryDTO GetConfigSummary(string slug, string id, SummaryFetchType fetchType, Paging paging = null)
        {
            GlobalSummaryDTO summary = null;
            With<IBuildUIService>(x => summary = x.GetConfigurationSummary(slug, id, fetchType, paging));
            // A summary without a Configuration is treated as not found, just like a null summary.
            if (summary?.Configuration == null)
                throw new ResourceNotFoundException(string.Format("The configuration '{0}' could not be found.", id)).AsFault();
            return summary;
        }

        protected void SetCurrentConfiguration(Guid id, string name, IEnumerable<PermissionDTO> permissions)
        {
            // A null permissions sequence becomes an empty list, so views can enumerate
            // Permissions without a null check.
            _currentConfiguration = new ConfigurationDTO { Id = id, Name = name, Permissions = permissions?.ToList() ?? new List<PermissionDTO>() };
        }

        /// <summary>
        /// Refuses the posted values when a required prompt is left empty or a value fails a validation expression of its variable.
        /// </summary>
        protected void ValidateVariables(IEnumerable<ConfigurationVariableDTO> configurationVariables, Dictionary<string, string> variables)
        {
            // Only variables with a PromptType are checked; a null list of configuration variables
            // checks nothing.
            foreach (var variable in (configurationVariables ?? Enumerable.Empty<ConfigurationVariableDTO>()).Where(v => v.PromptType != null))
            {
                // A prompt variable missing from the posted values is skipped, so Required is
                // enforced only on variables that were posted.
                if (!variables.TryGetValue(variable.Name, out var value))
                    continue;
                // Whitespace counts as empty, so a required variable posted as "   " throws.
                if (variable.Required && string.IsNullOrWhiteSpace(value))
                    throw new ValidationException(string.Format("The variable '{0}' requires a value.", variable.Name)).AsFault();
                foreach (var validation in variable.ValidationExpressions ?? Enumerable.Empty<VariablePromptValidationExpressionDTO>())
                {
                    // Regex.IsMatch succeeds on a match anywhere in the value unless the
                    // expression is anchored, e.g. "\d" accepts "a1". The first failing expression
                    // throws, with its own Message when it has one; a null value is tested as "".
                    if (!string.IsNullOrEmpty(validation.Expression) && !System.Text.RegularExpressions.Regex.IsMatch(value ?? string.Empty, validation.Expression))
                        throw new ValidationException(string.IsNullOrEmpty(validation.Message) ? string.Format("The value of the variable '{0}' is not valid.", variable.Name) : validation.Message).AsFault();
                }
            }
        }

        protected IEnumerable<ActivityDTO> GetActivityStream(Guid entityId)
        {
            IEnumerable<ActivityDTO> activity = null;
            With<ICoreService>(x => activity = x.GetActivityStream(entityId));
            // A null stream becomes an empty array, so callers can always enumerate the result.
            return activity ?? new ActivityDTO[0];
        }

        protected override void OnActionExecuted(System.Web.Mvc.ActionExecutedContext filterContext)
        {
            base.OnActionExecuted(filterContext);
            // The base runs first; Ajax requests never get the configuration in ViewData.
            if (!IsAjaxRequest && _currentConfiguration != null)
                ViewData["Configuration"] = _currentConfiguration;
        }
    }
}
