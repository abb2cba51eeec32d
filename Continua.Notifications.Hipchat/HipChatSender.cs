/*
 * Sends notifications to the HipChat v2 REST API through RestSharp, either to a room or to a
 * single user, and turns each HTTP response into a HipChatResponse that says whether it worked,
 * whether to retry and when to resume. CreateClient must run first: it stores the token, default
 * room, sender label and format, notify and card options in fields and builds the client that
 * SendMessage reads. SendMessage validates the target, optionally unwraps a card from a JSON
 * wrapper via GetCardJson, posts the request, and reads rate-limit and flood-control headers
 * through GetResetTimeFromHeaders and UnixTimeToDateTime.
 */
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Continua.Notifications.Hipchat
{
    public sealed class HipChatSender
    {
        /// <summary>
        /// Fallback pause after a rate-limit response, used when the headers give no reset time or
        /// one already in the past.
        /// </summary>
        private const Int32 _delayInSecondsAfterTooManyRequests = 10;
        /// <summary>
        /// Fallback pause after a 500 or 503 response, used on the same terms as the rate-limit
        /// delay.
        /// </summary>
        private const Int32 _delayInSecondsAfterServiceFailure = 30;
        private readonly ISimpleLogger _log;
        private RestClient _client;
        private string _accessToken;
        private string _defaultRoom;
        private string _fromLabel;
        /// <summary>
        /// Null html format and null send-card both end up treated as false by SendMessage; _notify
        /// is passed into the request body as it stands.
        /// </summary>
        private bool? _htmlMessageFormat;
        private bool? _notify;
        private bool? _sendCard;

        public HipChatSender (ISimpleLogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Expects a wrapper object with an optional BackgroundColour enum name and a Card object,
        /// and returns the Card's JSON text or null. The colour is set whenever it parses, even if
        /// Card is missing and null is returned, so SendMessage can still use it. Malformed JSON
        /// makes JToken.Parse throw, which SendMessage catches.
        /// </summary>
        private string GetCardJson (string json, out HipChatNotificationColour? colour)
        {
            colour = null;
            if (String.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            json = json.Trim();
            // Cheap brace test rejects arrays, scalars and plain text before any parsing is
            // attempted.
            if (!json.StartsWith("{") || !json.EndsWith("}"))
            {
                return null;
            }

            var wrapper = JToken.Parse(json);
            if (wrapper == null)
            {
                return null;
            }

            var colourToken = wrapper["BackgroundColour"];
            if (colourToken != null && Enum.TryParse(colourToken.Value<string>(), out HipChatNotificationColour c))
            {
                colour = c;
            }

            var cardToken = wrapper["Card"];
            if (cardToken == null)
            {
                return null;
            }

            var cardJson = cardToken.ToString();
            if (cardJson == null)
            {
                return null;
            }

            cardJson = cardJson.Trim();
            // Re-checking the braces rejects a Card value that is an array or a number rather than
            // an object.
            if (!cardJson.StartsWith("{") || !cardJson.EndsWith("}"))
            {
                return null;
            }

            return cardJson;
        }

        public HipChatResponse SendMessage (string message, HipChatSendToType sendTo, HipChatNotificationColour backgroundColour, string cardJson = null, string room = null, string user = null, bool? htmlMessageFormat = null)
        {
            // A blank room argument falls back to the configured default, which CreateClient
            // stores as null when blank.
            if (String.IsNullOrWhiteSpace(room))
            {
                room = _defaultRoom;
            }
            // Missing targets fail here before any network call, with no retry or pause
            // information.
            if (sendTo == HipChatSendToType.Room && String.IsNullOrWhiteSpace(room))
            {
                return new HipChatResponse(false, "No room was supplied when sending HipChat room notification");
            }
            if (sendTo == HipChatSendToType.User && String.IsNullOrWhiteSpace(user))
            {
                return new HipChatResponse(false, "No user was supplied when sending HipChat user notification");
            }

            var targetDisplay = sendTo == HipChatSendToType.User ? "user '" + user + "'" : "room '" + room + "'";

            // An explicit argument wins over the configured value; if both are null the message is
            // sent as text.
            htmlMessageFormat = htmlMessageFormat ?? _htmlMessageFormat.GetValueOrDefault();
            var messageFormat = htmlMessageFormat.Value ? "html" : "text";
            _log.Debug("HipChat Notification Sender", "Sending HipChat message '" + message + "' to " + targetDisplay + " in format '" + messageFormat + "'");

            dynamic cardObject = null;
            HipChatNotificationColour? cardColour = null;
            // Cards are only considered when send-card was enabled in CreateClient and card text
            // was supplied.
            if (_sendCard.HasValue && _sendCard.Value && !String.IsNullOrWhiteSpace(cardJson))
            {
                try
                {
                    cardJson = GetCardJson(cardJson, out cardColour);
                    // Deserialising to ExpandoObject makes the card serialise as a nested JSON
                    // object in the body instead of a quoted string.
                    cardObject = cardJson == null ? null : JsonConvert.DeserializeObject<ExpandoObject>(cardJson);
                }
                catch (Exception e)
                {
                    return new HipChatResponse(false, "An error occurred while deserialising the card json when sending an HipChat notification to " + targetDisplay + ". Details: " + e.Message);
                }
            }

            var resource = sendTo == HipChatSendToType.User ? "/v2/user/" + user + "/message" : "/v2/room/" + room + "/notification";
            var sendNotificationRequest = new RestRequest();
            sendNotificationRequest.Resource = resource;
            sendNotificationRequest.AddHeader("Content-Type", "application/json");
            sendNotificationRequest.AddHeader("Authorization", "Bearer " + _accessToken);
            sendNotificationRequest.RequestFormat = DataFormat.Json;
            sendNotificationRequest.Method = Method.POST;
            // User messages carry only the text, format and notify flag; the sender label, colour
            // and card apply to room notifications only.
            if (sendTo == HipChatSendToType.User)
            {
                sendNotificationRequest.AddJsonBody(new
                {
                    message,
                    message_format = messageFormat,
                    notify = _notify
                });
            }
            else
            {
                sendNotificationRequest.AddJsonBody(new
                {
                    from = _fromLabel,
                    message,
                    message_format = messageFormat,
                    notify = _notify,
                    color = (cardColour ?? backgroundColour).ToString().ToLower(),
                    card = cardObject
                });
            }

            var response = _client.Execute(sendNotificationRequest);

            // Both header sets are read before the status check, so successful results also carry
            // reset times when few calls remain.
            var rateLimitResetUtc = GetResetTimeFromHeaders(response, "X-Ratelimit-");
            var floodControlResetUtc = GetResetTimeFromHeaders(response, "X-FloodControl-");

            var result = new HipChatResponse(true, null, rateLimitResetUtc, floodControlResetUtc);
            // Only these four 2xx statuses count as success; any other status, including other 2xx
            // codes, falls through to failure handling.
            if (response.StatusCode == HttpStatusCode.OK ||
                response.StatusCode == HttpStatusCode.NoContent ||
                response.StatusCode == HttpStatusCode.Created ||
                response.StatusCode == HttpStatusCode.Accepted)
            {
                return result;
            }

            result.Result = false;
            // A non-empty RestSharp error message or exception means no usable HTTP answer, and
            // this is reported without retry.
            if (!String.IsNullOrEmpty(response.ErrorMessage) || (response.ErrorException != null && !String.IsNullOrEmpty(response.ErrorException.Message)))
            {
                result.Retry = false;
                result.ErrorMessage = "An error occurred while sending a HipChat message to " + targetDisplay + ". The response error message was: " + (response.ErrorMessage ?? response.ErrorException.Message) + ".";
                return result;
            }

            // Rate limiting is detected by status 429 or by the status description text, because
            // either may signal it.
            if (response.StatusCode == (HttpStatusCode)429 || (response.StatusDescription != null && response.StatusDescription.IndexOf("exceeded the rate limit", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                result.Retry = true;
                // When the headers gave no future reset time, a pause ten seconds from now is set;
                // otherwise the header time already passed to the constructor stands.
                if (rateLimitResetUtc == null || rateLimitResetUtc < DateTime.UtcNow)
                {
                    rateLimitResetUtc = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterTooManyRequests);
                    result.PublisherPauseUntilTime = rateLimitResetUtc;
                }

                // The resume time is shown in local time using the general date-time format.
                result.ErrorMessage = string.Format("The rate limit has been exceeded. The response status code was {0}. Waiting until {1} before retrying", response.StatusCode, rateLimitResetUtc.Value.ToLocalTime().ToString("G"));
                return result;
            }

            var additionalMessage = string.Empty;
            // Server errors are retried after a thirty-second fallback pause unless the rate-limit
            // reset is still in the future.
            if (response.StatusCode == HttpStatusCode.InternalServerError ||
                response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                result.Retry = true;
                if (rateLimitResetUtc == null || rateLimitResetUtc < DateTime.UtcNow)
                {
                    rateLimitResetUtc = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterServiceFailure);
                    result.PublisherPauseUntilTime = rateLimitResetUtc;
                }

                additionalMessage = " Waiting until " + rateLimitResetUtc.Value.ToLocalTime().ToString("G") + " before retrying";
            }

            JObject obj = null;
            var errorMessage = string.Format("An error occurred while sending a HipChat message to {0}. The response status code was {1}.", targetDisplay, response.StatusCode);
            if (response.Content == null)
            {
                errorMessage += " The response content was null.";
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(response.Content))
                {
                    try
                    {
                        // A body that is not JSON is kept as raw text for the message below.
                        obj = JObject.Parse(response.Content);
                    }
                    catch (JsonReaderException)
                    {
                        obj = null;
                    }
                }

                var jError = obj?["error"];
                // Prefers error.message, then the whole error token, then the raw body; for
                // example the body {"error":{"message":"Room not found"}} yields "Room not found".
                var error = jError == null ? response.Content : jError["message"] == null ? jError.ToString() : jError["message"].Value<string>();
                if (!String.IsNullOrWhiteSpace(error))
                {
                    errorMessage = errorMessage + " The message from the HipChat service was: " + error + ".";
                }
            }

            // Any retry wait note goes after the service's message.
            result.ErrorMessage = errorMessage + additionalMessage;
            return result;
        }

        /// <summary>
        /// Returns a UTC time only when the Remaining header reports fewer than two calls; a
        /// missing or unparseable header counts as unlimited and yields null.
        /// </summary>
        private static DateTime? GetResetTimeFromHeaders (IRestResponse response, string headerPrefix)
        {
            var remainingCalls = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Remaining", StringComparison.OrdinalIgnoreCase));
            if (remainingCalls == null || !Int32.TryParse((string)remainingCalls.Value, out var remaining))
            {
                remaining = Int32.MaxValue;
            }

            if (remaining >= 2)
            {
                return null;
            }

            // Reset is read as Unix seconds; if it is absent or blank the result stays null.
            var reset = response.Headers.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Reset", StringComparison.OrdinalIgnoreCase));
            DateTime? resetUtc = null;
            if (reset != null)
            {
                var resetTime = (string)reset.Value;
                if (!String.IsNullOrWhiteSpace(resetTime))
                {
                    resetUtc = UnixTimeToDateTime(resetTime);
                }
            }

            // A reset more than an hour in the past is treated as bogus and replaced by five
            // minutes from now. For example, Reset "90" decodes to ninety seconds after the epoch
            // and becomes now plus five minutes. A null value compares false and stays null.
            if (resetUtc < DateTime.UtcNow.AddMinutes(-60))
            {
                resetUtc = DateTime.UtcNow.AddMinutes(5);
            }

            return resetUtc;
        }

        /// <summary>
        /// Exceptions such as a null or malformed base URL are only logged, not rethrown, so the
        /// caller gets no signal and later sends may fail.
        /// </summary>
        public void CreateClient (string apiBaseUrl, string accessToken, string defaultRoom = null, bool? htmlMessageFormat = null, string fromLabel = null, bool? notify = null, bool? sendCard = null, bool throwValidationExceptions = false)
        {
            try
            {
                _defaultRoom = String.IsNullOrWhiteSpace(defaultRoom) ? null : defaultRoom;
                _accessToken = accessToken;
                _fromLabel = fromLabel;
                _htmlMessageFormat = htmlMessageFormat;
                _notify = notify;
                _sendCard = sendCard;

                _client = new RestClient();
                _client.BaseUrl = new Uri(apiBaseUrl);
                _client.UserAgent = "ContinuaCI";
                _client.Encoding = Encoding.UTF8;
                _log.Debug("HipChat Notification Sender", "Created HipChat client for service at " + apiBaseUrl);
            }
            catch (Exception exc)
            {
                _log.Error("HipChat Notification Sender", "Error creating HipChat client for service at " + apiBaseUrl + ". Error Message: " + exc.Message);
            }
        }

        /// <summary>
        /// Does nothing when no client was ever created.
        /// </summary>
        public void Dispose ()
        {
            if (_client == null)
            {
                return;
            }
            _client.ClearHandlers();
        }

        /// <summary>
        /// Accepts fractional seconds and group separators in invariant culture and returns null
        /// for text that is not a number. Values far outside the DateTime range make AddSeconds
        /// throw.
        /// </summary>
        private static DateTime? UnixTimeToDateTime (string text)
        {
            var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (!double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var seconds))
            {
                return null;
            }

            return unixEpoch.AddSeconds(seconds);
        }
    }
}
