/*
 * Keeps process-wide lookup tables shared by every Stride sender. Each entry is keyed by publisher
 * id plus a name, so entries from different publishers stay apart. Conversation and user ids stay
 * until they are overwritten. Access tokens are stored with an expiry instant and count as missing
 * from one minute before it. Callers look a value up first and store it after resolving it; the
 * Store methods are the only writers.
 */
using System;
using System.Collections.Concurrent;

namespace Continua.Notifications.Stride
{
	/// <summary>
	/// Per-publisher lookups the Stride sender keeps between messages: conversation ids by name,
	/// user ids by user name, email address, nickname or id, and access tokens until they expire.
	/// </summary>
	public static class StrideCache
	{
		/// <summary>
		/// Names match without regard to case. The publisher-id part of the key has only hex digits
		/// and hyphens, so case folding cannot merge two publishers.
		/// </summary>
		static readonly ConcurrentDictionary<string, Guid> _conversationIds = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
		static readonly ConcurrentDictionary<string, string> _userIds = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Token keys compare ordinally, so a client id or secret that differs only in case gets
		/// its own entry. Item2 is the UTC expiry instant.
		/// </summary>
		static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> _accessTokens = new ConcurrentDictionary<string, Tuple<string, DateTime>>();

		/// <summary>
		/// Joins the publisher id and the name with a pipe, for example "&lt;guid&gt;|builds".
		/// </summary>
		static string Key(Guid publisherId, string name) => publisherId + "|" + name;

		public static bool TryGetConversationId(Guid publisherId, string conversationName, out Guid conversationId)
		{
			return _conversationIds.TryGetValue(Key(publisherId, conversationName), out conversationId);
		}

		public static void StoreConversationId(Guid publisherId, string conversationName, Guid conversationId)
		{
			_conversationIds[Key(publisherId, conversationName)] = conversationId;
		}

		public static bool TryGetUserId(Guid publisherId, string userNameOrEmailAddress, out string userId)
		{
			return _userIds.TryGetValue(Key(publisherId, userNameOrEmailAddress), out userId);
		}

		public static void StoreUserId(Guid publisherId, string userName, string emailAddress, string nickName, string userId)
		{
			// Maps every non-blank form of the user, the id itself included, to the id, so a later
			// lookup by any of them finds it. Null or whitespace forms are skipped.
			foreach (var name in new[] { userName, emailAddress, nickName, userId })
			{
				if (!string.IsNullOrWhiteSpace(name))
					_userIds[Key(publisherId, name)] = userId;
			}
		}

		/// <summary>
		/// A token is given out until a minute before it expires.
		/// </summary>
		public static bool TryGetAccessToken(Guid publisherId, string clientId, string clientSecret, out string accessToken)
		{
			accessToken = null;
			// A missing entry and an entry within a minute of expiry both return false. For
			// example, a token stored with expiresInSeconds 3600 is handed out for its first 59
			// minutes only.
			if (!_accessTokens.TryGetValue(Key(publisherId, clientId + "|" + clientSecret), out var token) || token.Item2 <= DateTime.UtcNow.AddMinutes(1))
				return false;

			accessToken = token.Item1;
			return true;
		}

		public static void StoreAccessToken(Guid publisherId, string clientId, string clientSecret, string accessToken, int expiresInSeconds)
		{
			// Storing again under the same key replaces the earlier token and its expiry.
			_accessTokens[Key(publisherId, clientId + "|" + clientSecret)] = Tuple.Create(accessToken, DateTime.UtcNow.AddSeconds(expiresInSeconds));
		}
	}
}
