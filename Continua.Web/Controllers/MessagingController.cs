/*
 * Serves the global banner to signed-in browsers as JSON, fetching it from the core service and
 * keeping each user's copy in the default memory cache for eight seconds, so frequent polls do not
 * each reach the service. A cache read outside the lock handles the common case. On a miss, the
 * static lock serialises refetches and the cache is read again inside it, so only one request at a
 * time calls the service. The banner is reshaped into a camel-cased object alongside a showMessage
 * flag, and any failure yields showMessage false with null data.
 */
using System;
using System.Diagnostics;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using Continua.Common;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Web.Utils;

namespace Continua.Web.Controllers
{
	public class MessagingController : ContinuaController
	{
		private static readonly object _globalBannerCacheLock = new object();

		/// <summary>
		/// A new policy is built for each insert because the absolute expiry is computed from the
		/// current time; a shared instance would pin every entry to one moment.
		/// </summary>
		private CacheItemPolicy GlobalBannerDetailsCIP()
		{
			return new CacheItemPolicy {AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(8)};
		}

		[HttpPost]
		[Authorize]
		public JsonResult GetGlobalBanner(string previousHash, bool firstLoad = true)
		{
			try
			{
				var jsonTimer = Stopwatch.StartNew();
				// While the server is not running the reply is a bare JSON null, not the usual
				// showMessage/data shape.
				if (ContinuaServerStatusDetails.Status != Common.Status.ServerStatus.Running)
				{
					return Json(null);
				}

				var showMessage = false;
				Log.Debug($"GetGlobalBanner: previousHash={previousHash};  firstLoad={firstLoad}");

				// Anonymous or non-Continua identities fall back to Guid.Empty, so all of them
				// share one cache entry.
				var currentUserId =
					(User.Identity as ContinuaIdentity)?.User?.Id ?? Guid.Empty;
				var cacheKey = $"{"globalBanner"}{currentUserId}";
				var globalBanner = MemoryCache.Default.Get(cacheKey) as GlobalBannerDTO;

				if (globalBanner == null)
				{
					lock (_globalBannerCacheLock)
					{
						// Checked again under the lock because another request may have filled the
						// entry while this one waited.
						globalBanner = MemoryCache.Default.Get(cacheKey) as GlobalBannerDTO;
						if (globalBanner == null)
						{
							GlobalBannerDTO localOutputValue = null;

							try
							{
								With<ICoreService>(x =>
								{
									localOutputValue = x.GetGlobalBanner(previousHash, firstLoad);
								});
							}
							catch (EndpointNotFoundException)
							{
								//don't event logthis as it will spam the event log
							}
							catch (Exception ex)
							{
								WriteToEventLog("An error occurred while getting global banner properties: " + ex.Message);
							}

							// A null result is not cached, whether the service was unreachable or
							// threw, so the next poll retries; showMessage stays false.
							if (localOutputValue != null)
							{
								// showMessage comes only from a freshly fetched banner, so cache
								// hits report false, and previousHash is only seen by the service
								// on a fetch.
								showMessage = localOutputValue.HasChanged;
								globalBanner = localOutputValue;
								MemoryCache.Default.Set(cacheKey, globalBanner, GlobalBannerDetailsCIP());

								Log.Debug(
									$"Time taken to get global banner from service was {jsonTimer.ElapsedMilliseconds}ms");
							}
						}
						else
						{
							Log.Debug($"Time taken to get global banner from cache was {jsonTimer.ElapsedMilliseconds}ms");
						}
					}
				}
				else
				{
					Log.Debug($"Time taken to get global banner from cache was {jsonTimer.ElapsedMilliseconds}ms");
				}

				var timer = Stopwatch.StartNew();
				var bannerData = default(object);
				if (globalBanner != null)
				{
					// messageType is the enum member name in lower case; an undefined value makes
					// GetName return null and ToLower throw, which the outer catch turns into the
					// empty reply.
					bannerData = new
					{
						hash = globalBanner.Hash,
						isEnabled = globalBanner.IsEnabled,
						content = globalBanner.Content,
						messageType = Enum.GetName(typeof(BannerMessageType), globalBanner.MessageType).ToLower(),
						isDismissible = globalBanner.IsDismissible,
						showIcon = globalBanner.ShowIcon
					};
				}

				var data = new
				{
					showMessage,
					data = bannerData
				};

				var retVal = Json(data);

				Log.Debug($"Time taken to serialise global banner was {timer.ElapsedMilliseconds}ms");

				return retVal;
			}
			catch (Exception ex)
			{
				// Any unexpected failure is logged and answered with the normal shape holding
				// showMessage false and null data, so the client can still read it.
				WriteToEventLog("An error occurred while getting global banner: " + ex.Message);
				var data = new
				{
					showMessage = false,
					data = (object)null
				};

				return Json(data);
			}
		}
	}
}
