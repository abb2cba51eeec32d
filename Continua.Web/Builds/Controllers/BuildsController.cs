/*
 * Serves the build summary pages. Most actions fetch one build through IBuildUIService, using
 * fetch options that choose which sections to load, and wrap it in a BuildSectionModel. PJAX
 * requests get just the tab partial. Full requests also set the current configuration and the
 * two-level breadcrumb before rendering the whole view. On an exception, HandleException is called
 * and the default empty model is rendered instead. ReportPage streams a report file, or a page
 * beside it, from disk. It keeps page paths inside the report's directory and turns a missing file
 * or denied access into a small HTML page made of GenerateReportErrorHeader plus a body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Web.Mvc;
using System.Security;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Shared.Exceptions;
using Continua.Shared;
using Continua.Shared.Configuration;
using Continua.Web.Builds.Enums;
using Continua.Web.Builds.Models;
using Continua.Shared.WCF.Client;
using Continua.Shared.Constants;
using Continua.Common.Expressions;

namespace Continua.Web.Builds.Controllers
{
	public partial class BuildsController : BuildsModuleController
	{
		private const int _maxLogMessageBatchSize = 100;
		/// <summary>
		/// {0} is the report name and {1} the expanded file path. ReportPage appends this after the
		/// shared error header when the file or its directory is missing.
		/// </summary>
		private const string _reportCouldNotBeFoundHtmlFormat = @"<html><body>The report '{0}' could not be found at the following location: '{1}'.
																<br /><br />This can occur for the following reasons:
																<ul><li>The filename or pathname is incorrect.</li>
																<li>The build is currently running and the report has yet to be generated. If this is the case, refresh the report once the build has completed.</li>
																<li>The report was not copied from the Agent to the Server. If this is the case, please review the workspace rules in the Stage editor on this configuration.</li></ul></body></html>";

		/// <summary>
		/// Forwards slug and id unchanged to the configurations controller's view action.
		/// </summary>
		[HttpGet, Breadcrumb("{0}")]
		public ActionResult Configuration(string slug, string id)
		{
			return RedirectToAction("view", "configurations", new {slug, id});
		}

		#region build summary views
		/// <summary>
		/// Loads details, stages and changesets together, so the first tab can be drawn from one
		/// call.
		/// </summary>
		[HttpGet, ActionName("view"), Breadcrumb("{0}", "configuration")]
		public ActionResult ViewBuild(string slug, int id)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			try
			{
				BuildDTO build = null;
				var fetchOptions = new BuildSummaryFetchOptions
				{
					FetchType = BuildSummaryFetchType.Details | BuildSummaryFetchType.Stage | BuildSummaryFetchType.ChangeSet
				};
				// The inner try means a failed fetch leaves build null and takes the error path
				// below, rather than skipping to the outer catch.
				try
				{
					With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions, _changesetSummaryPaging); });					
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
				// With no build, a full page still tries to show breadcrumbs. It looks up the
				// configuration by build id and labels the page "Build View Error".
				if (build == null)
				{
					if (!IsPJAXRequest)
					{
						ConfigurationDTO configuration = null;
						// A failure here is ignored, so the breadcrumb is simply left unset.
						try
						{
							With<IBuildService>(x => { configuration = x.GetConfigurationByBuildId(id); });
						}
						catch
						{
						}
						if (configuration != null)
						{
							_currentConfiguration = configuration;
							SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, "Build View Error"),
								new BreadcrumbData("configuration", new { slug, id = configuration.Name }, configuration.Name));
						}
					}
					// Returns the empty model created at the top, not a build model.
					return View(model);
				}

				model = new BuildSectionModel(TimeZoneOffsetInfo, build);
				model.ShowStageWarnings = ShowStageWarnings;
				model.Comments = GenerateComments(build);

				// PJAX tab switches return before SetCurrentConfiguration and the breadcrumbs,
				// which only the full layout uses.
				if (IsPJAXRequest)
					return PartialView("Partial/_TabDetails", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));
			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		[HttpGet, Breadcrumb("Metrics", "view")]
		public ActionResult Metrics(string slug, int id)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			try
			{
				BuildDTO build = null;
				// Summary is enough for the metrics tab, so no stage, changeset or test data is
				// requested.
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Summary };
				With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });
				model = new BuildSectionModel(TimeZoneOffsetInfo, build);
				model.ShowStageWarnings = ShowStageWarnings;
				if (IsPJAXRequest)
					return PartialView("Partial/_TabMetrics", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));
			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		[HttpGet, Breadcrumb("", "view")]
		public ActionResult UnitTests(string slug, int id, UnitTestType? testType)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			// Gives the view a count even when the fetch below fails and the catch renders the
			// empty model.
			ViewBag.TotalCount = 0; // set a default

			try
			{
				// With no type requested, the tab opens on New when the build has new failed unit
				// tests, otherwise on All.
				if (!testType.HasValue)
					With<IBuildUIService>(x =>
					{
						bool hasNewUnitTest = x.BuildHasNewFailedUnitTests(id);
						testType = hasNewUnitTest ? UnitTestType.New : UnitTestType.All;
					});
				ViewBag.TestType = testType;

				var fetchOptions = new BuildSummaryFetchOptions();
				fetchOptions.FetchType = BuildSummaryFetchType.UnitTests;
				// testType has a value here, either from the request or from the block above.
				fetchOptions.UnitTestViewType = testType.Value;

				BuildDTO build = null;
				With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

				model = new BuildSectionModel(TimeZoneOffsetInfo, build);
				model.ShowStageWarnings = ShowStageWarnings;
				ViewBag.TotalCount = build.UnitTests.TotalCount;

				if (IsPJAXRequest)
					return PartialView("Partial/_TabUnitTests", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));

			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		[HttpGet, Breadcrumb("", "view")]
		public ActionResult Artifacts(string slug, int id)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			try
			{
				// The fetch type is None because artifacts come from a separate service call.
				BuildDTO build = new BuildDTO();
				var artifacts = PageableEnumeration<ArtifactDTO>.Empty;
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };

				With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

				// Uses the Id of the fetched build, so this call must run after the summary call.
				With<IArtifactService>(x => { artifacts = x.GetArtifactsForBuild(build.Id, Paging.Default); });

				model = new BuildSectionModel(TimeZoneOffsetInfo, build, artifacts);
				model.ShowStageWarnings = ShowStageWarnings;
				if (IsPJAXRequest)
					return PartialView("Partial/_TabArtifacts", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));
			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		[HttpGet, Breadcrumb("", "view")]
		public ActionResult Changes(string slug, int id)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			try
			{
				BuildDTO build = new BuildDTO();// get default build in case the call below fails.
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };
				// FetchType None with Paging.Default as the third argument, the same position
				// ViewBuild uses for its changeset paging.
				With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions, Paging.Default); });

				model = new BuildSectionModel(TimeZoneOffsetInfo, build);
				model.ShowStageWarnings = ShowStageWarnings;
				if (IsPJAXRequest)
					return PartialView("Partial/_TabChanges", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));
			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		[HttpGet, Breadcrumb("", "view")]
		public ActionResult Reports(string slug, int id)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			try
			{
				BuildDTO build = new BuildDTO(); // get default build in case the call below fails.
				// Only report data is fetched. The report files themselves are served by
				// ReportPage.
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Reports };
				With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

				model = new BuildSectionModel(TimeZoneOffsetInfo, build);
				model.ShowStageWarnings = ShowStageWarnings;
				if (IsPJAXRequest)
					return PartialView("Partial/_TabReports", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));
			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		/// <summary>
		/// Always returns either the file or an HTML page, including on failure, so the report
		/// frame shows a message rather than an error response.
		/// </summary>
		[HttpGet]
		public ActionResult ReportPage(string slug, int id, string reportName, string page)
		{
			string reportFilePath = String.Empty;
			try
			{
				// The service turns the build id and report name into a full path on disk.
				With<IBuildUIService>(x => { reportFilePath = x.GetExpandedReportFilePath(id, reportName); });

				// An empty or blank path means the report could not be resolved, so a generic
				// message is returned and no file is touched.
				if (String.IsNullOrWhiteSpace(reportFilePath))
				{
					Web.Utils.Log.Debug("An error occurred loading the report '" + reportName + "': reportFilePath: '" + (reportFilePath ?? "(null)") + "'");
					var content = GenerateReportErrorHeader();
					content += "<body>An error occurred loading the report '" + reportName + "'.</body></html>";

					return Content(content, "text/html");
				}
				try
				{
					// A null page serves the report file itself. Otherwise the page is resolved
					// inside the report's directory, and an escape attempt raises
					// FileNotFoundException.
					var directoryLocation = page == null ? reportFilePath : GetReportPagePath(reportFilePath, page);
					// Opened read-only and shareable for reading, so concurrent viewers do not
					// block each other.
					var fileStream = System.IO.File.Open(directoryLocation, FileMode.Open, FileAccess.Read, FileShare.Read);

					var displayFilename = string.Empty;
					// displayFilename is derived from reportFilePath, so the MIME type and
					// download name follow the main report even when a page is served.
					reportFilePath.SplitOnLastMatch(System.IO.Path.DirectorySeparatorChar.ToString(), ref displayFilename);
					string contentType = MimeType.GetByFilename(displayFilename);

					// Inline asks the browser to display the file rather than save it.
					var contentDisposition = new ContentDisposition { FileName = displayFilename, Inline = true };
					Response.AppendHeader("Content-Disposition", contentDisposition.ToString());

					return File(fileStream, contentType);
				}
				catch (IOException ex)
				{
					// Only missing files or directories get the explanatory page. This includes
					// pages rejected by GetReportPagePath. Other IO errors are rethrown to the
					// outer catch.
					if (ex is DirectoryNotFoundException || ex is FileNotFoundException)
					{
						Web.Utils.Log.Debug(string.Format(
							"The report '{0}' could not be found at the following location: '{1}'. The following error occurred: {2}",
							reportName, reportFilePath, ex));

						var content = GenerateReportErrorHeader();
						content += string.Format(_reportCouldNotBeFoundHtmlFormat, reportName, reportFilePath);

						return Content(content, "text/html");
					}
					else
						throw;
				}
			}
			catch (Exception ex)
			{
				// The access-rights page is only shown once a path is known, since it names that
				// location.
				if (!String.IsNullOrEmpty(reportFilePath))
				{
					if (ex is UnauthorizedAccessException || ex is SecurityException)
					{
						return Content(HandleReportSecurityException(ex, reportName, reportFilePath), "text/html");
					}
				}
				Web.Utils.Log.Debug(string.Format("An error occurred loading the report '{0}': {1}", reportName, ex));
				var content = GenerateReportErrorHeader();
				// The generic fallback shows the exception message inside the report frame.
				content += "<body><div style=\"color: red\">An error occurred loading the report '" + reportName + "'. exception: " + ex.Message + "</div></body></html>";

				return Content(content, "text/html");
			}
		}

		/// <summary>
		/// Example: with report C:\r\index.html and page sub\a.html, the directory becomes C:\r\
		/// and the result is C:\r\sub\a.html. With page ..\r2\x.html the result is C:\r2\x.html,
		/// which does not start with C:\r\ and is rejected. The separator is appended so that C:\r2
		/// cannot match the prefix C:\r. The comparison ignores case.
		/// </summary>
		private static string GetReportPagePath(string reportFilePath, string page)
		{
			var reportDirectory = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(reportFilePath));
			if (!reportDirectory.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				reportDirectory += System.IO.Path.DirectorySeparatorChar;

			var pagePath = System.IO.Path.GetFullPath(reportDirectory + page);
			if (!pagePath.StartsWith(reportDirectory, StringComparison.OrdinalIgnoreCase))
				throw new FileNotFoundException("The report page could not be found.", page);

			return pagePath;
		}

		/// <summary>
		/// Logs the failure at debug level and returns an HTML fragment with no header or body
		/// tags, unlike the report version below.
		/// </summary>
		private static string HandleArtifactSecurityException(Exception ex, string artifactName, string artifactLocation)
		{
			Web.Utils.Log.Debug(string.Format(
				"The current anonymous user does not have access to the artifact '{0}' located at: '{1}'. The following error occurred: {2}",
				artifactName, artifactLocation, ex));

			return String.Format(@"The current IIS anonymous user does not have access to the artifact '{0}' located in: '{1}'.
					<br /><br />All artifacts are accessed by the Continua UI using the IIS anonymous user. Access must be granted in different ways depending on which version of IIS Continua is running under.
					<ul>
					<li><b>IIS 8 & 7.5:</b> The IIS App Pool that Continua is running under must be granted read access to your Datashare folder. The app pool user can be accessed using 'IIS AppPool\&lt;AppPoolName&gt;'. By default, Continua is configured to use the 'ContinuaCI' App Pool.</li>
					<li><b>IIS 7:</b> The 'IUSR' local user must be granted read access to your Datashare folder.</li>
					<li><b>IIS 6:</b> The 'ASPNET' local user must be granted read access to your Datashare folder.</li>
					</ul>", artifactName, artifactLocation);
		}

		/// <summary>
		/// Returns a complete page: the shared header followed by a body that explains which local
		/// user needs read access for each IIS version.
		/// </summary>
		private static string HandleReportSecurityException(Exception ex, string reportName, string reportLocation)
		{
			Web.Utils.Log.Debug(string.Format(
				"The current anonymous user does not have access to the report '{0}' located at: '{1}'. The following error occurred: {2}",
				reportName, reportLocation, ex));

			return GenerateReportErrorHeader() + String.Format(@"<body>The current IIS anonymous user does not have access to the report '{0}' located in: '{1}'.
					<br /><br />All reports that are shown in Continua are accessed using the IIS anonymous user. Access must be granted in different ways depending on which version of IIS Continua is running under. Note that these users belong to the local machine, not the domain.
					<ul>
					<li><b>IIS 8 & 7.5:</b> The IIS App Pool that Continua is running under must be granted read access for all report folders. The app pool user can be accessed using 'IIS AppPool\&lt;AppPoolName&gt;'. By default, Continua is configured to use the 'ContinuaCI' App Pool.</li>
					<li><b>IIS 7:</b> The 'IUSR' local user must be granted read access for all report folders.</li>
					<li><b>IIS 6:</b> The 'ASPNET' local Directory user must be granted read access for all report folders.</li>
					</ul>
					</body>
					</html>", reportName, reportLocation);
		}

		/// <summary>
		/// Opens the html element and supplies a styled head, but leaves the body and the closing
		/// tags to the caller, which appends them.
		/// </summary>
		private static string GenerateReportErrorHeader()
		{
			return @"<html>    
						<head>
							<style>
								body
								{
									margin: 1em;
									padding: 1em;
									color: #2D2D2D;
									/*background-color: #F3F3F3;*/
									font-family: Frutiger, 'Frutiger Linotype' , Univers, Calibri, 'Gill Sans' , 'Gill Sans MT' , 'Myriad Pro' , Myriad, 'DejaVu Sans Condensed' , 'Liberation Sans' , 'Nimbus Sans L' , Tahoma, Geneva, 'Helvetica Neue' , Helvetica, Arial, sans-serif;
									font-size: 13px;
								}
							</style>
						</head>
				";
		}

		/// <summary>
		/// The build summary is fetched without sections. Issues come from IBuildService, keyed by
		/// the route id rather than the fetched build's Id.
		/// </summary>
		[HttpGet, Breadcrumb("", "view")]
		public ActionResult Issues(string slug, int id)
		{
			var model = new BuildSectionModel(TimeZoneOffsetInfo);
			try
			{
				BuildDTO build = new BuildDTO();
                IEnumerable<IssueDTO> issues = null;
				var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };

				With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                // If the issue call fails, the outer catch renders the empty model, even when the
                // summary call succeeded.
                With<IBuildService>(x => { issues = x.GetIssuesForBuild(id); });

				model = new BuildSectionModel(TimeZoneOffsetInfo, build, issues);
				model.ShowStageWarnings = ShowStageWarnings;
				if (IsPJAXRequest)
					return PartialView("Partial/_TabIssues", model);

				SetCurrentConfiguration(build);
				SetBreadcrumbData(new BreadcrumbData("view", new { slug, id }, model.Build.Version),
					new BreadcrumbData("configuration", new { slug, id = model.Build.Configuration.Name }, model.Build.Configuration.Name));
			}
			catch (Exception e)
			{
				HandleException(e);
			}

			return View(model);
		}

		

		#endregion
	}
}
