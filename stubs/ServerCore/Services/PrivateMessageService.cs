// Stand-in for the server core: the private message service, answering from the messages kept in memory, which the
// server's own Private Message publisher puts there, and from the users' Private Message notification preferences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Continua.Common.Enums;
using Continua.Common.PrivateMessages;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	public class PrivateMessageService : IPrivateMessageService
	{
		private readonly Table<Inbox> _inboxes;
		private readonly IMembershipService _membership;

		public PrivateMessageService(IDatabaseFactory databaseFactory, IMembershipService membership)
		{
			_inboxes = databaseFactory.Store.Table<Inbox>();
			_membership = membership;
		}

		public PageableEnumeration<PrivateMessageDTO> GetUnreadPrivateMessagesForUser(Guid userId, Paging paging)
		{
			return PageBySent(GetMessages(userId).Where(m => !m.Viewed), paging);
		}

		public PageableEnumeration<PrivateMessageDTO> GetPrivateMessagesForUser(Guid userId, Paging paging)
		{
			return PageBySent(GetMessages(userId), paging);
		}

		public PrivateMessageDTO GetPrivateMessageById(Guid id)
		{
			return ServiceHelpers.Require(_inboxes.All().SelectMany(i => i.Messages.ToList()).FirstOrDefault(m => m.Id == id), "private message", id);
		}

		public void MarkPrivateMessagesAsRead(Guid userId, IEnumerable<Guid> messageIds)
		{
			var ids = new HashSet<Guid>(messageIds ?? new Guid[0]);
			foreach (var message in GetMessages(userId).Where(m => ids.Contains(m.Id)))
			{
				message.Viewed = true;
			}
		}

		public void DeletePrivateMessages(Guid userId, IEnumerable<Guid> messageIds)
		{
			var ids = new HashSet<Guid>(messageIds ?? new Guid[0]);
			var inbox = GetInbox(userId);
			lock (inbox)
			{
				inbox.Messages.RemoveAll(m => ids.Contains(m.Id));
			}
		}

		/// <summary>
		/// Kept as the user's Private Message notification preferences, which the Private Messages page shows.
		/// </summary>
		public bool SavePrivateMessagePreferencesForUser(Guid userId, int expiryCount, MessageExpiryUnitType expiryUnitType, int maximumCount)
		{
			if (expiryCount < 0 || maximumCount < 0)
			{
				throw ServiceHelpers.Invalid("The expiry and the maximum number of messages can't be negative.");
			}
			SavePreferences(userId, new List<PlugInPropertyDTO>
			{
				new PlugInPropertyDTO("ExpiryCount", expiryCount.ToString(CultureInfo.InvariantCulture)),
				new PlugInPropertyDTO("ExpiryUnitType", expiryUnitType.ToString()),
				new PlugInPropertyDTO("MaximumCount", maximumCount.ToString(CultureInfo.InvariantCulture))
			});
			return true;
		}

		public bool ResetPrivateMessagePreferencesForUser(Guid userId)
		{
			SavePreferences(userId, null);
			return true;
		}

		/// <summary>
		/// Puts a message from the server into the user's inbox (the Private Message publisher's sender calls this).
		/// </summary>
		internal void Deliver(string userName, string subject, string message, PrivateMessageType type)
		{
			var inbox = GetInbox(_membership.GetUserByUserName(userName).Id);
			lock (inbox)
			{
				inbox.Messages.Add(new PrivateMessageDTO { Id = Guid.NewGuid(), Subject = subject, Message = message, Sent = DateTime.UtcNow, Type = type });
			}
		}

		/// <summary>
		/// Sets the user's Private Message preferences, or removes them (null), leaving their other preferences as they are.
		/// </summary>
		private void SavePreferences(Guid userId, List<PlugInPropertyDTO> properties)
		{
			var preferences = _membership.GetUserNotificationPreferences(_membership.GetUserById(userId).UserName).ToDictionary(p => p.Name, p => p.Properties);
			preferences.Remove(PrivateMessageNotificationPlugIn.Name);
			if (properties != null)
			{
				preferences.Add(PrivateMessageNotificationPlugIn.Name, properties);
			}
			_membership.UpdateUserNotificationPreferences(userId, preferences);
		}

		private Inbox GetInbox(Guid userId)
		{
			_membership.GetUserById(userId);
			lock (_inboxes)
			{
				var inbox = _inboxes.Get(userId);
				if (inbox == null)
				{
					_inboxes.Save(userId, inbox = new Inbox());
				}
				return inbox;
			}
		}

		/// <summary>
		/// The user's messages, those that their preferences no longer keep removed first: the ones older than the
		/// expiry, then the oldest past the maximum number (0 or a value that is not a number sets no limit).
		/// </summary>
		private List<PrivateMessageDTO> GetMessages(Guid userId)
		{
			var inbox = GetInbox(userId);
			var preferences = NotificationService.ToDictionary(_membership.GetUserNotificationPlugInPreferences(userId, PrivateMessageNotificationPlugIn.Name).Properties);
			string Value(string name) => preferences.TryGetValue(name, out var value) ? value : null;
			lock (inbox)
			{
				if (int.TryParse(Value("ExpiryCount"), out var expiryCount) && expiryCount > 0)
				{
					Enum.TryParse(Value("ExpiryUnitType"), out MessageExpiryUnitType unit);
					var oldest = unit == MessageExpiryUnitType.Months ? DateTime.UtcNow.AddMonths(-expiryCount) : DateTime.UtcNow.AddDays(-expiryCount * (unit == MessageExpiryUnitType.Weeks ? 7 : 1));
					inbox.Messages.RemoveAll(m => m.Sent < oldest);
				}
				if (int.TryParse(Value("MaximumCount"), out var maximumCount) && maximumCount > 0)
				{
					foreach (var message in inbox.Messages.OrderByDescending(m => m.Sent).Skip(maximumCount).ToList())
					{
						inbox.Messages.Remove(message);
					}
				}
				return inbox.Messages.ToList();
			}
		}

		private static PageableEnumeration<PrivateMessageDTO> PageBySent(IEnumerable<PrivateMessageDTO> messages, Paging paging)
		{
			paging = paging ?? Paging.Default;
			var all = messages.OrderByDescending(m => m.Sent).ToList();
			return new PageableEnumeration<PrivateMessageDTO>(paging.IsPaged ? all.Skip(paging.SkipCount).Take(paging.PageSize) : all, all.Count, paging);
		}

		/// <summary>
		/// A user's messages.
		/// </summary>
		private class Inbox
		{
			public List<PrivateMessageDTO> Messages { get; } = new List<PrivateMessageDTO>();
		}
	}
}
