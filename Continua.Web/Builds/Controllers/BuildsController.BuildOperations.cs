/*
 * Serves the AJAX and download endpoints behind a build's page: timeline and comment tabs, paged
 * artifacts and changes, artifact download and viewing, comment add/edit/delete, and stopping,
 * deleting and requeuing builds. Most actions call a service through With<T>, passing a lambda
 * that assigns the result to a pre-initialised local, then wrap that result in a model or
 * anonymous object. Partial views are rendered to strings so the client can inject the HTML.
 * Failures in AJAX actions become JSON through HandleAjaxException, while GET actions call
 * HandleException and redirect. All three artifact actions open the file through
 * TryStreamArtifact, whose FaultExceptions are caught by their callers.
 */
using System.Security;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Utils;
using Continua.Web.Builds.FileViewers;
using Continua.Web.Builds.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.ServiceModel;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services;
using Continua.Web.Utils;
using Helpers = Continua.Web.Helpers;

namespace Continua.Web.Builds.Controllers
{
	public partial class BuildsController : BuildsModuleController
	{
		/// <summary>
		/// Fetches only the timeline section of the build summary, renders the _TabTimeline partial
		/// and returns it as the data field of a success object.
		/// </summary>
		[HttpPost]
		public ActionResult Timeline(int id)
		{
			try
			{
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.TimeLine };
				var build = new BuildDTO();
				// build starts as an empty DTO, and the lambda replaces it with the service's
				// result; if the service throws, the catch below answers instead.
				With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
				var model = new BuildSectionModel(TimeZoneOffsetInfo, build) {ShowStageWarnings = ShowStageWarnings};

				var json = new
					{
						success = true,
						data = RenderPartialViewToString("Partial/_TabTimeline", model)
					};

				return Json(json);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true));
			}
		}

		/// <summary>
		/// Same flow as Timeline, but uses the Comments fetch type and returns both the raw model
		/// and the rendered _TabComments HTML.
		/// </summary>
		[HttpPost]
		public ActionResult Comments(int id)
		{
			try
			{
				var fetchOptions = new BuildSummaryFetchOptions {FetchType = BuildSummaryFetchType.Comments};
				var build = new BuildDTO();
				With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
				// GenerateComments reads build.Comments, so the fetch type must be Comments for
				// the list to be populated.
				var model = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings, Comments = GenerateComments(build) };

				var json = new
					{
						success = true,
						raw = model,
						data = RenderPartialViewToString("Partial/_TabComments", model)
					};

				return Json(json);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true));
			}
		}

		/// <summary>
		/// Orders comments by PostDate, oldest first, and passes the build on so each model uses
		/// the build's comment count and the permission check. A null Comments collection would
		/// make OrderBy throw ArgumentNullException.
		/// </summary>
		private IEnumerable<CommentModel> GenerateComments(BuildDTO build)
		{
			var commentsList = new List<CommentModel>();
			foreach (var commentDto in build.Comments.OrderBy(x => x.PostDate))
			{
				commentsList.Add(CreateCommentModel(commentDto, build));
			}

			return commentsList;
		}

		/// <summary>
		/// Converts the post date to client time twice, once as a full string and once as a
		/// humanized summary, using TimeZoneOffsetInfo. When build is null, as in AddComment and
		/// UpdateComment, canEdit stays false and the count comes from the comment DTO itself.
		/// </summary>
		private CommentModel CreateCommentModel(CommentDTO commentDto, BuildDTO build = null)
		{
			var postedDate = commentDto.PostDate.ToClientTime(TimeZoneOffsetInfo).ToString();
			var postedHumanizedSummary = commentDto.PostDate.ToHumanizedSummary(TimeZoneOffsetInfo);

			string editedBy = null;
			string lastEditedDate = null;
			string lastEditedHumanizedSummary = null;
			// A comment counts as edited if either the editor or the edit date is set, and each
			// missing half falls back to the original post. For example, if LastEditedBy is set
			// and LastEditedDate is null, the shown edit date equals PostDate.
			var wasEdited = commentDto.LastEditedBy != null || commentDto.LastEditedDate.HasValue;
			if (wasEdited)
			{
				editedBy = commentDto.LastEditedBy != null ? commentDto.LastEditedBy.Name : commentDto.User.Name;
				var date = commentDto.LastEditedDate != null ? commentDto.LastEditedDate.Value : commentDto.PostDate;
				lastEditedDate = date.ToClientTime(TimeZoneOffsetInfo).ToString();
				lastEditedHumanizedSummary = date.ToHumanizedSummary(TimeZoneOffsetInfo);
			}

			var canEdit = false;
			var commentCount = commentDto.CommentCount;
			// With a build, the count is the build's total, and editing is allowed for users with
			// Configurations.Administrator on that build or for the comment's own author, matched
			// by user id.
			if (build != null)
			{
				commentCount = build.CommentCount;
				if (HasPermission(build, "Configurations.Administrator") || Continua.Web.Helpers.GetUserId(User.Identity) == commentDto.User.Id)
				{
					canEdit = true;
				}
			}
			
			return new CommentModel(commentDto.Hash, commentDto.User.Name, postedDate, postedHumanizedSummary, commentDto.Message,
			                        canEdit,
			                        wasEdited, commentCount, editedBy, lastEditedDate, lastEditedHumanizedSummary);
		}

		/// <summary>
		/// Makes two service calls: it loads the build summary with no extra sections to get
		/// build.Id, then fetches one page of artifacts. totalCount lets the client build its
		/// pager.
		/// </summary>
		[HttpPost, Authorize]
		public ActionResult PagedArtifacts(int id, int page, int pageSize, string sort, string filter)
		{
			try
			{
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };
				var build = new BuildDTO();
				With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

				// Starts as an empty enumeration so the model always has a non-null value to
				// replace.
				var artifacts = PageableEnumeration<ArtifactDTO>.Empty;
				var paging = new Shared.Paging(page, pageSize, sort, filter);
				// Uses the Id from the loaded summary, not the raw route id.
				With<IArtifactService>(x => artifacts = x.GetArtifactsForBuild(build.Id, paging));

				var model = new BuildSectionModel(TimeZoneOffsetInfo, build, artifacts) { ShowStageWarnings = ShowStageWarnings };

				var json = new
					{
						html = RenderPartialViewToString("Partial/_Artifacts", model),
						totalCount = model.Artifacts.TotalCount
					};

				return Json(json);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true));
			}
		}

		/// <summary>
		/// Paging is passed into the summary call itself, so the page of changes returns inside the
		/// build DTO. totalCount is the build's total ChangesetCount, not the size of the page.
		/// </summary>
		[HttpPost, Authorize]
		public ActionResult PagedChanges(int id, int page, int pageSize, string sort, string filter)
		{
			try
			{
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };
				var build = new BuildDTO();
				var paging = new Shared.Paging(page, pageSize, sort, filter);
				With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions, paging));

				var model = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings };

				var json = new
					{
						html = RenderPartialViewToString("Partial/_Changes", model),
						totalCount = build.ChangesetCount
					};

				return Json(json);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true));
			}
		}

		/// <summary>
		/// Opens the artifact's LocalFullPath read-only with FileShare.Read, so other readers can
		/// open it at the same time. Messages quote UncFullPath instead. Not-found, access and
		/// other failures become FaultExceptions for the caller's catch, while other IOExceptions
		/// return null.
		/// </summary>
		private static Stream TryStreamArtifact(ArtifactDTO artifact)
		{
			try
			{
				return System.IO.File.Open(artifact.LocalFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (IOException e)
			{
				// Only missing files or directories get the detailed HTML explanation. Any other
				// IOException skips this block and returns null.
				if (e is DirectoryNotFoundException || e is FileNotFoundException)
				{
					Web.Utils.Log.Debug(string.Format("The artifact '{0}' could not be found at the following location: '{1}'. The following error occurred: {2}", artifact.FileName, artifact.UncFullPath, e));
					throw new FaultException(
						string.Format(
							@"The artifact '{0}' could not be found at the following location: '{1}'.
						<br /><br />This can occur for the following reasons:
						<ul><li>The artifact was manually deleted from the server's workspace.</li>
						<li>Your cleanup policy ran and it cleaned up artifacts on older builds.</li>
						<li>The file was registered as an artifact on a earlier stage of the build and it was then subsequently deleted from the server's workspace. Artifacts can be declared on any stage of the build but these registered artifacts <b>must</b> still be on the server once the build has completed.</li></ul>", artifact.FileName, artifact.UncFullPath));
				}

				return null;
			}
            catch (UnauthorizedAccessException ex)
            {
                // UnauthorizedAccessException does not derive from IOException, so it reaches this
                // clause rather than the IOException one.
                throw new FaultException(HandleArtifactSecurityException(ex, artifact.FileName, artifact.UncFullPath));
            }
            catch (SecurityException ex)
            {
                throw new FaultException(HandleArtifactSecurityException(ex, artifact.FileName, artifact.UncFullPath));
            }
            catch (Exception ex)
			{
				Web.Utils.Log.Debug(string.Format("An error occurred loading the artifact '{0}': {1}", artifact.FileName, ex));

				throw new FaultException(string.Format("An error occurred loading the artifact '{0}'. exception: {1}", artifact.FileName, ex));
			}
		}

		/// <summary>
		/// Has no verb attribute. It streams the artifact as a download named after the artifact's
		/// file, with the MIME type guessed from the file name. On any failure it records the error
		/// through HandleException and redirects to the Artifacts action.
		/// </summary>
		public ActionResult DownloadArtifact(int id, Guid artifactId)
		{
			var artifact = new ArtifactDTO();
			var stream = Stream.Null;

			try
			{
				With<IArtifactService>(x => artifact = x.GetArtifact(id, artifactId));
				stream = TryStreamArtifact(artifact);

				// Turning buffering off lets the file stream straight to the client instead of
				// being held in memory first.
				Response.Buffer = false;
				// The length comes from the stored FileSize, not from the opened stream.
				Response.AddHeader("Content-Length", artifact.FileSize.ToString());

				var mimeType = MimeType.GetByFilename(artifact.FileName);

				return File(stream, mimeType, artifact.FileName);
			}
			catch (Exception ex)
			{
				HandleException(ex);

				return RedirectToAction("Artifacts", new { id });
			}
		}


        /// <summary>
        /// A posted viewType overrides the artifact's own ViewerType. Raw shows the file as plain
        /// text; any other type is rendered by FileViewer, which also supplies the MIME type and
        /// file name, with defaults of text/html and output{artifactId}.html.
        /// </summary>
        [HttpPost]
        public ActionResult ViewArtifactViewerType(int id, Guid artifactId, string viewType)
        {
            var artifact = new ArtifactDTO();
            var stream = Stream.Null;

            string content = null;

            var mimeType = string.Empty;
            var downloadFileName = string.Empty;

            try
            {
                With<IArtifactService>(x => artifact = x.GetArtifact(id, artifactId));
                stream = TryStreamArtifact(artifact);

                // With no viewer type from either source, a fixed message is returned as HTML,
                // although the stream has already been opened.
                if (!string.IsNullOrEmpty(artifact.ViewerType) || !string.IsNullOrEmpty(viewType))
                {
                    // Link to the ViewArtifact action for this artifact, handed to the viewer.
                    var url = Url.Action("ViewArtifact", "builds", new { id, artifactId = artifact.Id });

                    var type = artifact.ViewerType;
                    if (!string.IsNullOrEmpty(viewType))
                    {
                        type = viewType;
                    }

                    // The chosen type is matched against the string stored for Raw in the
                    // ViewerTypes table.
                    if (type == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Raw])
                    {
                        //display as raw
                        var contentDisposition = new ContentDisposition
                        {
                            FileName = string.Format("text{0}.txt", artifactId),
                            Inline = true
                        };

                        // Inline disposition with the name text{artifactId}.txt asks the browser
                        // to display the file rather than save it. The open stream goes to the
                        // FileResult, which writes it later.
                        Response.AppendHeader("Content-Disposition", contentDisposition.ToString());
                        return File(stream, "text/plain");
                    }

                    // GetOutput consumes the stream and sets mimeType and downloadFileName through
                    // its out parameters.
                    content = FileViewer.GetOutput(artifactId, stream, type, url, out mimeType, out downloadFileName);
                }
                else
                {
                    content = "No viewer found for this file type";
                }

                if (string.IsNullOrEmpty(mimeType))
                {
                    mimeType = "text/html";
                }

                if (string.IsNullOrEmpty(downloadFileName))
                {
                    downloadFileName = string.Format("output{0}.html", artifactId);
                }

                var dispositionheader = new ContentDisposition
                {
                    FileName = downloadFileName,
                    Inline = true,
                };

                Response.AppendHeader("Content-Disposition", dispositionheader.ToString());

                return Content(content, mimeType);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true));
            }
            finally
            {
                // The stream is closed only once content exists. In the Raw branch content is
                // still null, so the FileResult keeps its stream open for the response.
                if (content != null && stream != Stream.Null)
                {
                    stream.Close();
                }
            }
        }

		/// <summary>
		/// Serves the artifact inline under its own file name, with the MIME type guessed from that
		/// name, so browsers can display it in place. Failures redirect to the Artifacts action, as
		/// in DownloadArtifact.
		/// </summary>
		[HttpGet]
		public ActionResult ViewArtifact(int id, Guid artifactId)
		{
		    try
			{
				var artifact = new ArtifactDTO();
				With<IArtifactService>(x => artifact = x.GetArtifact(id, artifactId));
				var stream = TryStreamArtifact(artifact);

				var mimeType = MimeType.GetByFilename(artifact.FileName);

				var contentDisposition = new ContentDisposition
				{
					FileName = artifact.FileName,
					Inline = true
				};

				Response.AppendHeader("Content-Disposition", contentDisposition.ToString());

				return File(stream, mimeType);
			}
			catch (Exception ex)
			{
				HandleException(ex);

				return RedirectToAction("Artifacts", new { id });
			}
        }

        /// <summary>
        /// The service returns the new comment. Because no build is passed, the count comes from
        /// the DTO, and CanEdit is then forced true since the poster is the author.
        /// </summary>
        [HttpPost]
        public ActionResult AddComment(int Id, string message)
        {
            try
            {
                var commentDto = new CommentDTO();
                With<IBuildService>(x => commentDto = x.AddBuildComment(Id, message));

                var model = CreateCommentModel(commentDto);
                model.CanEdit = true;
                return Json(model);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true));
            }
        }

        /// <summary>
        /// Rebuilds the model from the updated DTO without a build, so CanEdit stays false and the
        /// edit fields reflect the service's values.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateComment(int id, string commentId, string message)
        {
            try
            {
                var commentDto = new CommentDTO();
                With<IBuildService>(x => commentDto = x.UpdateBuildComment(id, commentId, message));

                var model = CreateCommentModel(commentDto);
                return Json(model);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true));
            }
        }

        /// <summary>
        /// The comment is identified by its hash, and the service's boolean result is returned as
        /// JSON.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteComment(int Id, string hash)
        {
            try
            {
                var success = false;
                With<IBuildService>(x => success = x.DeleteBuildComment(Id, hash));

                return Json(success);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true));
            }
        }

		/// <summary>
		/// A GET that redirects to the build view on success but returns a JSON error object on
		/// failure.
		/// </summary>
		[HttpGet]
		public ActionResult StopBuild(int id)
		{
			try
			{
				With<IBuildService>(x => x.Stop(id));
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true));
			}

			return RedirectToAction("view", new { id });
		}

		/// <summary>
		/// The service returns the build's configuration and whether this was the only build in its
		/// version. The return URL points to that configuration's view using the project slug and
		/// configuration name, and a null config or project yields null route values instead of
		/// throwing.
		/// </summary>
		[HttpPost]
		public ActionResult DeleteBuild(int id, bool decrementVersionCounter)
		{
			try
			{
				(EntityWithProjectDTO config, bool isOnlyBuildInVersion) result = default;
				With<IBuildService>(x => result = x.DeleteBuild(id, decrementVersionCounter));

				var configReturnValues = new
					{
						slug = result.config?.Project?.Slug,
						name = result.config?.Name
					};
				var returnUrl = Url.Action("view", ControllerHelper.GetName<ConfigurationsController>(), configReturnValues);

				var json = new
					{
						success = true,
						returnUrl,
                        configurationName = result.config?.Name,
                        isOnlyBuildInVersion = result.isOnlyBuildInVersion
					};

				return Json(json);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true));
			}
		}

		/// <summary>
		/// Here id is a configuration id, and the JSON reports how many builds the service stopped.
		/// Both responses allow GET.
		/// </summary>
		[HttpPost]
		public ActionResult StopAllBuildsForConfiguration(Guid id, StopAllBuildsActions stopBuildAction,
		                                                  int numberOfBuildsToKeep)
		{
			var numberOfBuildsStopped = 0;

			try
			{
				With<IBuildService>(x => numberOfBuildsStopped = x.StopAllBuildsForConfiguration(id, stopBuildAction, numberOfBuildsToKeep));
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true), JsonRequestBehavior.AllowGet);
			}

			return Json(new { Success = true, NumberOfBuildsStopped = numberOfBuildsStopped }, JsonRequestBehavior.AllowGet);
		}

		//just inject the form variables
		[HttpPost]
		[ValidateInput(false)]
		public ActionResult RequeueBuildWithOptions(string id, Guid configurationId, QueueBuildModel model)
		{
			//get params from form (value, comment)
			//call requeue with params

			if (model == null)
			{
				// A null model means the form data could not be bound, so an AjaxError is returned
				// without calling any service.
				var ajaxError = new AjaxError();
				ajaxError.ErrorMessage = "Data was missing from the queue build request for configuration '" + id + "'";

				return Json(ajaxError);
			}

			var build = new BuildDTO();
			ConfigurationDTO config = null;
			int buildId;

			// The build id arrives as a string, and a non-numeric value produces an AjaxError
			// rather than an exception.
			if (!int.TryParse(id, out buildId))
			{
				var ajaxError = new AjaxError();
				ajaxError.ErrorMessage = "Could not requeue as the build id '" + id + "' is invalid.";

				return Json(ajaxError);
			}

			try
			{
				// The configuration is needed by AddPostedVariable, ValidateVariables and the
				// permission check below. A load failure is returned with its message.
				With<IConfigurationService>(x => config = x.GetConfigurationById(configurationId, false, false, false));
			}
			catch (Exception e)
			{
				var ajaxError = new AjaxError();
				ajaxError.ErrorMessage = $"An error occurred while loading configuration '{configurationId}'.\nDetails: {e.Message}";

				return Json(ajaxError);
			}

			var variables = new Dictionary<string, string>();

			// Scans every posted form key and passes those that start with "Variables[", in any
			// letter case, together with all their values, into the variables dictionary. For
			// example, both "Variables[Foo]" and "variables[Foo]" qualify.
			for (var i = 0; i < Request.Form.Count; i++)
			{
				var key = Request.Form.Keys[i];
				if (key.StartsWith("Variables[", StringComparison.OrdinalIgnoreCase))
				{
					var val = Request.Form.GetValues(i);
					Helpers.AddPostedVariable(config, variables, key, val);
				}
			}

			try
			{
				// Checks the posted values against the configuration's declared variables; a null
				// config passes null.
				ValidateVariables(config?.Variables, variables);

				var skipQueueConditions = model?.SkipQueueConditions ?? false;

				//don't allow the skip build condition variable to be posted through the page unless we have the permission
				if (model.SkipQueueConditions && !HasPermission(config, "Builds.SkipConditions"))
				{
					// Both the model and the local flag are cleared, so ReQueue receives false
					// when the user lacks Builds.SkipConditions on this configuration.
					model.SkipQueueConditions = false;
					skipQueueConditions = false;
				}

				var clientIpAddress = Helpers.GetClientIpAddress();
				// Requeues with the model's priority, comment, repository option and posted
				// variables, then makes the new build's configuration current.
				With<IBuildService>(x =>
					build = x.ReQueue(buildId, clientIpAddress, true, skipQueueConditions, model.IgnoreMissingRepos, model.Priority, model.Comment, variables));
				SetCurrentConfiguration(build);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex, true), JsonRequestBehavior.AllowGet);
			}

			// Returns the identifying fields of the newly queued build.
			return Json(new { BuildId = build.Id, BuildNumber = build.BuildNumber, BuildVersion = build.Version, Configuration = build.Configuration });
		}

		/// <summary>
		/// Requeues with defaults: normal priority, no comment, no variables and no skipped
		/// conditions. An unparseable id flashes an error and returns to the return URL. With
		/// buildRedirect the user goes to the new build; otherwise to the view for the original id.
		/// </summary>
		[HttpGet]
		public ActionResult RequeueBuild(string id, bool buildRedirect = false)
		{
			int buildId;
			if (!int.TryParse(id, out buildId))
			{
				Flash(FlashType.Error, "Could not queue as the build id (" + id + ") is invalid.", true);
				return Redirect(Continua.Web.Helpers.ReturnUrl(Url));
			}

			try
			{
				var clientIpAddress = Helpers.GetClientIpAddress();
				var build = new BuildDTO();
				With<IBuildService>(x =>
					build = x.ReQueue(buildId, clientIpAddress, false, false, false, BuildPriority.Normal, null, null));
				if (buildRedirect)
				{
					return RedirectToAction("View", "builds", new { id = build.Id });
				}
			}
			catch (FaultException<ExpressionFault> e)
			{
				Flash(FlashType.Warning, "Could not queue build as not all conditions were met.\n" + e.Message, true);
			}
			//handle these exceptions - there could be conditions that were not met
			catch (Exception ex)
			{
				HandleException(ex);
			}

			return RedirectToAction("View", new { id });
		}
	}
}
