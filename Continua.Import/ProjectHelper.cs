/*
 * Finds a project by name or creates it, through one project service proxy opened by the base
 * class for the duration of the lambda. Either way it records which happened in the log and as a
 * heading in the HTML report, and any service error reaches the caller.
 */
using System;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;

namespace Continua.Import
{
	public class ProjectHelper : ContinuaImport
	{
		public ProjectHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
		}

		/// <summary>
		/// Returns the project with this name, ignoring case, or creates it. Errors are thrown to the
		/// caller.
		/// </summary>
		public ProjectDTO CreateOrGetProject(string name, string description)
		{
			ProjectDTO project = null;

			With<IProjectService>(x =>
			{
				// Only projects that are not archived are searched, and the name match ignores
				// case, so 'Web' reuses an existing 'WEB'; if several match, the first one listed
				// is used.
				var existing = x.GetAllNotArchivedProjectsAsSecurableEntities()
					.FirstOrDefault(y => string.Equals(y.Name, name, StringComparison.OrdinalIgnoreCase));

				if (existing != null)
				{
					// The matched entry supplies only its id here; the project returned is the one
					// GetProjectById loads for that id.
					project = x.GetProjectById(existing.Id);
					Log.WriteLine("Using the existing project '{0}'.", project.Name);
					HtmlWriter.WriteLine("<h1>{0} - Existing Project Used</h1>", project.Name);
				}
				else
				{
					project = x.AddProject(new ProjectDTO(name, description));
					Log.WriteLine("Created new project '{0}'.", project.Name);
					HtmlWriter.WriteLine("<h1>{0} - Project Created</h1>", project.Name);
				}
			});

			return project;
		}
	}
}
