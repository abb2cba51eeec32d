/*
 * These are the builds controller's AJAX endpoints. Each one calls the configuration, build or
 * build-log services inside ServiceClient.Use callbacks and returns either a rendered partial view
 * or JSON. The two variable endpoints load a configuration, replace its variables with the values
 * for one build, and fill option lists from expanded prompts before rendering the stage container
 * partial. The live-log endpoints turn stage, action, execution and message DTOs into JSON shapes
 * through the Convert...ForJson helpers so the page can poll for changes. The tagging and pinning
 * endpoints return modal markup, or a JSON alert together with re-rendered header and container
 * markup.
 */
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Shared.Configuration;
using Continua.Common;
using Continua.Shared.Constants;
using Continua.DTO.PinningResults;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Plugins.DTO.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Shared.WCF.Client;
using Continua.Stepping.Common;
using Continua.Utilities.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Variables.Common.Services.Contracts;
using Continua.Web.Common.Utils;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web.Mvc;
using Continua.API.PlugIns;
using Continua.Common.SharedResources;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared;
using Continua.Modules.Builds.Common;
using Continua.Shared.Exceptions;

namespace Continua.Web.Builds.Controllers
{
	public partial class BuildsController : BuildsModuleController
	{
		#region AJAX Method Calls

		public ActionResult GetStepQueueOptionsAjax(int id)
		{
			// The configuration is loaded in its own service call, and the build-service block
			// below then changes this same object in place.
			var configuration = ServiceClient.Use<IConfigurationService>(x => x.GetConfigurationForQueueOptionsById(id));
			string tabSequence = null;
			ServiceClient.Use<IBuildService>(x =>
			{
				// The variables are replaced with the ones returned for this build, so the view
				// shows values for this build and not the configuration defaults.
				configuration.Variables = x.GetVariablesForBuild(configuration, id);
				var variablesToExpand = configuration.Variables.Where(v => v.ShouldExpandOptionList());
				if (variablesToExpand.Any())
				{
					// Prompts are fetched only once, and only if some variable needs expansion.
					// They are keyed by variable name, so a variable with no entry keeps its
					// current option lists.
					var expandedVariablePrompts = x.GetExpandedVariablePrompts(configuration.Id);
					foreach (var variable in variablesToExpand)
					{
						if (expandedVariablePrompts.ContainsKey(variable.Name))
						{
							var optionList = expandedVariablePrompts[variable.Name];
							// Labels come from the keys and values from the values of the same
							// sequence, so the label at index i always pairs with the value at
							// index i.
							variable.OptionListLabels = optionList.Select(f => f.Key).ToArray();
							variable.OptionListValues = optionList.Select(g => g.Value).ToArray();
							// For example, three options whose values are all null end with
							// OptionListValues set to null, and only the three labels remain.
							if (variable.OptionListValues.All(i => i == null))
							{
								variable.OptionListValues = null;
							}
						}
					}
				}
				// Get tabsequence
				tabSequence = x.GetQueueOptionsTabSequence(configuration.Id);
			});
			// The view reads the tab sequence from ViewData.
			ViewData["TabSequence"] = tabSequence;
			return PartialView("Partials/_ConfigurationStageContainer", new ConfigurationQueueOptionsViewModel(configuration, false));
		}

		public ActionResult GetChangesetViewAjax()
		{
			var changeset = this.GetChangesetObject();
			var configuration = ServiceClient.Use<IConfigurationService>(x => x.GetConfigurationById(new Guid(Request.Params["configurationId"]), false, false, false));

			// The repository name comes from the first product with a matching RepositoryId. If no
			// product matches, the name on the changeset is left as it is.
			var product = configuration.Products.FirstOrDefault(x => x.RepositoryId == changeset.RepositoryId);
			if (product != null)
			{
				changeset.RepositoryName = product.RepositoryName;
			}

			var view = RenderRazorViewToString("ChangesetRow", changeset);
			// The response returns both the rendered row HTML and the changeset object, so the
			// caller gets markup and data in one request.
			return Json(new { changesetHtml = view, changeset = changeset });
		}

		public ActionResult GetChangesetAjax()
		{
			return this.WebJson(GetChangesetObject());
		}

		public ActionResult GetBuildVariablesAjax()
		{
			var configurationIdGuid = new Guid(Request.Params["configurationId"]);
			// int.Parse and new Guid throw if a parameter is missing or badly formed, so each of
			// the three request parameters must be present.
			int buildId = int.Parse(Request.Params["id"]);
			var stageId = new Guid(Request.Params["stageId"]);
			ConfigurationDTO configuration = null;
			BuildDTO build = null;
			ServiceClient.Use<IConfigurationService>(x =>
			{
				configuration = x.GetConfigurationById(configurationIdGuid, false, false, false);
			});
			ServiceClient.Use<IBuildService>(x =>
			{
				// The expansion steps match GetStepQueueOptionsAjax, but here the configuration is
				// loaded by its GUID, and the build itself is also fetched for the view.
				configuration.Variables = x.GetVariablesForBuild(configuration, buildId);
				var variablesToExpand = configuration.Variables.Where(v => v.ShouldExpandOptionList());
				if (variablesToExpand.Any())
				{
					var expandedVariablePrompts = x.GetExpandedVariablePrompts(configuration.Id);
					foreach (var variable in variablesToExpand)
					{
						if (expandedVariablePrompts.ContainsKey(variable.Name))
						{
							var optionList = expandedVariablePrompts[variable.Name];
							variable.OptionListLabels = optionList.Select(f => f.Key).ToArray();
							variable.OptionListValues = optionList.Select(g => g.Value).ToArray();
							if (variable.OptionListValues.All(i => i == null))
							{
								variable.OptionListValues = null;
							}
						}
					}
				}
				build = x.GetBuildById(buildId);
			});
			ViewData["Build"] = build;
			// Stage is null if no stage in the configuration has the requested stageId.
			ViewData["Stage"] = configuration.Stages.FirstOrDefault(s => s.Id == stageId);
			return PartialView("Partials/_ConfigurationStageContainer", new ConfigurationQueueOptionsViewModel(configuration,
									  false));
		}
		#endregion

		#region Get Live

		public ActionResult GetLiveBuildStagesAjax(int id)
		{
			object stages = null;
			ServiceClient.Use<IBuildLogService>(service =>
			{
				// Select is deferred, so ConvertStageForJson runs when the JSON result is
				// serialized, not inside this callback.
				stages = service.GetStages(id).Select(s => ConvertStageForJson(s));
			});
			return Json(new { stages }, JsonRequestBehavior.AllowGet);
		}

		public ActionResult GetActionsForStageAjax(int id, Guid stageId, Guid? parentId = null, Guid? parentExecutionId = null)
		{
			object actions = null;
			ServiceClient.Use<IBuildLogService>(service =>
			{
				// OfType<object>() drops any null results of ConvertActionForJson, so the list of
				// actions holds no null entries.
				actions = service.GetActions(id, stageId, parentId, parentExecutionId).Select(a => ConvertActionForJson(a)).OfType<object>();
			});
			return Json(new { actions }, JsonRequestBehavior.AllowGet);
		}



		public ActionResult GetUpdatesForBuildAjax(int id)
		{
			// If the itemsToUpdate parameter is missing, a default DTO is used; otherwise it is
			// deserialized from the request's JSON.
			var itemsToUpdate = this.Request["itemsToUpdate"] == null ? new LogItemsToUpdateDTO() :
					(LogItemsToUpdateDTO)JsonConvert.DeserializeObject(this.Request["itemsToUpdate"], typeof(LogItemsToUpdateDTO));
			object newStages = null;
			object newActions = null;
			object newExecutions = null;
			object newMessages = null;
			bool buildFinished = false;
			ServiceClient.Use<IBuildLogService>(service =>
			{
				// The service returns the stages, actions, executions and messages to send, given
				// the client's itemsToUpdate and _maxLogMessageBatchSize.
				var updates = service.GetUpdates(id, itemsToUpdate, _maxLogMessageBatchSize);
				newStages = updates.Stages.Select(s => ConvertStageForJson(s));
				// As in GetActionsForStageAjax, null conversion results are filtered out.
				newActions = updates.Actions.Select(a => ConvertNewActionForJson(a)).OfType<object>();
				newExecutions = updates.Executions.Select(e => ConvertNewExecutionForJson(e));
				newMessages = updates.Messages.Select(m => ConvertNewMessageForJson(m));
				buildFinished = updates.BuildFinished;
			});
			return Json(new
			{
				newStages,
				newActions,
				newExecutions,
				newMessages,
				buildFinished
			}, JsonRequestBehavior.AllowGet);
		}

		#endregion Get Live

		#region Tagging

		public ActionResult GetTagsListModalAjax(string id)
		{
			var configuration = ServiceClient.Use<IConfigurationService>(x => x.GetConfigurationById(new Guid(id), false, true, false));
			var tagsForConfiguration = configuration.Tags;
			// Tags is cleared on the DTO, and the configuration's own tags are passed to the view
			// model as a separate argument.
			configuration.Tags = null;
			var allTags = ServiceClient.Use<IConfigurationService>(x => x.GetTagsForConfiguration(CurrentProjectId, id));

			return PartialView("Mixins/_TagListModal", new TaggingViewModel(configuration ?? new ConfigurationDTO(), "tag", (new Guid().ToString()), tagsForConfiguration, allTags));
		}

		public ActionResult PinBuildAjax(int id, string comment)
		{
			BuildDTO build = null;
			ServiceClient.Use<IBuildService>(x =>
			{
				// The build is read again after pinning, so the response and the re-rendered
				// markup show its pinned state and its No.
				x.PinBuild(id, comment);
				build = x.GetBuildById(id);
			});

			// The comment is placed in the message text as given.
			return Json(new
			{
				message = string.Format("Build {0} has been pinned with the comment '{1}'.", build.No, comment),
				messageType = WebConstants.AlertTypeNames.Success,
				title = "Success",
				buildHeaderMenu = RenderRazorViewToString("Partials/_BuildHeaderMenu", new BuildMenuViewModel(build), ControllerContext),
				containerTags = RenderRazorViewToString("BuildsContainer", new BuildsContainer(build), ControllerContext)
			}, JsonRequestBehavior.AllowGet);
		}
		#endregion Tagging
	}
}
