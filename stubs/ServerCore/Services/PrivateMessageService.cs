// Stand-in for the server core: the private message service, answering from the messages and preferences kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Enums;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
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
			return PageBySent(GetInbox(userId).Messages.Where(m => !m.Viewed), paging);
		}

		public PageableEnumeration<PrivateMessageDTO> GetPrivateMessagesForUser(Guid userId, Paging paging)
		{
			return PageBySent(GetInbox(userId).Messages, paging);
		}

		public PrivateMessageDTO GetPrivateMessageById(Guid id)
		{
			return ServiceHelpers.Require(_inboxes.All().SelectMany(i => i.Messages).FirstOrDefault(m => m.Id == id), "private message", id);
		}

		public void MarkPrivateMessagesAsRead(Guid userId, IEnumerable<Guid> messageIds)
		{
			var ids = new HashSet<Guid>(messageIds ?? new Guid[0]);
			foreach (var message in GetInbox(userId).Messages.Where(m => ids.Contains(m.Id)))
			{
				message.Viewed = true;
			}
		}

		public void DeletePrivateMessages(Guid userId, IEnumerable<Guid> messageIds)
		{
			var ids = new HashSet<Guid>(messageIds ?? new Guid[0]);
			GetInbox(userId).Messages.RemoveAll(m => ids.Contains(m.Id));
		}

		public bool SavePrivateMessagePreferencesForUser(Guid userId, int expiryCount, MessageExpiryUnitType expiryUnitType, int maximumCount)
		{
			if (expiryCount < 0 || maximumCount < 0)
			{
				throw ServiceHelpers.Invalid("The expiry and the maximum number of messages can't be negative.");
			}
			var inbox = GetInbox(userId);
			inbox.ExpiryCount = expiryCount;
			inbox.ExpiryUnit = expiryUnitType;
			inbox.MaximumCount = maximumCount;
			return true;
		}

		public bool ResetPrivateMessagePreferencesForUser(Guid userId)
		{
			var inbox = GetInbox(userId);
			inbox.ExpiryCount = 0;
			inbox.ExpiryUnit = MessageExpiryUnitType.Days;
			inbox.MaximumCount = 0;
			return true;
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

		private static PageableEnumeration<PrivateMessageDTO> PageBySent(IEnumerable<PrivateMessageDTO> messages, Paging paging)
		{
			paging = paging ?? Paging.Default;
			var all = messages.OrderByDescending(m => m.Sent).ToList();
			return new PageableEnumeration<PrivateMessageDTO>(paging.IsPaged ? all.Skip(paging.SkipCount).Take(paging.PageSize) : all, all.Count, paging);
		}

		/// <summary>
		/// A user's messages and how long they are kept (0: no limit).
		/// </summary>
		private class Inbox
		{
			public List<PrivateMessageDTO> Messages { get; } = new List<PrivateMessageDTO>();

			public int ExpiryCount { get; set; }

			public MessageExpiryUnitType ExpiryUnit { get; set; }

			public int MaximumCount { get; set; }
		}
	}
}
