// Stand-in for the server core: helpers that the in-memory services share (faults, paging, the caller's name).
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Continua.Common.Services.Faults;
using Continua.Shared;
using Continua.Shared.WCF.Client;

namespace Continua.Server.Services
{
	internal static class ServiceHelpers
	{
		public static FaultException<ResourceMissingFault> Missing(string kind, object key)
		{
			return new FaultException<ResourceMissingFault>(new ResourceMissingFault(), $"The {kind} '{key}' does not exist.");
		}

		public static FaultException<ValidationFault> Invalid(string message)
		{
			return new FaultException<ValidationFault>(new ValidationFault(), message);
		}

		/// <summary>
		/// The fault of an operation that this server does not answer yet.
		/// </summary>
		public static FaultException<ServerErrorFault> NotAnswered(string operation)
		{
			return new FaultException<ServerErrorFault>(new ServerErrorFault(), $"The operation {operation} is not implemented by this server.");
		}

		public static T Require<T>(T value, string kind, object key) where T : class
		{
			if (value == null)
			{
				throw Missing(kind, key);
			}
			return value;
		}

		public static void RequireText(string value, string field)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				throw Invalid($"{field} is required.");
			}
		}

		/// <summary>
		/// Filters by the paging's filter text (matched against the given text of each item), sorts by that text and cuts out the page.
		/// </summary>
		public static PageableEnumeration<T> Page<T>(IEnumerable<T> items, Paging paging, Func<T, string> text)
		{
			paging = paging ?? Paging.Default;
			var filtered = items.Where(i => string.IsNullOrEmpty(paging.Filter) || (text(i) ?? string.Empty).IndexOf(paging.Filter, StringComparison.OrdinalIgnoreCase) >= 0)
				.OrderBy(i => text(i), StringComparer.OrdinalIgnoreCase)
				.ToList();
			var page = paging.IsPaged ? filtered.Skip(paging.SkipCount).Take(paging.PageSize) : filtered;
			return new PageableEnumeration<T>(page, filtered.Count, paging);
		}

		/// <summary>
		/// The user name that the caller's client sent with the request, or null.
		/// </summary>
		public static string CallerName
		{
			get
			{
				var context = OperationContext.Current;
				return context == null ? null : IdentityHeader.GetUserName(context.IncomingMessageHeaders);
			}
		}
	}
}
