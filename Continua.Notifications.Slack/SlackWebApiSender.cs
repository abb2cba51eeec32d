/*
 * Posts messages to the Slack Web API's chat.postMessage method through a RestSharp client and
 * turns each reply into a SlackResponse. CreateClient must run first. It builds the client, stores
 * the bearer token and keeps default channel, icon and user name values. SendMessage falls back to
 * these defaults when a caller passes blank values. SendMessage then builds a JSON body,
 * optionally parsing the caller's attachments JSON, and executes the request. It sorts the reply
 * into success, unreadable, empty or a Slack error, and flags rate limits with the delay to wait.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Continua.API.PlugIns;

namespace Continua.Notifications.Slack
{
    public sealed class SlackWebApiSender : ISlackSender
    {
        readonly ISimpleLogger _log;
        private RestClient _client;
        /// <summary>
        /// Set by CreateClient and sent as a bearer token on every request.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// Each default is null when CreateClient received a blank value, so a blank argument at
        /// send time stays null.
        /// </summary>
        private string _defaultChannel;
        private string _defaultIconEmoji;
        private string _defaultIconUrl;
        private string _defaultUserName;

        public SlackWebApiSender(ISimpleLogger log)
        {
            _log = log;
        }
        public SlackResponse SendMessage(string message, string attachmentsJson = null, string channel = null, string iconEmoji = null,
            string iconUrl = null, string username = null)
        {
            // Null, empty and whitespace-only arguments all fall back to the defaults set in
            // CreateClient.
            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = _defaultChannel;
            }
            if (string.IsNullOrWhiteSpace(iconEmoji))
            {
                iconEmoji = _defaultIconEmoji;
            }

            if (string.IsNullOrWhiteSpace(iconUrl))
            {
                iconUrl = _defaultIconUrl;
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                username = _defaultUserName;
            }

            _log.Debug("Slack Web Api Sender", $"Sending Slack message '{message}' to '{channel}'");

            // The resource is relative to the base URL chosen in CreateClient.
            var request = new RestRequest() { Resource = "/chat.postMessage" };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer "+ _accessToken);

            // serialize the payload as the base of the request. Format is json.
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.POST; // Slack Method for posting messages
            
            // Stays null when no attachments JSON is given, so the body's attachments field is
            // null.
            dynamic dynAttachments = null;

            // lets convert it into dynamic json (expando objects).
            if (attachmentsJson != null) // allow this to be null - it means we don't send attachments.
            {
                // Malformed attachments JSON makes the method return a failed response before any
                // request is sent.
                try
                {
                    //deserialise the list of attachment objects (dynamic expando)
                    dynAttachments = JsonConvert.DeserializeObject<List<ExpandoObject>>(attachmentsJson);
                }
                catch (Exception ex)
                {
                    var msgError = "An error occurred while deserialising the json in the attachments template when sending an Slack notification to " + channel + ". Details: " + ex.Message;
                    return new SlackResponse(false, msgError);
                }
            }

            // The anonymous type's property names become the JSON keys, so they must match the
            // chat.postMessage parameter names.
            var sendMessage = new
            {
                channel = channel,
                text = message,
                attachments = dynAttachments,
                icon_emoji = iconEmoji, // default value is null.
                icon_url = iconUrl, // default value is null.
                username = username // default value is null - a webhook can tell the server which use the request is from - we don't use this.
            };

            // add the full sendMessage object as the json body of the request, which is serialized by RestSharp using the request format setting=json
            request.AddJsonBody(sendMessage);

            // execute request with the Slack endpoint.
            var response = _client.Execute(request);

            // get the object containing both root level properties on the response.
            JObject jsonResponse;
            try
            {
                // An empty or whitespace body yields null rather than a parse error, so replies
                // without a body reach the null check below.
                jsonResponse = string.IsNullOrWhiteSpace(response.Content) ? null : JObject.Parse(response.Content);
            }
            catch (JsonReaderException ex)
            {
                // A body that is not JSON is reported with the HTTP status code and the parser's
                // message.
                var parseError = string.Format(
                    "An error occurred while sending a Slack message to channel {0}. The response status code was {1}. The response from the Slack service server could not be read as JSON. Details: {2}",
                    channel, response.StatusCode, ex.Message);
                return new SlackResponse(false, parseError);
            }

            if (jsonResponse == null)
            {
                string msg = "An error occurred while sending a Slack message to channel " + channel + ". The response from the Slack service server was null.";
                // Appends RestSharp's own error text when there is one, taken from ErrorMessage
                // and otherwise from the exception.
                if (!string.IsNullOrEmpty(response.ErrorMessage) || (response.ErrorException != null && !string.IsNullOrEmpty(response.ErrorException.Message)))
                {
                    msg += " The response error message was: " + (response.ErrorMessage ?? response.ErrorException.Message) + ".";
                }
                return new SlackResponse(false, msg);
            }

            // get the 'ok' message which indicates success, as well as the HTTP status code.
            var jsonOk = jsonResponse["ok"];

            // Failure covers any non-200 status, a missing ok field or ok set to false. For
            // example, HTTP 200 with ok false and an error code still takes this branch.
            if (response.StatusCode != HttpStatusCode.OK || jsonOk == null || !jsonOk.Value<bool>())
            {
                var jsonMessage = jsonResponse["error"];

                string responseMessage;

                if (jsonMessage != null)
                {
                    responseMessage = jsonMessage.Value<string>();

                    // A known error code gets its longer explanation appended after a colon. An
                    // unknown code stays as the bare code.
                    if (SlackMessages.FullResponseMessages.ContainsKey(responseMessage))
                    {
                        responseMessage += ": " + SlackMessages.FullResponseMessages[responseMessage];
                    }
                }
                else
                {
                    // Without an error field, the raw response body is used as the message.
                    responseMessage = response.Content;
                }

                // check if rate limited:
                // https://api.slack.com/tier-1-rate-limiting
                // headers: Retry-After = seconds until we should retry again.
                var rateLimited = false;
                var retryAfter = 0;

                // Either HTTP 429 or a message equal to rate_limited marks the response as rate
                // limited.
                if (response.StatusCode == (HttpStatusCode) 429 || responseMessage == "rate_limited")
                {
                    rateLimited = true;
                }

                // Any Retry-After header, matched case-insensitively, also marks rate limiting
                // even without a 429. For example, a value of 30 gives RetryAfter 30, while a
                // non-numeric value leaves RetryAfter at 0 but still flags the response as rate
                // limited.
                var retryHeader = response.Headers.FirstOrDefault(h => h.Name.Equals(@"Retry-After", StringComparison.OrdinalIgnoreCase));
                if (retryHeader != null)
                {
                    rateLimited = true;
                    if (!int.TryParse((string)retryHeader.Value, out retryAfter))
                        retryAfter = 0;
                }

                string msgError = string.Format(
                    "An error occurred while sending a Slack message to channel {0}. The response status code was {1}.",
                    channel, response.StatusCode);
                if (!string.IsNullOrWhiteSpace(responseMessage))
                {
                    msgError += " The message from the Slack service was: " + responseMessage + ". ";
                }

                // Only rate-limited failures carry the flag and delay; other failures keep
                // RetryAfter at 0.
                if (rateLimited)
                {
                    return new SlackResponse(false, msgError, true, retryAfter);
                }

                return new SlackResponse(false, msgError);
            }

            // Reached only with HTTP 200 and ok true.
            return new SlackResponse(true);
        }

        /// <summary>
        /// Must be called before SendMessage, which uses the client, token and defaults set here.
        /// Calling it again replaces the client and every default.
        /// </summary>
        public void CreateClient(string accessToken, string defaultChannel = null, string defaultIconEmoji = null, string defaultIconUrl = null, string defaultUserName = null)
        {
            try
            {
                // When set, the CONTINUA_SLACK_API_URL environment variable replaces the public
                // Slack API base URL, so requests can be sent to another host.
                var baseUrl = Environment.GetEnvironmentVariable("CONTINUA_SLACK_API_URL") ?? @"https://slack.com/api";

                _client = new RestClient();

                _client.BaseUrl = new Uri(baseUrl);

                _client.UserAgent = @"ContinuaCI";
                _client.Encoding = System.Text.Encoding.UTF8;

                _accessToken = accessToken;
                // Blank defaults are stored as null so that SendMessage's own blank checks have a
                // single empty case to pass on.
                _defaultChannel = string.IsNullOrWhiteSpace(defaultChannel) ? null : defaultChannel;
                _defaultIconEmoji = string.IsNullOrWhiteSpace(defaultIconEmoji) ? null : defaultIconEmoji;
                _defaultIconUrl = string.IsNullOrWhiteSpace(defaultIconUrl) ? null : defaultIconUrl;
                _defaultUserName = string.IsNullOrWhiteSpace(defaultUserName) ? null : defaultUserName;

                _log.Debug("Slack Web Api Sender", $"Created Slack Web Api client for channel '{defaultChannel}'");
            }
            catch (Exception ex)
            {
                // Failures, such as an invalid base URL from the environment variable, are logged
                // and not thrown. Because the Uri is built before the token and defaults are
                // assigned, those then keep their previous values.
                _log.Error("Slack Web Api Sender", "Error creating Slack Web Api client for channel '" + defaultChannel + "'. Error Message: " + ex.Message);
            }
        }
        public void Dispose()
        {
            // The null-conditional makes disposing a sender whose CreateClient never ran a no-op.
            _client?.ClearHandlers();
        }

    }
}
