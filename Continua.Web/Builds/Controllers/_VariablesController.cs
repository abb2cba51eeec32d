/*
 * An MVC controller that lets administrators view and change variables through a variables
 * service. Index loads the application and environment variables into two groups and renders the
 * page. The other actions are AJAX endpoints that return JSON. Each of them reaches its service
 * through With, and catches failures itself so it can return an error payload, an empty result or
 * a status. Converted models carry Get and Delete URLs, so client script can call back into
 * Variable and Delete.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;

namespace Continua.Web.Builds.Controllers
{
    public class _VariablesController : AdministrationController
    {
        // GET
        [HttpGet, Breadcrumb("Variables", "*Administration")]
        public ActionResult Index()
        {
            RequirePermission("Administration.Administrator");

            // These start as empty arrays so they are definitely assigned before the lambda runs.
            // A null result from the service is handled later, by ConvertVariableDTOsToModels.
            IEnumerable<VariableDTO> applicationVariables = new VariableDTO[0];
            IEnumerable<VariableDTO> environmentVariables = new VariableDTO[0];

            try
            {
                this.With<IVariablesService>(x =>
                {
                    applicationVariables = x.GetApplicationVariables();
                    environmentVariables = x.GetEnvironmentVariables();
                });                
            }
            catch (Exception e)
            {
                HandleException(e);
                // On failure, HandleException receives the exception and the browser is redirected
                // to index instead of being shown a partly filled page.
                return RedirectToAction("index");
            }

            List<VariablesModel> model = new List<VariablesModel>();
            // The Application group is added first and Environment second. The boolean flag is the
            // only other argument that differs between the two groups.
            model.Add(new VariablesModel("Application", false, ConvertVariableDTOsToModels(applicationVariables)));
            model.Add(new VariablesModel("Environment", true, ConvertVariableDTOsToModels(environmentVariables)));

            return View(model);
        }

        public ActionResult Variable(Guid id)
        {
            VariableModel model;

            try
            {
                // The model is first assigned with only time zone info so the compiler sees it as
                // assigned. The lambda then replaces it with the converted DTO.
                model = new VariableModel(TimeZoneOffsetInfo);
                this.With<IVariablesService>(x =>
                {
                    var dto = x.GetApplicationVariable(id);
                    model = ConvertVariableDTOToModel(dto);
                });
                
                return Json(model);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult New(VariableDTO variable)
        {
            try
            {
                this.With<IVariablesService>(x =>
                {
                    // The DTO the service returns replaces the posted one. The JSON therefore
                    // reflects what was stored, and its URLs are built from the returned Id.
                    variable = x.AddVariable(variable);
                });

                return Json(ConvertVariableDTOToModel(variable));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                this.With<IVariablesService>(x =>
                {
                    x.DeleteVariable(id);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            // The client gets true only when DeleteVariable completed without throwing.
            return Json(true);
        }

        [HttpPost]
        public ActionResult Update(VariableDTO variable)
        {
            try
            {
                this.With<IVariablesService>(x =>
                {
                    variable = x.UpdateVariable(variable);
                });
                
                return Json(ConvertVariableDTOToModel(variable));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        private IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables)
        {
            var models = new List<VariableModel>();

            // A null sequence yields an empty list rather than an exception.
            if (variables != null)
            {
                foreach (var variable in variables)
                {
                    var model = ConvertVariableDTOToModel(variable);
                    models.Add(model);
                }
            }

            return models;
        }

        private VariableModel ConvertVariableDTOToModel(VariableDTO variableDTO)
        {
            var model = new VariableModel(TimeZoneOffsetInfo, variableDTO);
            // The URLs point back at this controller's Variable and Delete actions, keyed by the
            // variable's Id.
            model.GetUrl = Url.Action("Variable", new { id = variableDTO.Id });
            model.DeleteUrl = Url.Action("Delete", new { id = variableDTO.Id });
            return model;
        }

        [HttpPost]
        public ActionResult GetQuerySuggestions(string slug, QuerySuggestionFor suggestionsFor, string current)
        {
            IEnumerable<Suggestion> suggestions = new Suggestion[0];

            try
            {
                this.With<IConfigurationService>(x =>
                {
                    // The slug is not passed on, and the first two arguments are null.
                    suggestions = x.GetQuerySuggestions(null, null, suggestionsFor, current);
                });
            }
            catch (Exception)
            {
                // Any failure produces an empty JSON array, so the client sees no suggestions
                // instead of an error.
                suggestions = new Suggestion[0];
            }

            return Json(suggestions.ToArray());
        }

        [HttpPost]
        public ActionResult GetVariableReferenceReplacementStatus(Guid projectId, Guid configurationId)
        {
            string message = string.Empty;            
            var status = VariableReferenceReplacementStatus.Unknown;
            // Guid.Empty is sent to the service as null, so an unset project or configuration id
            // becomes "none".
            var projectIdValue = projectId == Guid.Empty ? (Guid?)null : projectId;
            var configurationIdValue = configurationId == Guid.Empty ? (Guid?)null : configurationId;
            
            try
            {
                this.With<IVariablesService>(x =>
                {
                    (status, message) = x.GetVariableReferenceReplacementStatus(projectIdValue, configurationIdValue);
                });
            }
            catch (Exception e)
            {
                status = VariableReferenceReplacementStatus.Error;
                // The exception text becomes the message, falling back to an empty string if it is
                // null.
                message = e.Message ?? "";
            }

            // The status is sent as the lowercased enum name; for example, Error becomes "error".
            var json = new
            {
                status = status.ToString().ToLowerInvariant(),
                message
            };
            return Json(json);
        }
    }
}
