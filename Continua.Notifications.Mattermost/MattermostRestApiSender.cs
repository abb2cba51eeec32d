/*
 * Sends chat notifications to a Mattermost server through its v4 REST API. CreateClient must run
 * first: it builds the RestClient and stores the token, team name and default channel that every
 * later request reads. SendMessage turns the target into a channel id and then posts the message,
 * with optional attachments, to /posts. A target starting with "@" becomes a direct-message
 * channel, and any other target is looked up as a channel in the team. Every response passes
 * through ValidateResponse, which turns the status code and rate-limit headers into a
 * MattermostResponse holding success, retry advice, a pause time and an error message.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;

namespace Continua.Notifications.Mattermost
{
    /// <summary>
    /// Each instance holds one client, and each CreateClient call overwrites the shared fields, so
    /// all later sends use the most recent configuration.
    /// </summary>
    public sealed class MattermostRestApiSender : IMattermostSender, IDisposable
    {
        #region Fields (7)

        /// <summary>
        /// Fallback pause when a 429 response gives no future reset time; a rejection at 12:00:00
        /// UTC pauses until 12:00:10.
        /// </summary>
        private const int _delayInSecondsAfterTooManyRequests = 10;
        /// <summary>
        /// Fallback pause for 500 and 503 responses that carry no future reset time.
        /// </summary>
        private const int _delayInSecondsAfterServiceFailure = 30;
        private readonly ISimpleLogger _log;
        private RestClient _client;
        /// <summary>
        /// Sent as a Bearer token in the Authorization header of every request.
        /// </summary>
        private string _personalAccessToken;
        /// <summary>
        /// Null when CreateClient received a blank default, so SendMessage then fails with no
        /// channel unless the caller passes one.
        /// </summary>
        private string _defaultChannel;
        /// <summary>
        /// Only GetChannelId reads it; direct messages do not need a team.
        /// </summary>
        private string _teamName;

        #endregion Fields

        #region Constructors (1)

        public MattermostRestApiSender(ISimpleLogger log)
        {
            _log = log;
        }

        #endregion Constructors

        #region Methods (10)

        /// <summary>
        /// Looks up a named channel inside _teamName and reads the "id" field of the reply. On any
        /// failure, or when the body is blank, channelId stays empty. The validated response is
        /// returned, so callers check Result before using the id.
        /// </summary>
        private MattermostResponse GetChannelId(string channelName, out string channelId)
        {
            channelId = string.Empty;

            // Fails before any request is sent when no team was configured.
            if (string.IsNullOrWhiteSpace(_teamName))
                return new MattermostResponse(false, "No team name has been provided while getting the channel id for channel with name '" + channelName + "'");

            // The team and channel names are concatenated into the path as given, without
            // escaping.
            var resource = "/teams/name/" + _teamName + "/channels/name/" + channelName;
            var request = new RestRequest { Resource = resource };
            request.AddHeader("Authorization", "Bearer " + _personalAccessToken);
            request.Method = Method.GET;
            request.RequestFormat = DataFormat.Json;
            var response = _client.Execute(request);
            var validateResponse = ValidateResponse("getting the channel id for channel with name '" + channelName + "' in team with name '" + _teamName + "'", response);
            if (!validateResponse.Result)
                return validateResponse;

            // A successful response with blank content yields success with an empty id.
            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                var idToken = JObject.Parse(response.Content)["id"];
                channelId = idToken.Value<string>();
            }

            return validateResponse;
        }

        /// <summary>
        /// Opening a direct channel needs both member ids, so this sends three requests in order.
        /// It asks for the token owner's id, then the recipient's id by username, then POSTs both
        /// to /channels/direct. The first failing step returns its response at once, and the later
        /// requests are not sent.
        /// </summary>
        private MattermostResponse GetDirectMessageChannelId(string username, out string channelId)
        {
            channelId = string.Empty;

            var validateResponse = GetLoggedInUserId(out var loggedInUserId);
            if (!validateResponse.Result)
                return validateResponse;

            // A successful lookup can still leave the id empty when the body was blank, so the id
            // is checked apart from Result.
            if (string.IsNullOrWhiteSpace(loggedInUserId))
                return new MattermostResponse(false, "No id found for logged-in user while creating a direct channel for sending message to user with username '" + username + "'");

            validateResponse = GetUserId(username, out var userId);
            if (!validateResponse.Result)
                return validateResponse;

            if (string.IsNullOrWhiteSpace(userId))
                return new MattermostResponse(false, "No id found for recipient user while creating a direct channel for sending message to user with username '" + username + "'");

            var resource = "/channels/direct";
            var request = new RestRequest { Resource = resource };
            request.AddHeader("Authorization", "Bearer " + _personalAccessToken);
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;
            // The body is a two-element JSON array of user ids, with the sender first.
            var body = new[] { loggedInUserId, userId };
            request.AddJsonBody(body);
            var response = _client.Execute(request);
            validateResponse = ValidateResponse("creating a direct channel for sending message to user with username '" + username + "'", response);
            if (!validateResponse.Result)
                return validateResponse;

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                var idToken = JObject.Parse(response.Content)["id"];
                channelId = idToken.Value<string>();
            }

            return validateResponse;
        }

        /// <summary>
        /// Finds the user who owns the access token via GET /users/me.
        /// </summary>
        private MattermostResponse GetLoggedInUserId(out string userId)
        {
            userId = string.Empty;

            var resource = "/users/me";
            var request = new RestRequest { Resource = resource };
            request.AddHeader("Authorization", "Bearer " + _personalAccessToken);
            request.Method = Method.GET;
            request.RequestFormat = DataFormat.Json;
            var response = _client.Execute(request);
            var validateResponse = ValidateResponse("getting the user id for logged in user", response);
            if (!validateResponse.Result)
                return validateResponse;

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                var idToken = JObject.Parse(response.Content)["id"];
                userId = idToken.Value<string>();
            }

            return validateResponse;
        }

        /// <summary>
        /// Turns a username into its user id via GET /users/username/{name}.
        /// </summary>
        private MattermostResponse GetUserId(string username, out string userId)
        {
            userId = string.Empty;

            var resource = "/users/username/" + username;
            var request = new RestRequest { Resource = resource };
            request.AddHeader("Authorization", "Bearer " + _personalAccessToken);
            request.Method = Method.GET;
            request.RequestFormat = DataFormat.Json;
            var response = _client.Execute(request);
            var validateResponse = ValidateResponse("getting the user id for user with username '" + username + "'", response);
            if (!validateResponse.Result)
                return validateResponse;

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                var idToken = JObject.Parse(response.Content)["id"];
                userId = idToken.Value<string>();
            }

            return validateResponse;
        }

        public MattermostResponse SendMessage(string message, string attachmentsJson, string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
                channel = _defaultChannel;

            // Trimming happens after the default is applied, so a padded default is trimmed too.
            channel = channel?.Trim();

            if (string.IsNullOrWhiteSpace(channel) || (channel.StartsWith("@") && string.IsNullOrWhiteSpace(channel.Substring(1))))
                return new MattermostResponse(false, "No channel has been provided while sending an Mattermost notification");

            MattermostResponse validateResponse;
            string channelId;

            if (channel.StartsWith("@"))
            {
                _log.Debug("Mattermost REST API Sender", "Getting direct message channel id for sending Mattermost message '" + message + "' to '" + channel + "'");
                validateResponse = GetDirectMessageChannelId(channel.Substring(1), out channelId);
            }
            else
            {
                _log.Debug("Mattermost REST API Sender", "Getting channel id for sending Mattermost message '" + message + "' to '" + channel + "'");
                validateResponse = GetChannelId(channel, out channelId);
            }

            // A lookup failure is returned unchanged, so the caller still sees its Retry flag and
            // pause time.
            if (!validateResponse.Result)
            {
                _log.Debug("Mattermost REST API Sender", "Failed to get channel id for sending Mattermost message '" + message + "' to '" + channel + "'");
                return validateResponse;
            }

            _log.Debug("Mattermost REST API Sender", "Sending Mattermost message '" + message + "' to '" + channel + "'");
            var request = new RestRequest { Resource = "/posts" };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _personalAccessToken);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.POST;
            // attachmentsJson must be a JSON array of objects. Each object becomes an
            // ExpandoObject, so any fields it holds pass through into props.attachments.
            object attachments = null;
            if (attachmentsJson != null)
            {
                try
                {
                    _log.Debug("Mattermost REST API Sender", "Deserialising attachments json before sending Mattermost message '" + message + "' to '" + channel + "'");
                    attachments = JsonConvert.DeserializeObject<System.Collections.Generic.List<ExpandoObject>>(attachmentsJson);
                }
                catch (Exception exception)
                {
                    // Malformed attachments end the send here, and nothing is posted.
                    var error = "An error occurred while deserialising the json in the attachments template when sending an Mattermost notification to " + channel + ". Details: " + exception.Message;
                    _log.Debug("Mattermost REST API Sender", error);
                    return new MattermostResponse(false, error);
                }
            }
            // The anonymous type's property names become the JSON keys channel_id, message and
            // props.
            var body = new { channel_id = channelId, message, props = new { attachments } };
            request.AddJsonBody(body);
            var response = _client.Execute(request);
            validateResponse = ValidateResponse("sending a Mattermost notification to channel " + channel, response);

            return validateResponse;
        }

        /// <summary>
        /// Reads the headers named prefix plus "Limit", "Remaining" and "Reset". rateLimit stays -1
        /// unless Limit parses as an int. A reset time is considered only when Remaining parses to
        /// a value below 2. A missing or unparsable Remaining counts as int.MaxValue, so null is
        /// returned.
        /// </summary>
        private static DateTime? GetResetTimeFromHeaders(IRestResponse response, string headerPrefix, out int rateLimit)
        {
            rateLimit = -1;
            var limitHeader = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Limit", StringComparison.OrdinalIgnoreCase));
            if (limitHeader != null && int.TryParse((string)limitHeader.Value, out var limit))
                rateLimit = limit;

            var remainingHeader = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Remaining", StringComparison.OrdinalIgnoreCase));
            int remaining;
            if (remainingHeader == null || !int.TryParse((string)remainingHeader.Value, out remaining))
                remaining = int.MaxValue;

            if (remaining >= 2)
                return null;

            var resetTimeHeader = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Reset", StringComparison.OrdinalIgnoreCase));
            DateTime? resetTime = null;
            if (resetTimeHeader != null)
            {
                if (!string.IsNullOrWhiteSpace((string)resetTimeHeader.Value))
                    resetTime = UnixTimeToDateTime((string)resetTimeHeader.Value);
            }

            // A reset time more than an hour in the past becomes five minutes from now. For
            // example, a Reset of 60 means 60 seconds after the Unix epoch and is replaced. A null
            // reset time compares false and stays null.
            if (resetTime < DateTime.UtcNow.AddMinutes(-60))
            {
                resetTime = DateTime.UtcNow.AddMinutes(5);
            }

            return resetTime;
        }

        /// <summary>
        /// Parses seconds since the Unix epoch in invariant culture, with fractions, sign and
        /// thousands separators allowed. Unparsable text yields null.
        /// </summary>
        private static DateTime? UnixTimeToDateTime(string text)
        {
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (!double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            {
                return null;
            }
            return dt.AddSeconds(d);
        }

        /// <summary>
        /// Success means status 200, 201, 202 or 204, and even then RateLimit from the headers is
        /// reported. Failures are checked in order: a transport error, then rate limiting, then a
        /// server failure, then any other error body.
        /// </summary>
        private static MattermostResponse ValidateResponse(string requestDescription, IRestResponse response)
        {
            var successResult = new MattermostResponse(true);
            var resetTimeAfter = GetResetTimeFromHeaders(response, "X-Ratelimit-", out var rateLimit);
            successResult.RateLimit = rateLimit;
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.Accepted)
                return successResult;

            // failResult is the same object as successResult, so the RateLimit set above carries
            // into every failure result.
            var failResult = successResult;
            failResult.Result = false;
            // An error message from RestSharp means no usable HTTP response was received; this is
            // reported with Retry set to false.
            if (!string.IsNullOrEmpty(response.ErrorMessage) || (response.ErrorException != null && !string.IsNullOrEmpty(response.ErrorException.Message)))
            {
                failResult.Retry = false;
                failResult.ErrorMessage = "An error occurred while " + requestDescription + ". The response error message was: " + (response.ErrorMessage ?? response.ErrorException.Message) + ".";
                return failResult;
            }

            //Too Many Requests
            if (response.StatusCode == (HttpStatusCode)429 || (response.StatusDescription != null && response.StatusDescription.IndexOf("exceeded the rate limit", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Rate limiting is matched by status 429 or by "exceeded the rate limit" in the
                // status description.
                failResult.Retry = true;
                // PublisherPauseUntilTime is set to a future reset time from the headers, or to
                // the fallback delay when no usable reset time exists.
                if (!resetTimeAfter.HasValue || resetTimeAfter < DateTime.UtcNow)
                {
                    resetTimeAfter = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterTooManyRequests);
                }
                failResult.PublisherPauseUntilTime = resetTimeAfter;

                failResult.ErrorMessage = string.Format("The rate limit has been exceeded. The response status code was {0}. Waiting until {1} before retrying", response.StatusCode, resetTimeAfter.Value.ToLocalTime().ToString("G"));
                return failResult;
            }

            var pauseInformation = string.Empty;
            if (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // Status 500 and 503 are also marked for retry, and the wait time is added to the
                // message.
                failResult.Retry = true;
                // A future reset time from the headers only goes into the message text;
                // PublisherPauseUntilTime is set here only for the fallback delay.
                if (!resetTimeAfter.HasValue || resetTimeAfter < DateTime.UtcNow)
                {
                    resetTimeAfter = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterServiceFailure);
                    failResult.PublisherPauseUntilTime = resetTimeAfter;
                }

                pauseInformation = " Waiting until " + resetTimeAfter.Value.ToLocalTime().ToString("G") + " before retrying";
            }

            JObject errorMessageObj = null;
            // Base message; details from the content and any pause information are appended to it.
            var errorMessage = string.Format("An error occurred while {0}. The response status code was {1}.", requestDescription, response.StatusCode);
            if (response.Content == null)
            {
                errorMessage += " The response content was null.";
            }
            else
            {
                // Whitespace-only content is left unparsed; content that is not a JSON object is
                // reported as raw content.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    try
                    {
                        errorMessageObj = JObject.Parse(response.Content);
                    }
                    catch (JsonReaderException)
                    {
                        errorMessageObj = null;
                    }
                }

                JToken errorMessageToken = null;
                if (errorMessageObj != null)
                {
                    // Prefers "detailed_error" and falls back to "message" when that key is
                    // missing or blank.
                    errorMessageToken = errorMessageObj["detailed_error"];
                    if (errorMessageToken == null || string.IsNullOrWhiteSpace(errorMessageToken.Value<string>()))
                        errorMessageToken = errorMessageObj["message"];
                }

                // When no token was found, the raw content is reported, for example an HTML error
                // page or a JSON array that JObject.Parse rejected.
                var errorMessageText = errorMessageToken == null ? response.Content : errorMessageToken.Value<string>();
                if (!string.IsNullOrWhiteSpace(errorMessageText))
                    errorMessage += " The message from the Mattermost service was: " + errorMessageText + ".";
            }

            failResult.ErrorMessage = errorMessage + pauseInformation;
            return failResult;
        }

        /// <summary>
        /// Must be called before SendMessage. A trailing path delimiter is removed from the trimmed
        /// server URL before "/api/v4" is appended. Exceptions such as an invalid URI are logged,
        /// not thrown. _client may already be replaced by then, while the token, team and
        /// default-channel fields keep their earlier values.
        /// </summary>
        public void CreateClient(string serverUrl, string accessToken, string teamName, string defaultChannel = null)
        {
            try
            {
                var baseUrl = serverUrl.Trim().RemoveTrailingPathDelimiter() + "/api/v4";
                _client = new RestClient();
                _client.BaseUrl = new Uri(baseUrl);
                _client.UserAgent = "IxdarelCI";
                _client.Encoding = Encoding.UTF8;
                _personalAccessToken = accessToken;
                _teamName = teamName;
                // A blank default channel is stored as null.
                _defaultChannel = string.IsNullOrWhiteSpace(defaultChannel) ? null : defaultChannel;
                _log.Debug("Mattermost REST API Sender", "Created Mattermost REST API client for channel '" + defaultChannel + "'");
            }
            catch (Exception exception)
            {
                _log.Error("Mattermost REST API Sender", "Error creating Mattermost REST API client for channel '" + defaultChannel + "'. Error Message: " + exception.Message);
            }
        }

        public void Dispose()
        {
            // Returns early when CreateClient has never run.
            if (_client == null)
                return;

            // Clearing the client's handlers is the only cleanup done here.
            _client.ClearHandlers();
        }

        #endregion Methods
    }
}
