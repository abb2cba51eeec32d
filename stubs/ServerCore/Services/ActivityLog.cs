// Stand-in for the server core: the activity stream that the in-memory services add to as their data changes.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	internal class ActivityLog
	{
		private readonly Table<ActivityDTO> _activities;

		public ActivityLog(DataStore store)
		{
			_activities = store.Table<ActivityDTO>();
		}

		public void Add(EntityDTO entity, string message)
		{
			var caller = ServiceHelpers.CallerName;
			var activity = new ActivityDTO
			{
				Id = Guid.NewGuid(),
				Date = DateTime.UtcNow,
				Entity = entity,
				User = caller == null ? null : new EntityDTO { Name = caller },
				Message = message
			};
			_activities.Save(activity.Id, activity);
		}

		/// <summary>
		/// The activities about the entity (all when none is given), newest first.
		/// </summary>
		public IEnumerable<ActivityDTO> For(Guid? entityId)
		{
			return _activities.Where(a => entityId == null || (a.Entity != null && a.Entity.Id == entityId)).OrderByDescending(a => a.Date).ToList();
		}
	}
}
