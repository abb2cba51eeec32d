/*
 * Sends chat messages to a conversation or a single user through a REST API, calling it with
 * RestSharp and parsing replies with Newtonsoft JSON. CreateClient must run first: it stores the
 * cloud id, credentials and defaults, and builds the shared RestClient that every request method
 * uses. SendMessage then gets an access token, either the configured value or one fetched with
 * client credentials. It also resolves a conversation id from its name and, for user messages, a
 * user id, checking StrideCache (keyed by the publisher id) before calling the API. Every HTTP
 * reply passes through ValidateResponse, which turns status codes, error bodies and rate-limit
 * headers into a StrideResponse carrying retry and pause hints.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

using Continua.API.PlugIns;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RestSharp;

namespace Continua.Notifications.Stride
{
	public sealed class StrideSender
	{
		/// <summary>
		/// Pause used after a rate-limit reply when the headers give no future reset time;
		/// ValidateResponse adds it to the current UTC time.
		/// </summary>
		const int _delayInSecondsAfterTooManyRequests = 10;
		/// <summary>
		/// Pause used the same way after a 500 or 503 reply.
		/// </summary>
		const int _delayInSecondsAfterServiceFailure = 30;

		readonly ISimpleLogger _log;

		/// <summary>
		/// Part of every StrideCache key, so senders with different publisher ids keep separate
		/// cached tokens, conversations and users.
		/// </summary>
		Guid _publisherId = Guid.Empty;
		/// <summary>
		/// Built by CreateClient; every request method calls Execute on it, so they all fail with a
		/// null reference if CreateClient has not run.
		/// </summary>
		RestClient _client;
		string _cloudId;
		/// <summary>
		/// Holds a ready access token when _clientId is null, otherwise the client secret that
		/// GetAccessToken exchanges for a token.
		/// </summary>
		string _accessTokenOrClientSecret;
		string _defaultConversation;
		StrideMessageFormat _defaultMessageFormat;
		string _clientId;
		/// <summary>
		/// Read once, when the class is first used; the environment variable overrides the built-in
		/// base address, and later changes to the variable have no effect.
		/// </summary>
		static readonly string _atlassianApiBaseUrl = Environment.GetEnvironmentVariable("CONTINUA_STRIDE_API_URL") ?? "https://api.atlassian.com";

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="log">the logger</param>
		/// <param name="publisherId">unique id of the publisher using this sender</param>
		public StrideSender(ISimpleLogger log, Guid publisherId)
		{
			_log = log;
			_publisherId = publisherId;
		}


		/// <summary>
		/// Returns the trimmed text only if it is brace-delimited and parses as JSON; blank or
		/// non-object text gives null. Text such as "{ x }" passes the brace check but makes
		/// JToken.Parse throw, which SendMessage catches and reports as BadRequest.
		/// </summary>
		string GetAdfJson(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return null;

			json = json.Trim();

			if (json.StartsWith("{") == false || json.EndsWith("}") == false)
				return null;

			JToken jToken = JToken.Parse(json);

			if (jToken == null)
				return null;

			return json;
		}

		/// <summary>
		/// Resolves a conversation name to its id, first from the cache, then by searching the
		/// conversation list. A case-insensitive exact match wins at once; otherwise the prefix
		/// match with the closest name length is kept, and on a tie the earlier entry stays.
		/// Example: "build" against "builds-nightly" (offset 9) and "Build-Ops" (offset 4) picks
		/// "Build-Ops". Only an id that parses as a GUID is cached and returned; anything else,
		/// including an empty list, yields a failed result that keeps the HTTP status.
		/// </summary>
		StrideResponse GetConversationId(string accessToken, string conversationName, out Guid? conversationId)
		{
			conversationId = null;

			// check cache
			Guid cachedConversationId;

			// A cache hit returns OK without any request, so such a result carries no rate-limit
			// data.
			if (StrideCache.TryGetConversationId(_publisherId, conversationName, out cachedConversationId))
			{
				conversationId = cachedConversationId;
				return new StrideResponse(true, HttpStatusCode.OK);
			}

			string resource = $"/site/{_cloudId}/conversation";

			RestRequest request = new RestRequest();
			// The name is sent as a search query, so the reply may list several conversations,
			// hence the matching loop below.
			request.AddQueryParameter("query", conversationName);
			request.Resource = resource;
			request.AddHeader("Authorization", $"Bearer {accessToken}");
			request.Method = Method.GET;
			request.RequestFormat = DataFormat.Json;

			IRestResponse response = _client.Execute(request);

			StrideResponse strideResponse = ValidateResponse($"getting the conversation id for '{conversationName}'", response);

			if (strideResponse.Result == false)
				return strideResponse;

			if (string.IsNullOrWhiteSpace(response.Content) == false)
			{
				// A missing "values" key gives null and falls through to the not-found result; a
				// value that is not an array makes this cast throw.
				JArray jArray = (JArray)JObject.Parse(response.Content)["values"];

				if (jArray != null && jArray.Count > 0)
				{
					JToken targetJToken = null;
					int minOffset = Int32.MaxValue;

					foreach (JToken jToken in jArray)
					{
						JToken nameJToken = jToken["name"];

						if (nameJToken != null)
						{
							string name = nameJToken.Value<string>();

							if (string.IsNullOrWhiteSpace(name) == false)
							{
								// exact match
								if (name.Equals(conversationName, StringComparison.OrdinalIgnoreCase))
								{
									targetJToken = jToken;
									break;
								}

								// partial match
								if (name.StartsWith(conversationName, StringComparison.OrdinalIgnoreCase))
								{
									int nameOffset = Math.Abs(name.Length - conversationName.Length);

									if (nameOffset < minOffset)
									{
										minOffset = nameOffset;
										targetJToken = jToken;
									}
								}
							}
						}
					}

					if (targetJToken != null)
					{
						JToken idJToken = targetJToken["id"];
						if (idJToken != null)
						{
							string id = idJToken.Value<string>();

							if (string.IsNullOrWhiteSpace(id) == false)
							{
								Guid targetConversationId;

								if (Guid.TryParse(id, out targetConversationId))
								{
									conversationId = targetConversationId;
									// Cached under the name as requested, not the matched name, so
									// a later lookup with the same text skips the search.
									StrideCache.StoreConversationId(_publisherId, conversationName, targetConversationId);
									return strideResponse;
								}
							}
						}
					}
				}
			}

			strideResponse.Result = false;
			strideResponse.ErrorMessage = $"No conversation was found matching '{conversationName}'";
			return strideResponse;
		}


		/// <summary>
		/// Reads each entry of the roster's "values" array as a string user id; a successful reply
		/// with an empty or missing array returns an empty list and a successful result.
		/// </summary>
		StrideResponse GetConversationRosterList(string accessToken, string conversationId, out IList<string> userList)
		{
			userList = new List<string>();

			string resource = $"/site/{_cloudId}/conversation/{conversationId}/roster";

			RestRequest request = new RestRequest();
			request.Resource = resource;
			request.AddHeader("Authorization", $"Bearer {accessToken}");
			request.Method = Method.GET;
			request.RequestFormat = DataFormat.Json;

			IRestResponse response = _client.Execute(request);

			StrideResponse strideResponse = ValidateResponse($"getting the roster list for conversation with id '{conversationId}'", response);

			if (strideResponse.Result == false)
				return strideResponse;

			if (string.IsNullOrWhiteSpace(response.Content) == false)
			{
				JArray jArray = (JArray)JObject.Parse(response.Content)["values"];

				if (jArray != null && jArray.Count > 0)
				{
					foreach (JToken jToken in jArray)
						userList.Add(jToken.Value<string>());
				}
			}

			return strideResponse;
		}


		/// <summary>
		/// Fetches one user's user name, nick name and chosen email address; fields absent from the
		/// reply stay null while the result is still a success.
		/// </summary>
		StrideResponse GetUserDetails(string accessToken, string userId, out string userName, out string primaryEmailAddress, out string nickName)
		{
			userName = null;
			primaryEmailAddress = null;
			nickName = null;

			string resource = $"/scim/site/{_cloudId}/Users/{userId}";

			var request = new RestRequest();
			request.Resource = resource;
			request.AddHeader("Authorization", $"Bearer {accessToken}");
			request.Method = Method.GET;
			request.RequestFormat = DataFormat.Json;

			IRestResponse response = _client.Execute(request);

			StrideResponse strideResponse = ValidateResponse($"getting the user details for user with id '{userId}'", response);

			if (strideResponse.Result == false)
				return strideResponse;

			if (string.IsNullOrWhiteSpace(response.Content) == false)
			{
				JObject jResult = JObject.Parse(response.Content);

				if (jResult != null)
				{
					JToken userNameJToken = jResult["userName"];
					if (userNameJToken != null)
						userName = userNameJToken.Value<string>();

					JToken nickNameJToken = jResult["nickName"];
					if (nickNameJToken != null)
						nickName = nickNameJToken.Value<string>();

					JArray jEmails = (JArray)jResult["emails"];
					if (jEmails != null && jEmails.Count > 0)
					{
						// An address is taken when none has been chosen yet or when the entry is
						// marked primary, and the loop stops at the first primary entry with a
						// value. Example: [{value:a},{value:b,primary:true}] picks a, then
						// replaces it with b and stops; with no primary entry the first non-blank
						// value stays.
						foreach (JToken emailAddr in jEmails)
						{
							JToken primaryJToken = emailAddr["primary"];
							bool isPrimary = (primaryJToken != null) && primaryJToken.Value<bool>();

							if (string.IsNullOrWhiteSpace(primaryEmailAddress) || isPrimary)
							{
								JToken valueJToken = emailAddr["value"];
								if (valueJToken != null)
									primaryEmailAddress = valueJToken.Value<string>();
							}

							if (string.IsNullOrWhiteSpace(primaryEmailAddress) == false && isPrimary)
								break;
						}
					}
				}
			}

			return strideResponse;
		}

		/// <summary>
		/// Loads all the users that are a roster list of conversations, up to a certain number of conversations
		/// </summary>
		StrideResponse LoadUserCache(string accessToken)
		{
			// Set once any user's details load, so failures for some conversations or users still
			// end in success overall.
			bool hasData = false;

			// get list of all conversations
			StrideResponse strideResponse = GetConversationIdList(accessToken, out List<string> conversationIds);

			if (strideResponse.Result == false)
				return strideResponse;

			// An empty conversation list counts as failure even though the HTTP call succeeded.
			if (conversationIds.Count < 1)
			{
				strideResponse.Result = false;
				strideResponse.ErrorMessage = "No conservations were found";
				return strideResponse;
			}

			// get list of all users in conversations
			HashSet<string> userList = new HashSet<string>();

			// get rosters of all conversations
			foreach (string conversationId in conversationIds)
			{
				// A failing roster or user lookup is only logged at debug level and skipped; after
				// the loops strideResponse holds the outcome of the last call made, which shapes
				// the final message.
				strideResponse = GetConversationRosterList(accessToken, conversationId, out IList<string> rosterUserList);

				if (strideResponse.Result == false)
				{
					_log.Debug("Stride Notification Sender", $"Ignoring error getting roster list for conversation id {conversationId}. Details: {strideResponse.ErrorMessage}");
				}
				else
				{
					//merge
					foreach (string user in rosterUserList)
					{
						if (!userList.Contains(user))
							userList.Add(user);
					}
				}
			}

			// get details of users
			foreach (string userId in userList)
			{
				strideResponse = GetUserDetails(accessToken, userId,
					out string userName, out string primaryEmailAddress, out string nickname);

				if (strideResponse.Result == false)
				{
					_log.Debug("Stride Notification Sender", $"Ignoring error getting user details for user id {userId}. Details: {strideResponse.ErrorMessage}");
				}
				else
				{
					// set valid result
					hasData = true;

					// store user in cache
					StrideCache.StoreUserId(_publisherId, userName, primaryEmailAddress, nickname, userId);
				}
			}

			// With no user stored, the message appends the last call's error if that call failed;
			// when every roster was empty, the last call was a roster fetch.
			if (hasData)
			{
				strideResponse.Result = true;
			}
			else
			{
				strideResponse.ErrorMessage = strideResponse.Result ? $"No users were found" : $"No users were found. {strideResponse.ErrorMessage}";
				strideResponse.Result = false;
			}

			return strideResponse;
		}


		/// <summary>
		/// Collects the non-blank ids from one conversation list request; a success with blank
		/// content returns an empty list, which LoadUserCache treats as failure.
		/// </summary>
		StrideResponse GetConversationIdList(string accessToken, out List<string> conversationIds)
		{
			conversationIds = new List<string>();

			string resource = $"/site/{_cloudId}/conversation";

			RestRequest request = new RestRequest();
			request.Resource = resource;
			request.AddHeader("Authorization", $"Bearer {accessToken}");
			request.Method = Method.GET;
			request.RequestFormat = DataFormat.Json;

			IRestResponse response = _client.Execute(request);

			StrideResponse strideResponse = ValidateResponse($"getting the list of conversations for cloud id '{_cloudId}'", response);

			if (strideResponse.Result == false || string.IsNullOrWhiteSpace(response.Content))
				return strideResponse;

			JArray jArray = (JArray)JObject.Parse(response.Content)["values"];

			if (jArray != null && jArray.Count > 0)
			{
				foreach (JToken jToken in jArray)
				{
					JToken idJToken = jToken["id"];
					if (idJToken != null)
					{
						string conversationId = idJToken.Value<string>();

						if (string.IsNullOrWhiteSpace(conversationId) == false)
							conversationIds.Add(conversationId);
					}
				}
			}

			return strideResponse;
		}

		/// <summary>
		/// Checks the cache, and on a miss runs LoadUserCache once and checks again; a second miss
		/// returns NotFound, and a failed reload is returned as it is. Every call that misses
		/// reloads all conversation rosters and users, so its cost grows with the number of
		/// conversations and members.
		/// </summary>
		StrideResponse GetUserId(string accessToken, string userNameOrEmailAddress, out string userId)
		{
			userId = null;

			bool hasLoadedCache = false;

			while (true)
			{
				// look in cache to see if we have the details of the user
				if (StrideCache.TryGetUserId(_publisherId, userNameOrEmailAddress, out string cachedUserId))
				{
					userId = cachedUserId;
					return new StrideResponse(true, HttpStatusCode.OK);
				}

				if (hasLoadedCache == false)
				{
					StrideResponse cacheResponse = LoadUserCache(accessToken);

					if (cacheResponse.Result == false)
						return cacheResponse;

					hasLoadedCache = true;
				}
				else
				{
					break;
				}
			}

			return new StrideResponse(false, HttpStatusCode.NotFound, $"No user was found matching '{userNameOrEmailAddress}'");
		}


		/// <summary>
		/// Exchanges client id and secret for a bearer token with the client-credentials grant,
		/// reusing a cached token for the same publisher, id and secret.
		/// </summary>
		StrideResponse GetAccessToken(string clientId, string clientSecret, out string accessToken)
		{
			accessToken = null;

			// check cache
			if (StrideCache.TryGetAccessToken(_publisherId, clientId, clientSecret, out string cachedAccessToken))
			{
				accessToken = cachedAccessToken;
				return new StrideResponse(true, HttpStatusCode.OK);
			}

			string json = $@"
			{{
				""grant_type"": ""client_credentials"",
				""client_id"": ""{clientId}"", 
				""client_secret"": ""{clientSecret}""
			}}";

			object jsonBody;

			try
			{
				// Parsing the interpolated text into an ExpandoObject gives AddJsonBody an object
				// to serialise; a parse failure returns BadRequest before any request is sent.
				jsonBody = JsonConvert.DeserializeObject<ExpandoObject>(json);
			}
			catch (Exception ex)
			{
				return new StrideResponse(false, HttpStatusCode.BadRequest, $"An error occurred while deserialising the json request when getting an access token for client id {clientId}. Details: {ex.Message}");
			}

			string resource = "/oauth/token";

			RestRequest request = new RestRequest();
			request.Resource = resource;
			request.Method = Method.POST;
			request.RequestFormat = DataFormat.Json;
			request.AddJsonBody(jsonBody);

			IRestResponse response = _client.Execute(request);

			StrideResponse strideResponse = ValidateResponse($"getting the access token for clientid '{clientId}'", response);

			if (strideResponse.Result == false)
				return strideResponse;

			if (string.IsNullOrWhiteSpace(response.Content) == false)
			{
				JObject jResult = JObject.Parse(response.Content);

				if (jResult != null)
				{
					JToken accessTokenJToken = jResult?["access_token"];

					if (accessTokenJToken != null)
					{
						accessToken = accessTokenJToken.Value<string>();

						if (string.IsNullOrWhiteSpace(accessToken) == false)
						{
							JToken expiresInJToken = jResult["expires_in"];

							// A reply without expires_in is passed to the cache as zero seconds.
							int expiresInSeconds = 0;

							if (expiresInJToken != null)
								expiresInSeconds = expiresInJToken.Value<int>();

							// store in cache
							StrideCache.StoreAccessToken(_publisherId, clientId, clientSecret, accessToken, expiresInSeconds);

							return strideResponse;
						}
					}
				}
			}

			strideResponse.Result = false;
			strideResponse.ErrorMessage = "An access token was not found";
			return strideResponse;
		}

		/// <summary>
		/// Checks the target, picks the format (argument, then the CreateClient default, then
		/// Panel), gets a token, resolves the conversation and user ids and posts the message. It
		/// returns either the first failing step's result or ValidateResponse's verdict on the
		/// post.
		/// </summary>
		public StrideResponse SendMessage(string message, StrideSendToType sendTo, string conversation = null, string userNameOrEmailAddress = null, StrideMessageFormat messageFormat = StrideMessageFormat.Default)
		{
			// A blank argument falls back to the default stored by CreateClient, which may itself
			// be null.
			if (string.IsNullOrWhiteSpace(conversation))
				conversation = _defaultConversation;

			if (sendTo == StrideSendToType.Conversation && string.IsNullOrWhiteSpace(conversation))
				return new StrideResponse(false, HttpStatusCode.BadRequest, "No room was supplied when sending Stride room notification");

			if (sendTo == StrideSendToType.User && string.IsNullOrWhiteSpace(userNameOrEmailAddress))
				return new StrideResponse(false, HttpStatusCode.BadRequest, "No user name was supplied when sending Stride user notification");

			string logText = (sendTo == StrideSendToType.User) ? $"user '{userNameOrEmailAddress}'" : $"conversation '{conversation}'";

			if (messageFormat == StrideMessageFormat.Default)
				messageFormat = _defaultMessageFormat;

			if (messageFormat == StrideMessageFormat.Default)
				messageFormat = StrideMessageFormat.Panel;

			_log.Debug("Stride Notification Sender", $"Sending Stride message '{message}' to {logText} in format '{messageFormat}'");

			string accessToken;

			// A null client id means the configured value is already an access token, so no token
			// request is made.
			if (_clientId == null)
			{
				accessToken = _accessTokenOrClientSecret;
			}
			else
			{
				StrideResponse tokenResponse = GetAccessToken(clientId: _clientId, clientSecret: _accessTokenOrClientSecret, out accessToken);

				if (tokenResponse.Result == false)
					return tokenResponse;

				if (string.IsNullOrWhiteSpace(accessToken))
				{
					tokenResponse.Result = false;
					tokenResponse.ErrorMessage = "No access token was found";
					return tokenResponse;
				}
			}

			// A conversation given as a GUID is used directly, which skips the name lookup. For
			// user messages, a supplied conversation is still resolved here even though the user URL
			// does not use it.
			if (!Guid.TryParse(conversation, out Guid conversationId) && !string.IsNullOrWhiteSpace(conversation))
			{
				// get conversation id
				StrideResponse conversationResponse = GetConversationId(accessToken, conversation, out Guid? conversationIdValue);

				if (conversationResponse.Result == false)
					return conversationResponse;

				if (conversationIdValue == null)
				{
					conversationResponse.Result = false;
					conversationResponse.ErrorMessage = $"No conversation was found matching '{conversation}'";
					return conversationResponse;
				}

				conversationId = conversationIdValue.Value;
			}

			string userId = null;

			// get userId
			if (sendTo == StrideSendToType.User)
			{
				StrideResponse userResponse = GetUserId(accessToken, userNameOrEmailAddress, out userId);

				if (userResponse.Result == false)
					return userResponse;

				if (string.IsNullOrWhiteSpace(accessToken))
				{
					userResponse.Result = false;
					userResponse.ErrorMessage = $"No user was found matching username or email '{userNameOrEmailAddress}'";
					return userResponse;
				}
			}

			// User messages go to the user's direct conversation by user id; all others go to the
			// resolved conversation id.
			string resource = (sendTo == StrideSendToType.User) ? $"/site/{_cloudId}/conversation/user/{userId}/message" : $"/site/{_cloudId}/conversation/{conversationId}/message";

			RestRequest request = new RestRequest();
			request.Resource = resource;
			request.AddHeader("Authorization", $"Bearer {accessToken}");
			request.Method = Method.POST;
			request.RequestFormat = DataFormat.Json;

			// Text and Markdown send the message unchanged as the raw body with a matching content
			// type. Every other format, Panel included, requires the message to be an ADF JSON
			// object, which is parsed and serialised again as the body.
			switch (messageFormat)
			{
				case StrideMessageFormat.Text:
					request.AddHeader("Content-Type", "text/plain");
					request.AddParameter("text/plain", message, ParameterType.RequestBody);
					break;

				case StrideMessageFormat.Markdown:
					request.AddHeader("Content-Type", "text/markdown");
					request.AddParameter("text/markdown", message, ParameterType.RequestBody);
					break;

				default:
					object jsonBody;

					try
					{
						string adfJson = GetAdfJson(message);

						if (adfJson == null)
							return new StrideResponse(false, HttpStatusCode.BadRequest, $"Invalid ADF json template when sending an Stride notification to {logText}. Message: {message}");

						jsonBody = JsonConvert.DeserializeObject<ExpandoObject>(adfJson);
					}
					catch (Exception ex)
					{
						return new StrideResponse(false, HttpStatusCode.BadRequest, $"An error occurred while deserialising the ADF json when sending an Stride notification to {logText}. Details: {ex.Message}");
					}

					request.AddHeader("Content-Type", "application/json");
					request.AddJsonBody(jsonBody);
					break;
			}

			IRestResponse response = _client.Execute(request);

			return ValidateResponse($"sending a Stride message to {logText}", response);
		}

		/// <summary>
		/// Maps an HTTP reply to a StrideResponse. Replies 200, 201, 202 and 204 succeed; a
		/// transport error (error message or exception) fails without retry. A 429, or a status
		/// description mentioning the rate limit, fails with Retry set, and so do 500 and 503.
		/// Reset times from both header families are copied onto every result.
		/// </summary>
		static StrideResponse ValidateResponse(string requestDescription, IRestResponse response)
		{
			DateTime? resetTime = GetResetTimeFromHeaders(response, headerPrefix: "X-Ratelimit-");

			DateTime? floodResetTime = GetResetTimeFromHeaders(response, headerPrefix: "X-FloodControl-");

			StrideResponse strideResponse = new StrideResponse(true, response.StatusCode,
				resetDateTimeUtc: resetTime, floodControlResetDateTimeUtc: floodResetTime);

			if (response.StatusCode == HttpStatusCode.OK ||
				response.StatusCode == HttpStatusCode.NoContent ||
				response.StatusCode == HttpStatusCode.Created ||
				response.StatusCode == HttpStatusCode.Accepted)
			{
				return strideResponse;
			}
			else
			{
				strideResponse.Result = false;

				if (string.IsNullOrEmpty(response.ErrorMessage) == false ||
					(response.ErrorException != null && string.IsNullOrEmpty(response.ErrorException.Message) == false))
				{
					strideResponse.Retry = false;
					strideResponse.ErrorMessage = $"An error occurred while {requestDescription}. The response error message was: {(response.ErrorMessage ?? response.ErrorException.Message)}.";
				}
				else if (response.StatusCode == (HttpStatusCode)429 || (response.StatusDescription != null && response.StatusDescription.IndexOf("exceeded the rate limit", StringComparison.OrdinalIgnoreCase) >= 0))
				{
					strideResponse.Retry = true;

					// PublisherPauseUntilTime is set only when the headers give no future reset
					// time; a future header time is only named in the message. Example: a 429 with
					// no headers gives a pause ending ten seconds from now.
					if (resetTime == null || resetTime < DateTime.UtcNow)
					{
						resetTime = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterTooManyRequests);
						strideResponse.PublisherPauseUntilTime = resetTime;
					}

					strideResponse.ErrorMessage = $"The rate limit has been exceeded. The response status code was {response.StatusCode}. Waiting until {resetTime.Value.ToLocalTime():G} before retrying";
				}
				else
				{
					string retryText = string.Empty;
					if (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.ServiceUnavailable)
					{
						strideResponse.Retry = true;

						if (resetTime == null || resetTime < DateTime.UtcNow)
						{
							resetTime = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterServiceFailure);
							strideResponse.PublisherPauseUntilTime = resetTime;
						}

						retryText = $" Waiting until {resetTime.Value.ToLocalTime():G} before retrying";
					}

					// The service's text comes from the first present key among message,
					// error_description and error in a JSON body; a body that is not JSON, or has
					// none of them, is quoted whole.
					JObject jResult = null;

					string errorMessage = $"An error occurred while {requestDescription}. The response status code was {response.StatusCode}.";

					if (response.Content == null)
					{
						errorMessage += $" The response content was null.";
					}
					else
					{
						if (string.IsNullOrWhiteSpace(response.Content) == false)
						{
							try
							{
								jResult = JObject.Parse(response.Content);
							}
							catch (JsonReaderException)
							{
								jResult = null;
							}
						}

						JToken descriptionJToken = null;

						if (jResult != null)
						{
							descriptionJToken = jResult["message"];
							if (descriptionJToken == null)
								descriptionJToken = jResult["error_description"];
							if (descriptionJToken == null)
								descriptionJToken = jResult["error"];
						}

						string description = (descriptionJToken == null) ? response.Content : descriptionJToken.Value<string>();

						if (string.IsNullOrWhiteSpace(description) == false)
							errorMessage += $" The message from the Stride service was: {description}.";
					}

					strideResponse.ErrorMessage = $"{errorMessage}{retryText}";
				}

				return strideResponse;
			}
		}


		/// <summary>
		/// Reads the &lt;prefix&gt;Remaining and &lt;prefix&gt;Reset headers. A missing or
		/// non-integer Remaining counts as unlimited, and any value of 2 or more returns null, so a
		/// reset time is reported only when at most one request remains. Reset is in Unix seconds.
		/// Example: Remaining "1" with Reset "90" gives a time far more than an hour ago, which
		/// becomes five minutes from now.
		/// </summary>
		static DateTime? GetResetTimeFromHeaders(IRestResponse response, string headerPrefix)
		{
			Parameter remainingHeader = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Remaining", StringComparison.OrdinalIgnoreCase));
			int remaining;
			if (remainingHeader == null || !int.TryParse((string)remainingHeader.Value, out remaining))
				remaining = int.MaxValue;

			if (remaining >= 2)
				return null;

			Parameter resetHeader = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Reset", StringComparison.OrdinalIgnoreCase));

			DateTime? resetTime = null;
			if (resetHeader != null)
			{
				string resetValue = (string)resetHeader.Value;
				if (string.IsNullOrWhiteSpace(resetValue) == false)
					resetTime = UnixTimeToDateTime(resetValue);
			}

			if (resetTime != null && resetTime < DateTime.UtcNow.AddMinutes(-60))
				resetTime = DateTime.UtcNow.AddMinutes(5);  // the time in the future is more than an hour ago, so for some reason the service is returning the time in the past. wait 5 minutes before retry

			return resetTime;
		}


		/// <summary>
		/// Stores the configuration and builds the RestClient with UTF-8 encoding; it must run
		/// before SendMessage. Errors are logged, not rethrown, and fields assigned before a
		/// failure keep their new values. So a malformed base address from the environment leaves a
		/// client without a base URL.
		/// </summary>
		public void CreateClient(string cloudId, string clientId, string accessTokenOrClientSecret,
									string defaultConversation = null, StrideMessageFormat defaultMessageFormat = StrideMessageFormat.Default,
									bool throwValidationExceptions = false)
		{
			try
			{
				// Whitespace-only input is stored as null.
				_defaultConversation = (string.IsNullOrWhiteSpace(defaultConversation)) ? null : defaultConversation;
				_defaultMessageFormat = defaultMessageFormat;
				_clientId = clientId;
				_cloudId = cloudId;
				_accessTokenOrClientSecret = accessTokenOrClientSecret;

				_client = new RestClient();
				_client.BaseUrl = new Uri(_atlassianApiBaseUrl);
				_client.UserAgent = "IxdarelCI";
				_client.Encoding = Encoding.UTF8;

				_log.Debug("Stride Notification Sender", $"Created Stride client with clientId {_clientId} for service at {_atlassianApiBaseUrl}");
			}
			catch (Exception ex)
			{
				_log.Error("Stride Notification Sender",
					$"Error creating Stride client with clientId {_clientId} for service at {_atlassianApiBaseUrl}. Error Message: {ex.Message}");
			}
		}

		/// <summary>
		/// Clears the RestClient's registered content handlers; does nothing if CreateClient never
		/// ran.
		/// </summary>
		public void Dispose()
		{
			if (_client == null)
				return;

			_client.ClearHandlers();
		}



		/// <summary>
		/// Parses Unix seconds with the invariant culture, allowing a fraction, a sign, thousands
		/// separators and surrounding spaces, so "1.5" yields the epoch plus 1.5 seconds. Text that
		/// does not parse gives null, and a number outside DateTime's range makes AddSeconds throw.
		/// </summary>
		static DateTime? UnixTimeToDateTime(string text)
		{
			DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			double result;

			if (double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
				dateTime = dateTime.AddSeconds(result);
			else
				return null;

			return dateTime;
		}
	}
}
