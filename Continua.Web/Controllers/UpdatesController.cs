/*
 * Answers the browser's update check. It reads the Server.Updates server properties through the
 * core service and decides whether checking is enabled. If so, it takes release details from JSON
 * the browser posts or has the updates service download them, then has the service parse them. Two
 * cache layers with their own locks sit in front of this: the properties for 30 seconds under
 * "updatesEnabled", and the parsed details for 300 seconds under a key derived from the property
 * values, so changing any setting selects a new details entry. When a downloaded document names a
 * new updates URL, the stored property is rewritten and the properties entry is removed so the
 * next call rereads it.
 */
using System;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;

using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

using Newtonsoft.Json.Linq;

using System.Runtime.Caching;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Web.Controllers
{
	public class UpdatesController : ContinuaController
	{
		private static readonly object _updatesEnabledCacheLock = new object();
		private static readonly object _updatesDetailsCacheLock = new object();

		/// <summary>
		/// A fresh policy per insert, since the 30-second expiry is measured from now.
		/// </summary>
		private CacheItemPolicy UpdatesEnabledCIP()
		{
			return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(30) };
		}

		/// <summary>
		/// A fresh policy per insert, giving parsed details a 300-second lifetime from now.
		/// </summary>
		private CacheItemPolicy UpdatesDetailsCIP()
		{
			return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(300) };
		}

		[AcceptVerbs(HttpVerbs.Post)]
		public JsonResult GetUpdates(string updatesJson)
		{
			// These defaults are what a disabled or failing check returns: no updates and an empty
			// JSON object.
			var hasUpdates = false;
			var updatesDetails = "{}";
			// Filled inside the service lambda so the UpdatesUrl property already fetched can be
			// reused if the URL must be rewritten; it stays null when the properties came from the
			// cache.
			PropertyDTO updatesUrlServerProperty = null;
			var updatesServerProperties = MemoryCache.Default.Get("updatesEnabled") as UpdatesServerProperties;
			if (updatesServerProperties == null)
			{
				lock (_updatesEnabledCacheLock)
				{
					// Checked again under the lock so concurrent misses build and cache the
					// properties only once.
					updatesServerProperties = MemoryCache.Default.Get("updatesEnabled") as UpdatesServerProperties;
					if (updatesServerProperties == null)
					{
						updatesServerProperties = new UpdatesServerProperties();

						var checkForUpdates = false;
						var newUpdatesUrl = string.Empty;
						var newProxyAddress = string.Empty;
						// Beta versions are shown unless a ShowBetaVersions property parses to
						// false.
						var showBetaVersions = true;
						// Records whether CheckForUpdates exists at all; it decides below whether
						// the result is cached.
						var propertyFound = false;
						int? timeoutInSeconds = null;

						try
						{
							With<ICoreService>(x =>
							{
								var checkForUpdatesProperty = x.GetServerPropertyByName("Server.Updates", "CheckForUpdates");
								if (checkForUpdatesProperty != null)
								{
									propertyFound = true;
									// A value that does not parse leaves checkForUpdates false,
									// since TryParse writes false on failure.
									bool.TryParse(checkForUpdatesProperty.Value, out checkForUpdates);
								}

								// With checking off, the remaining properties are not read and
								// keep their defaults.
								if (!checkForUpdates) return;

								updatesUrlServerProperty = x.GetServerPropertyByName("Server.Updates", "UpdatesUrl");
								if (updatesUrlServerProperty != null)
								{
									newUpdatesUrl = updatesUrlServerProperty.Value;
								}

								var proxyAddressProperty = x.GetServerPropertyByName("Server.Updates", "ProxyAddress");
								if (proxyAddressProperty != null)
								{
									newProxyAddress = proxyAddressProperty.Value;
								}

								var showBetaVersionsProperty = x.GetServerPropertyByName("Server.Updates", "ShowBetaVersions");
								bool showBeta;
								if (showBetaVersionsProperty != null && bool.TryParse(showBetaVersionsProperty.Value, out showBeta))
								{
									showBetaVersions = showBeta;
								}

								var timeoutInSecondsProperty = x.GetServerPropertyByName("Server.Updates", "TimeoutInSeconds");
								int timeout;
								if (timeoutInSecondsProperty != null && int.TryParse(timeoutInSecondsProperty.Value, out timeout))
								{
									timeoutInSeconds = timeout;
								}
							});
						}
						catch (Exception ex)
						{
							WriteToEventLog("An error occurred while reading the Server.Updates properties: " + ex.Message);
						}

						// Enabled needs both the flag and a non-blank URL, e.g. CheckForUpdates
						// "True" with an empty UpdatesUrl still gives false.
						updatesServerProperties.UpdatesEnabled = checkForUpdates && !string.IsNullOrWhiteSpace(newUpdatesUrl);
						updatesServerProperties.UpdatesUrl = newUpdatesUrl;
						// A blank proxy address leaves ProxyAddress null rather than an empty
						// string.
						if (!string.IsNullOrWhiteSpace(newProxyAddress)) updatesServerProperties.ProxyAddress = newProxyAddress;
						updatesServerProperties.ShowBetaVersions = showBetaVersions;
						updatesServerProperties.TimeoutInSeconds = timeoutInSeconds;
						// Cached only when CheckForUpdates was found; if it is missing or the
						// lookup threw first, every request queries the service again.
						if (propertyFound)
						{
							MemoryCache.Default.Set("updatesEnabled", updatesServerProperties, UpdatesEnabledCIP());
						}
					}
				}
			}

			var url = string.Empty;
			var enabled = false;
			if (updatesServerProperties != null)
			{
				url = updatesServerProperties.UpdatesUrl;
				enabled = updatesServerProperties.UpdatesEnabled;
			}
			if (enabled)
			{
				// The details lookup runs only when enabled, so a disabled check never contacts
				// the updates service.
				hasUpdates = GetUpdatesDetails(out updatesDetails, updatesJson, updatesServerProperties, updatesUrlServerProperty);
			}

			var data = new
			{
				enabled,
				hasUpdates,
				updatesDetails,
				updatesUrl = hasUpdates ? url : null
			};

			return Json(data);
		}

		/// <summary>
		/// Returns true on a details cache hit, or when JSON was obtained (posted or downloaded)
		/// and handed to ParseUpdates; updatesDetails then holds the parsed string, otherwise "{}".
		/// </summary>
		private bool GetUpdatesDetails(out string updatesDetails, string updatesJson, UpdatesServerProperties updatesServerProperties, PropertyDTO updatesUrlServerProperty)
		{
			var success = false;
			updatesDetails = "{}";
			// The key hashes every connection and display setting, so for example toggling
			// ShowBetaVersions misses the old entry instead of reusing details parsed under the
			// other setting.
			var key = "updateDetails_" + updatesServerProperties.Hash();

			try
			{
				updatesDetails = MemoryCache.Default.Get(key) as string;
				if (updatesDetails != null)
				{
					return true;
				}

				lock (_updatesDetailsCacheLock)
				{
					// Rechecked under the lock so only one request downloads when many miss at
					// once.
					updatesDetails = MemoryCache.Default.Get(key) as string;
					if (updatesDetails != null)
					{
						return true;
					}

					var fetchedByServer = false;
					// JSON posted by the browser is used as is; only when none is posted does the
					// server download it.
					if (string.IsNullOrEmpty(updatesJson))
					{
						With<IUpdatesService>(x => { updatesJson = x.GetUpdates(updatesServerProperties.UpdatesUrl, updatesServerProperties.ProxyAddress, updatesServerProperties.ProxyUsername, updatesServerProperties.ProxyPassword, updatesServerProperties.TimeoutInSeconds); });
						fetchedByServer = true;
					}

					if (!string.IsNullOrEmpty(updatesJson))
					{
						success = true;
						if (fetchedByServer)
						{
							// Only server-downloaded JSON may rewrite the stored updates URL.
							StoreUpdatesUrlServerProperty(updatesJson, updatesServerProperties.UpdatesUrl, updatesUrlServerProperty);
						}
						var parsedDetails = string.Empty;
						With<IUpdatesService>(x => { parsedDetails = x.ParseUpdates(updatesJson, updatesServerProperties.ShowBetaVersions); });
						updatesDetails = parsedDetails;
					}

					// Details parsed from browser-posted JSON are returned but never cached, so
					// only server downloads fill the shared entry.
					if (success && fetchedByServer)
					{
						MemoryCache.Default.Set(key, updatesDetails, UpdatesDetailsCIP());
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged and the caller gets "{}" for the details.
				WriteToEventLog("An error occurred while checking for updates: " + ex.Message);
				updatesDetails = "{}";
			}
			return success;
		}

		/// <summary>
		/// Reads an "updatesUrl" field from downloaded JSON and, when it differs from the current
		/// URL, saves it to the UpdatesUrl server property. It then drops the cached properties so
		/// the new URL takes effect on the next request.
		/// </summary>
		private void StoreUpdatesUrlServerProperty(string updatesJson, string updatesUrl, PropertyDTO updatesUrlServerProperty)
		{
			var jsonObject = JObject.Parse(updatesJson);
			if (jsonObject == null) return;
			var updatesUrlJson = jsonObject["updatesUrl"];
			if (updatesUrlJson == null) return;
			var updatedUpdatesUrl = (string) updatesUrlJson;
			// Nothing to store when the field is blank or equals the URL already in use.
			if (string.IsNullOrWhiteSpace(updatedUpdatesUrl) || updatedUpdatesUrl == updatesUrl) return;

			// When the properties came from the cache the property object was never fetched, so it
			// is read here before being updated.
			if (updatesUrlServerProperty == null)
			{
				With<ICoreService>(x =>
				{
					updatesUrlServerProperty = x.GetServerPropertyByName("Server.Updates", "UpdatesUrl");
					if (updatesUrlServerProperty != null)
					{
						updatesUrl = updatesUrlServerProperty.Value;
					}
				});
			}
			if (updatesUrlServerProperty == null) return;
			updatesUrlServerProperty.Value = updatedUpdatesUrl;
			With<ICoreService>(x => { x.SetServerProperty(updatesUrlServerProperty, true); });

			// Removing the entry forces the next GetUpdates to reread the properties, including
			// the new URL.
			MemoryCache.Default.Remove("updatesEnabled");
		}

		/// <summary>
		/// Snapshot of the Server.Updates settings, cached as one object under "updatesEnabled".
		/// </summary>
		private class UpdatesServerProperties
		{
			public bool UpdatesEnabled { get; set; }
			public string UpdatesUrl { get; set; }
			public string ProxyAddress { get; set; }
			public string ProxyUsername { get; set; }
			public string ProxyPassword { get; set; }
			public bool ShowBetaVersions { get; set; }
			public int? TimeoutInSeconds { get; set; }

			/// <summary>
			/// Joins every setting except UpdatesEnabled with underscores before hashing; a null
			/// TimeoutInSeconds or proxy field contributes an empty segment.
			/// </summary>
			public string Hash()
			{
				return $"{UpdatesUrl}_{ProxyAddress}_{ProxyUsername}_{ProxyPassword}_{ShowBetaVersions}_{TimeoutInSeconds}".Hash();
			}
		}
	}
}
