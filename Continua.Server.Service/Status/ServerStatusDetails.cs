namespace Continua.Status
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Continua.Common.Services.DataTransferObjects;
	using Continua.Common.Status;
	using Continua.Shared.Logging;

	/// <summary>
	/// The steps of the server's start-up and its current status; each record lasts until the next one.
	/// </summary>
	public static class ServerStatusDetails
	{
		private static readonly List<ServerStatusRecordDTO> _records = new List<ServerStatusRecordDTO>();

		public static ServerStatus Status { get; private set; }

		public static string ErrorMessage { get; private set; }

		public static void Record(ServerStatus status, string message)
		{
			lock (_records)
			{
				var now = DateTime.UtcNow;
				var last = _records.LastOrDefault();
				if (last != null)
				{
					last.Duration = now - last.StartTime;
				}
				_records.Add(new ServerStatusRecordDTO { StartTime = now, Status = status, Message = message });
				Status = status;
				ErrorMessage = status == ServerStatus.Error ? message : null;
			}

			if (status == ServerStatus.Error)
			{
				Log.Write.Error("Status", message);
			}
			else
			{
				Log.Write.Debug("Status", message);
			}
		}

		public static List<ServerStatusRecordDTO> GetRecords()
		{
			lock (_records)
			{
				return _records.Select(r => new ServerStatusRecordDTO { StartTime = r.StartTime, Duration = r.Duration, Status = r.Status, Message = r.Message }).ToList();
			}
		}

		/// <summary>
		/// Starts a new list of records, keeping the one being made.
		/// </summary>
		public static void Reset()
		{
			lock (_records)
			{
				_records.RemoveRange(0, Math.Max(0, _records.Count - 1));
			}
		}
	}
}
