namespace Continua.Server.Services
{
	using Continua.Common.Services.Contracts;
	using Continua.Common.Services.DataTransferObjects;
	using Continua.Common.Status;
	using Continua.Shared.Data;
	using Continua.Shared.Logging;
	using Continua.Status;

	/// <summary>
	/// Tells the web front end how far the server has got. The server records Online once it has
	/// started; the web front end records Running once it has found an administrator.
	/// </summary>
	public class ServerStatusService : IServerStatusService
	{
		private readonly IMembershipService _membership;
		private readonly IDatabaseFactory _databaseFactory;
		private readonly ILogger _log;

		public ServerStatusService(IMembershipService membership, IDatabaseFactory databaseFactory, ILogger log)
		{
			_membership = membership;
			_databaseFactory = databaseFactory;
			_log = log;
		}

		/// <summary>
		/// Called as the service starts: the records of an earlier start are dropped.
		/// </summary>
		public static void InitialiseService()
		{
			ServerStatusDetails.Reset();
		}

		public ServerStatusDetailsDTO GetServerStatusInfo()
		{
			return new ServerStatusDetailsDTO(GetServerStatus(), ServerStatusDetails.ErrorMessage, _membership.GetAuthMode(), ServerStatusDetails.GetRecords());
		}

		public ServerStatus GetServerStatus()
		{
			return ServerStatusDetails.Status;
		}

		public void Record(ServerStatus status, string message)
		{
			ServerStatusDetails.Record(status, message);
		}

		/// <summary>
		/// The notifications link to the web front end's pages at the address it registers.
		/// </summary>
		public void RegisterWebHostAndPort(string hostAndPort)
		{
			_databaseFactory.Store.Builds.WebUrl = hostAndPort;
			_log.Information("Web", "Web front end registered at {0}.", hostAndPort);
		}

		public void LogDebug(string message)
		{
			_log.Debug("Web", message);
		}
	}
}
