/*
 * Serves the administration pages for projects and their variables. Page actions load data through
 * IProjectService and render a view, while AJAX actions return JSON. Each service call goes
 * through With with buffered transfer, and the lambda assigns its result to a captured local that
 * is returned once the call completes. When a page action fails, HandleException runs and the view
 * is still rendered with whatever the local held, which is null or empty. When a JSON action
 * fails, it returns the HandleAjaxException result instead. Variable actions act on
 * CurrentProjectId.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Controllers;
using Continua.Web.Models;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class ProjectsController : AdministrationController
    {
        [Breadcrumb("Projects"), Authorize]
        public ActionResult Index()
        {
            RequireThatAnyProjectHasAnyPermission(true, "Projects.Edit");
            // Starting from Empty means a failed service call still renders the view with an empty
            // list instead of a null model.
            PageableEnumeration<Common.Services.DataTransferObjects.ProjectDTO> projects = PageableEnumeration<Common.Services.DataTransferObjects.ProjectDTO>.Empty;

            try
            {
				var paging = Paging.Default;
				// The filter is applied only when the query string has a non-empty value. For
				// example, ?filter=abc sets paging.Filter to "abc", while a missing or empty value
				// leaves the default paging unfiltered.
				string filter = Request.QueryString["filter"];
				if (!string.IsNullOrEmpty(filter))
				{
					paging.Filter = filter;
				}

				With<IProjectService>(x =>
                {
                    projects = x.GetProjectsPaged(paging);
                }, transferMode: TransferMode.Buffered);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            return View(projects);
        }

		[HttpPost, Authorize]
		public ActionResult Index(int page, int pageSize, string sort, string filter)
		{
			RequireThatAnyProjectHasAnyPermission(true, "Projects.View");

			// The grid posts its own page, page size, sort and filter, so paging is built from
			// those values rather than from Paging.Default.
			var paging = new Paging(page, pageSize, sort, filter);

			PageableEnumeration<Common.Services.DataTransferObjects.ProjectDTO> projects = PageableEnumeration<Common.Services.DataTransferObjects.ProjectDTO>.Empty;

			// Return a view model for the projects grid
			try
			{
				With<IProjectService>(s =>
				{
					projects = s.GetProjectsPaged(paging);

				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}

			// Create permission does not depend on the row, so it is checked once here and reused
			// for every project.
			bool createPermissions = HasPermission("Projects.Create");
			return Json(new
			{
				grid =
					projects.Select(p =>
					{
						// Each URL below is set only when its permission holds, and an empty
						// string tells the grid to hide that action. Cloning needs both the global
						// create permission and Administrator on that project.
						bool editPermissions = HasPermission(p, "Projects.Edit");
						bool deletePermissions = HasPermission(p, "Projects.Delete");
						bool adminPermissions = HasPermission(p, "Projects.Administrator");

						return new
						{
							Id = p.Id,
							Name = p.Name,
							Slug = p.Slug,
							Description = p.Description,
							ViewUrl = Url.Action("index", "projects", new { slug = p.Slug.ToLower(), area = "ci" }),
							EditUrl = editPermissions ? Url.Action("start", "projectwizard", new { slug = p.Slug, area = "ci" }) : string.Empty,
							DeleteUrl = deletePermissions ? Url.Action("delete", new { id = p.Id }) : string.Empty,
							CloneUrl = createPermissions && adminPermissions ? Url.Action("cloneproject", "projectwizard", new { slug = p.Slug, area = "ci", id = p.Id }) : string.Empty
						};
					}), total = projects.TotalCount
			});
		}

		[HttpGet, Authorize, ActionName("View")]
		public ActionResult ViewProject(string slug)
		{
			Common.Services.DataTransferObjects.ProjectDTO project = null;

			try
			{
				With<IProjectService>(r =>
				{
					project = r.GetProjectBySlug(slug, true);
				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
			// If the lookup throws, project stays null and the view receives a null model.
			return View(project);
		}


		[HttpGet, Authorize]
		public ActionResult Security(string slug)
		{
			Common.Services.DataTransferObjects.ProjectDTO project = null;

			try
			{
				With<IProjectService>(r =>
				{
					project = r.GetProjectBySlug(slug);
				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
			return View(project);
		}

		[HttpPost, Authorize]
		public ActionResult New(Common.Services.DataTransferObjects.ProjectDTO projectDTO)
		{
			Common.Services.DataTransferObjects.ProjectDTO project = null;

			try
			{
				With<IProjectService>(r =>
				{
					project = r.AddProject(projectDTO);
				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}

			return Json(project);
		}

		[HttpPost]
		public ActionResult Save(Common.Services.DataTransferObjects.ProjectDTO projectDTO)
		{
			Common.Services.DataTransferObjects.ProjectDTO project = null;

			try
			{
				With<IProjectService>(x =>
				{
					project = x.UpdateProject(projectDTO);
				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}

			return Json(project);
		}

		[HttpPost]
		public ActionResult Delete(Guid id)
		{
			Common.Services.DataTransferObjects.ProjectDTO project = null;

			try
			{
				With<IProjectService>(r =>
				{
					// The project is read before deletion so the response can return it. A null
					// result would throw at project.Id, and the catch would return that as an
					// error payload.
					project = r.GetProjectById(id);

					r.DeleteProject(project.Id);
				}, transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				AjaxError error = HandleAjaxException(ex);
				return Json(error);
			}
			return Json(project);
		}

		public ActionResult Variable(Guid id)
		{
			try
			{
				// A missing variable id gives a null variableDTO, and reading its Id in
				// ConvertVariableDTOToModel throws into the catch, which returns error JSON.
				var variableDTO = GetProjectDTO().Variables.FirstOrDefault(y => y.Id == id);

				return Json(ConvertVariableDTOToModel(variableDTO));
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}

		[HttpPost]
		public ActionResult AddVariable(VariableDTO variableDTO)
		{
			try
			{
				With<IVariablesService>(x =>
				{
					// The DTO returned by the service replaces the posted one, so the response
					// reflects what was stored rather than what was sent.
					variableDTO = x.AddVariable(variableDTO, CurrentProjectId);
				}, transferMode: TransferMode.Buffered);

				return Json(ConvertVariableDTOToModel(variableDTO));
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}

		[HttpPost]
		public ActionResult DeleteVariable(Guid id)
		{
			try
			{
				With<IVariablesService>(x => x.DeleteVariable(id, CurrentProjectId), transferMode: TransferMode.Buffered);
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
			// Deletion returns no data, so success is reported as plain true.
			return Json(true);
		}

		[HttpPost]
		public ActionResult UpdateVariable(VariableDTO variableDTO)
		{
			try
			{
				With<IVariablesService>(x =>
				{
					variableDTO = x.UpdateVariable(variableDTO, CurrentProjectId);
				}, transferMode: TransferMode.Buffered);

				return Json(ConvertVariableDTOToModel(variableDTO));
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}

		/// <summary>
		/// Both URLs use the named administration route with the variable's Id, so the client can
		/// fetch or delete that variable later without building URLs itself.
		/// </summary>
		private VariableModel ConvertVariableDTOToModel(VariableDTO variableDTO)
		{
			return new VariableModel(TimeZoneOffsetInfo, variableDTO)
			{
				GetUrl = Url.RouteUrl("Administration_slug_default", new { controller = "projects", action = "variable", id = variableDTO.Id }),
				DeleteUrl = Url.RouteUrl("Administration_slug_default", new { controller = "projects", action = "deletevariable", id = variableDTO.Id })
			};
		}
    }
}
