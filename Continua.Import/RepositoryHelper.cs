using System;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Import
{
	/// <summary>
	/// Saves repositories. Each method logs its own errors and returns null when the server refused.
	/// </summary>
	public class RepositoryHelper : ContinuaImport
	{
		public RepositoryHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
		}

		public RepositoryDTO SaveRepository(RepositoryDTO repository)
		{
			try
			{
				RepositoryDTO saved = null;
				With<IRepositoryService>(x => saved = x.AddRepository(repository));

				Log.WriteLine("Created repository '{0}' of type '{1}'.", saved.Name, saved.PlugIn == null ? "" : saved.PlugIn.Name);
				return saved;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create repository '{0}'. The following error occurred: {1}", repository.Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Makes the repository available to the whole project, or to every project when projectId is
		/// null.
		/// </summary>
		public RepositoryDTO UpdateRepositoryScope(RepositoryDTO repository, Guid? projectId)
		{
			try
			{
				RepositoryDTO updated = null;
				With<IRepositoryService>(x => updated = x.UpdateRepositoryScope(repository.Id, projectId, null));
				return updated;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to change the scope of repository '{0}'. The following error occurred: {1}", repository.Name, ex.Message);
				return null;
			}
		}
	}
}
