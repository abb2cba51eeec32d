/*
 * Serves the separate sections of a single build page: full-page or PJAX actions for the timeline,
 * variables and comments tabs, and POST endpoints that return a tab's rendered HTML inside JSON.
 * Each action sets BuildSummaryFetchOptions.FetchType flags to choose which parts of the build
 * IBuildUIService.GetBuildSummaryById fills in, runs that call through With<T>, wraps the result
 * in a BuildSectionModel and renders a partial. Full-page requests also set the current
 * configuration and breadcrumbs. Page errors go to HandleException and AJAX errors to
 * HandleAjaxException. PagedVariables filters, sorts and pages variables in memory through
 * GetFilteredAndSortedVariables.
 */
using Continua.Common.SharedResources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Modules.Builds.Common;
using Continua.Shared;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region View Methods
        // GET: Builds/Timeline/{slug}/{id}
        // GET: /Builds/Timeline/SubContinuaCI%20Component/lastSuccessfulDaily/13
        [HttpGet]
        [ActionName("timeline")]
        [Breadcrumb("", "view")]
        public ActionResult Timeline(string slug, int id)
        {
            // Created with only the time zone offset, so View(model) at the end still has a model
            // to render if the fetch below throws.
            BuildSectionModel model = new BuildSectionModel(TimeZoneOffsetInfo);

            try
            {
                // The call inside the With callback assigns to this captured local, which carries
                // the fetched build out of the lambda.
                var build = new BuildDTO();

                var options = new BuildSummaryFetchOptions();
                // Asks the service for the timeline part of the build summary.
                options.FetchType = BuildSummaryFetchType.TimeLine;

                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;

                // A PJAX request gets only the tab's partial, and returns before the configuration
                // and breadcrumb setup below.
                if (IsPJAXRequest)
                {
                    return PartialView("Partial/_TabTimeline", model);
                }

                // Configuration and breadcrumbs are set only on full page loads. The view crumb is
                // labelled with the build version, and the configuration crumb uses the
                // configuration name as both route id and label.
                SetCurrentConfiguration(build);
                SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, new[] { model.Build.Version }),
                    new BreadcrumbData("configuration", new { slug = slug, id = model?.Build.Configuration.Name }, new[] { model?.Build.Configuration.Name })
                );
            }
            catch (Exception ex)
            {
                // After the exception is handled, control falls through to View(model) with
                // whatever model was assigned: the empty one if the fetch failed, or the populated
                // one if a later step failed.
                HandleException(ex);
            }

            return View(model);
        }

        // GET: Builds/Variables/{slug}/{id}
        // GET: /Builds/Variables/SubContinuaCI%20Component/lastSuccessfulDaily/13
        [HttpGet]
        [ActionName("variables")]
        [Breadcrumb("", "view")]
        public ActionResult Variables(string slug, int id)
        {
            BuildSectionModel model = new BuildSectionModel(TimeZoneOffsetInfo);

            try
            {
                var build = new BuildDTO();

                var options = new BuildSummaryFetchOptions();
                // Asks the service for the build's variables.
                options.FetchType = BuildSummaryFetchType.Variables;

                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;

                if (IsPJAXRequest)
                {
                    return PartialView("Partial/_TabVariables", model);
                }

                // Reads version and configuration straight from the fetched build rather than
                // through model.Build.
                SetCurrentConfiguration(build);
                SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, new[] { build.Version }),
                    new BreadcrumbData("configuration", new { slug = slug, id = build.Configuration.Name }, new[] { build.Configuration.Name })
                );
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return View(model);
        }

        /// <summary>
        /// AJAX paging for the variables grid. It returns one page of rendered rows and the
        /// filtered total, so the client can size its pager. Page is 1-based: page 3 with pageSize
        /// 20 skips 40 variables and takes the next 20.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult PagedVariables(int id, int page, int pageSize, string sort, string filter)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                options.FetchType = BuildSummaryFetchType.Variables;
                BuildDTO build = new BuildDTO();

                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                // If the build or its variable list is null, totalRows stays 0 and the model is
                // built from the build without filtering or paging.
                var variables = build?.Variables?.AsEnumerable();
                var totalRows = 0;
                if (variables != null)
                {
                    var filteredVariables = GetFilteredAndSortedVariables(variables, sort, filter);
                    // The total is counted after filtering and before paging, so it reflects how
                    // many variables match the filter, not the page size.
                    totalRows = filteredVariables.Count;
                    // Overwrites the build's own Variables list with just the requested page, so
                    // the partial renders only those rows.
                    build.Variables = filteredVariables.Skip((page - 1) * pageSize).Take(pageSize).ToList();
                }

                BuildSectionModel model = new BuildSectionModel(TimeZoneOffsetInfo, build);

                var html = RenderPartialViewToString("Partial/_Variables", model);

                return Json(new { result = html, totalRows = totalRows });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Filters, then orders, and returns a materialised list. The sort string is lowercased and
        /// read as a column name plus an optional direction. For example, "Namespace DESC" becomes
        /// "namespace desc": it ends in "desc", so the order is descending, and its first token
        /// "namespace" picks the column.
        /// </summary>
        static IList<VariableDTO> GetFilteredAndSortedVariables(IEnumerable<VariableDTO> variables, string sort, string filter)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                // Keeps a variable when the filter text appears anywhere in its name or its value,
                // ignoring case. For example, "ci" matches a value "CI_Build".
                variables = variables.Where(v => v.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || v.Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            var sortDescending = false;
            var sortColumn = "name";
            if (!string.IsNullOrEmpty(sort))
            {
                sort = sort.ToLower();
                // Checks the end of the whole string, not a separate token. "namedesc" is
                // therefore descending, and its first token "namedesc" matches no case, so it
                // falls to the name sort.
                if (sort.EndsWith("desc"))
                {
                    sortDescending = true;
                }
                // Only the text before the first space is used as the column. Anything after it
                // serves only the "desc" test above.
                sortColumn = sort.Split(' ')[0];
            }

            IEnumerable<VariableDTO> sortedVariables;
            // Column names are matched in lowercase because sort was lowercased above.
            switch (sortColumn)
            {
                case "elementtype":
                    sortedVariables = sortDescending
                        ? variables.OrderByDescending(v => v.ElementType)
                        : variables.OrderBy(v => v.ElementType);
                    break;
                case "namespace":
                    sortedVariables = sortDescending ? variables.OrderByDescending(v => v.Namespace) : variables.OrderBy(v => v.Namespace);
                    break;
                case "updatedduringbuild":
                    sortedVariables = sortDescending ? variables.OrderByDescending(v => v.UpdatedDuringBuild) : variables.OrderBy(v => v.UpdatedDuringBuild);
                    break;
                case "persisted":
                    sortedVariables = sortDescending ? variables.OrderByDescending(v => v.Persisted) : variables.OrderBy(v => v.Persisted);
                    break;
                default:
                    // The default covers an empty sort and any unrecognised column: variables are
                    // ordered by Name using NaturalComparer.
                    var nc = new NaturalComparer();
                    sortedVariables = sortDescending ? variables.OrderByDescending(v => v.Name, nc) : variables.OrderBy(v => v.Name, nc);
                    break;
            }

            // Materialising here means the caller's Count and its Skip/Take run over one list,
            // instead of re-running the deferred filter and sort.
            return sortedVariables.ToList();
        }

        // GET: Builds/Comments/{slug}/{id}
        // GET: /Builds/Comments/SubContinuaCI%20Component/lastSuccessfulDaily/13
        [HttpGet]
        [Breadcrumb("", "view")]
        public ActionResult Comments(string slug, int id)
        {
            BuildSectionModel model = new BuildSectionModel(TimeZoneOffsetInfo);

            try
            {
                var build = new BuildDTO();

                var options = new BuildSummaryFetchOptions();
                // Asks the service for the comment data used by GenerateComments below.
                options.FetchType = BuildSummaryFetchType.Comments;

                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;
                // Resynthesize the comments from the separate issue and comment fields
                model.Comments = GenerateComments(build);

                if (IsPJAXRequest)
                {
                    return PartialView("Partial/_TabComments", model);
                }

                SetCurrentConfiguration(build);
                SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, new[] { model.Build.Version }),
                    new BreadcrumbData("configuration", new { slug = slug, id = model?.Build.Configuration.Name }, new[] { model?.Build.Configuration.Name })
                );
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return View(model);
        }
        #endregion

        #region AJAX Methods

        /// <summary>
        /// POST form of the "view" action, which renders the details tab. Its flags are combined
        /// bitwise so a single service call fills metrics, issues, timeline and unit tests
        /// together. _changesetSummaryPaging is passed as the changeset paging for this call.
        /// </summary>
        [HttpPost]
        [ActionName("view")]
        public ActionResult ViewBuild(int id)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                options.FetchType = BuildSummaryFetchType.Metrics | BuildSummaryFetchType.Issues | BuildSummaryFetchType.TimeLine | BuildSummaryFetchType.UnitTests;

                // Starts as null, unlike the section actions above, so the model gets null if the
                // callback assigns nothing.
                BuildDTO build = null;
                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options, _changesetSummaryPaging);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;
                // Resynthesize the comments from the separate issue and comment fields
                model.Comments = GenerateComments(build);

                // success = true is sent together with the HTML. The failure path instead returns
                // whatever HandleAjaxException produces.
                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabDetails", model) };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Metrics(int id)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                options.FetchType = BuildSummaryFetchType.Metrics;

                BuildDTO build = null;
                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;

                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabMetrics", model) };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Renders the unit test tab for one test type. TotalCount is set to 0 first and replaced
        /// with the fetched count, and both ViewBag values are set before the partial is rendered.
        /// </summary>
        [HttpPost]
        public ActionResult UnitTests(int id, UnitTestType? testType)
        {
            try
            {
                ViewBag.TotalCount = 0;

                if (!testType.HasValue)
                {
                    // A missing testType defaults to UnitTestType.None, so testType.Value below
                    // always has a value.
                    testType = UnitTestType.None;
                }
                ViewBag.TestType = testType;

                var options = new BuildSummaryFetchOptions();
                // Metrics are fetched along with the unit tests for this tab.
                options.FetchType = BuildSummaryFetchType.UnitTests | BuildSummaryFetchType.Metrics;
                options.UnitTestViewType = testType.Value;

                BuildDTO build = null;
                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;

                // Reads the total from the fetched unit test data. An exception here is turned
                // into the JSON error response by the catch.
                ViewBag.TotalCount = build.UnitTests.TotalCount;

                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabUnitTests", model) };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Artifacts(int id)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                // None fetches only the basic build summary, since artifacts come from a separate
                // service.
                options.FetchType = BuildSummaryFetchType.None;

                BuildDTO build = new BuildDTO();
                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                // Starts as PageableEnumeration.Empty, so the model has a pageable value even if
                // the callback assigns nothing.
                PageableEnumeration<ArtifactDTO> artifacts = PageableEnumeration<ArtifactDTO>.Empty;
                With<IArtifactService>(x =>
                {
                    // Uses the Id of the fetched build, not the request id, and the default
                    // paging.
                    artifacts = x.GetArtifactsForBuild(build.Id, Paging.Default);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build, artifacts);
                model.ShowStageWarnings = ShowStageWarnings;

                // Sends the artifact total along with the HTML for the client.
                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabArtifacts", model), count = model.Artifacts.TotalCount };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Changes(int id)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                // Only the basic summary is needed. Changesets are requested through the paging
                // argument below.
                options.FetchType = BuildSummaryFetchType.None;

                BuildDTO build = new BuildDTO();
                With<IBuildUIService>(x =>
                {
                    // Passes Paging.Default as the changeset paging, unlike ViewBuild, which
                    // passes _changesetSummaryPaging.
                    build = x.GetBuildSummaryById(id, options, Paging.Default);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;

                // The count comes from build.ChangesetCount, not from the number of changesets
                // rendered in the page.
                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabChanges", model), count = build.ChangesetCount };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Reports(int id)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                // Asks the service for the build's reports.
                options.FetchType = BuildSummaryFetchType.Reports;

                BuildDTO build = new BuildDTO();
                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });


                var model = new BuildSectionModel(TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = ShowStageWarnings;

                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabReports", model) };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Issues(int id)
        {
            try
            {
                var options = new BuildSummaryFetchOptions();
                // The summary is fetched without issue data, because issues are loaded separately
                // below.
                options.FetchType = BuildSummaryFetchType.None;

                BuildDTO build = new BuildDTO();
                With<IBuildUIService>(x =>
                {
                    build = x.GetBuildSummaryById(id, options);
                });

                IEnumerable<IssueDTO> issues = null;
                With<IBuildService>(x =>
                {
                    // Issues come from IBuildService using the request id, and are passed to the
                    // model constructor overload that takes them.
                    issues = x.GetIssuesForBuild(id);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build, issues);
                model.ShowStageWarnings = ShowStageWarnings;

                var result = new { success = true, result = RenderPartialViewToString("Partial/_TabIssues", model) };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }
        #endregion
    }
}
