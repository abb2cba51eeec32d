/*
 * Posts messages to a Teams incoming webhook through RestSharp and classifies the reply.
 * CreateClient must run first: it splits the URL into the client's base address and a
 * path-and-query resource used by every request. SendMessage turns the text into JSON, posts it
 * and hands the response to ValidateResponse. ValidateResponse reads the rate-limit and
 * flood-control headers and marks each failure as retryable or not, with a pause time.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

using Continua.API.Exceptions;
using Continua.API.PlugIns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Continua.Notifications.Teams
{
	public sealed class TeamsSender
	{
		/// <summary>
		/// These are fallback pauses, used when a 429 or 500/503 reply has no usable future reset
		/// time.
		/// </summary>
		private const int _delayInSecondsAfterTooManyRequests = 10;
		private const int _delayInSecondsAfterServiceFailure = 30;
		private readonly ISimpleLogger _log;
		private RestClient _client;
		private TeamsMessageFormat _defaultMessageFormat;
		private Guid _publisherId = Guid.Empty;
		private string _webhookResource;

		#region Constructors

		public TeamsSender(ISimpleLogger log, Guid publisherId)
		{
			_log = log;
			_publisherId = publisherId;
		}

		#endregion

		#region Methods

		#region Private

		/// <summary>
		/// Returns null for blank input. Text enclosed in braces is taken as JSON, and anything
		/// else becomes one text property, e.g. Hi becomes {text: "Hi"}. Malformed JSON makes
		/// JToken.Parse throw.
		/// </summary>
		private string GetMessageJson(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
			{
				return null;
			}

			message = message.Trim();
			if (!message.StartsWith("{") || !message.EndsWith("}"))
			{
				message = "{text: " + JsonConvert.ToString(message, '\"') + "}";
			}

			if (JToken.Parse(message) == null)
			{
				return null;
			}
			return message;
		}

		#endregion

		#region Public

		public TeamsResponse SendMessage(string message)
		{
			var format = _defaultMessageFormat;

			_log.Debug("Teams Notification Sender", string.Format("Sending Teams message '{0}' in format '{1}'", message, format));

			// The resource is empty when CreateClient never ran or rejected the URL. The status is
			// OK because no request was made.
			if (string.IsNullOrWhiteSpace(_webhookResource))
			{
				return new TeamsResponse(false, HttpStatusCode.OK, "The Teams client was not configured with a webhook URL before sending an Teams notification");
			}

			var request = new RestRequest();
			request.Resource = _webhookResource;
			request.Method = Method.POST;
			request.RequestFormat = DataFormat.Json;
			request.AddHeader("Content-Type", "application/json");
			dynamic jsonObj;
			try
			{
				// A null json string makes DeserializeObject throw, so blank messages also end as
				// BadRequest results.
				var json = GetMessageJson(message);
				jsonObj = JsonConvert.DeserializeObject<ExpandoObject>(json);
			}
			catch (Exception ex)
			{
				return new TeamsResponse(false, HttpStatusCode.BadRequest, "An error occurred while deserialising the message json when sending an Teams notification. Details: " + ex.Message);
			}
			request.AddHeader("Content-Type", "application/json");
			request.AddJsonBody(jsonObj);
			// Execute reports transport failures on the response rather than throwing them.
			var response = _client.Execute(request);
			return ValidateResponse("sending a Teams message", response);
		}

		#endregion

		#region Private

		/// <summary>
		/// Header pause times are attached even on success. Other statuses are checked in this
		/// order: a transport error message (no retry); then 429 or a rate-limit status description
		/// (retry after the reset time or 10 s); then 500/503 (retry after the reset time or 30 s).
		/// Anything else fails without retry.
		/// </summary>
		private static TeamsResponse ValidateResponse(string requestDescription, IRestResponse response)
		{
			var resetTime = GetResetTimeFromHeaders(response, "X-Ratelimit-");
			var floodControlPauseUntilTime = GetResetTimeFromHeaders(response, "X-FloodControl-");
			var teamsResponse = new TeamsResponse(true, response.StatusCode,
													publisherPauseUntilTime: resetTime,
													floodControlPauseUntilTime: floodControlPauseUntilTime);
			if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent ||
	response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.Accepted)
			{
				return teamsResponse;
			}

			teamsResponse.Result = false;

			//There is a basic error message available on the response
			if (!string.IsNullOrEmpty(response.ErrorMessage) || (response.ErrorException != null && !string.IsNullOrEmpty(response.ErrorException.Message)))
			{
				teamsResponse.Retry = false;
				teamsResponse.ErrorMessage =
					"An error occurred while " + requestDescription +
					". The response error message was: " + (response.ErrorMessage ?? response.ErrorException.Message) + ".";
				return teamsResponse;
			}

			if (response.StatusCode == (HttpStatusCode)429 ||
				(response.StatusDescription != null && response.StatusDescription.IndexOf("exceeded the rate limit", StringComparison.OrdinalIgnoreCase) >= 0))
			{
				//Long delay if limit hit
				teamsResponse.Retry = true;
				// A missing or past reset time is replaced, e.g. one that passed 5 s ago becomes
				// now plus 10 s, and it overrides the header pause.
				if (resetTime == null || resetTime < DateTime.UtcNow)
				{
					resetTime = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterTooManyRequests);
					teamsResponse.PublisherPauseUntilTime = resetTime;
				}
				teamsResponse.ErrorMessage = string.Format("The rate limit has been exceeded. The response status code was {0}. Waiting until {1} before retrying", response.StatusCode, resetTime.Value.ToLocalTime().ToString("G"));
				return teamsResponse;
			}

			var retryString = string.Empty;

			//Just a service error => wait then retry
			if (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.ServiceUnavailable)
			{
				teamsResponse.Retry = true;
				if (resetTime == null || resetTime < DateTime.UtcNow)
				{
					resetTime = DateTime.UtcNow.AddSeconds(_delayInSecondsAfterServiceFailure);
					teamsResponse.PublisherPauseUntilTime = resetTime;
				}
				retryString = " Waiting until " + resetTime.Value.ToLocalTime().ToString("G") + " before retrying";
			}

			// Reached for 500/503 and for any other failing status. A non-blank body is appended,
			// then the retry note.
			var errorMessage = string.Format("An error occurred while {0}. The response status code was {1}.", requestDescription, response.StatusCode);
			var responseContent = response.Content;
			if (!string.IsNullOrWhiteSpace(responseContent))
			{
				errorMessage += " The response content was " + responseContent + ".";
			}

			teamsResponse.ErrorMessage = errorMessage + retryString;
			return teamsResponse;
		}

		/// <summary>
		/// Headers are matched case-insensitively. The method returns null when two or more
		/// requests remain or the count is missing or unparsable. With one or none left, it returns
		/// the Reset value as Unix seconds, or null if that value is absent or unparsable.
		/// </summary>
		private static DateTime? GetResetTimeFromHeaders(IRestResponse response, string headerPrefix)
		{
			var remainingParameter = response.Headers
												.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Remaining", StringComparison.OrdinalIgnoreCase));

			int remaining;
			if (remainingParameter == null || !int.TryParse((string)remainingParameter.Value, out remaining))
			{
				remaining = int.MaxValue;   //If can't parse number remaining, set it very high
			}
			if (remaining >= 2)
			{   //More than 1 remaining => return nothing to tell caller that it is done
				return null;
			}

			//1 or less remain => return the time that a retry is available
			var resetParameter = response.Headers
											.FirstOrDefault(h => h.Name.Equals(headerPrefix + "Reset", StringComparison.OrdinalIgnoreCase));

			DateTime? retryTime = null;
			if (resetParameter != null && !string.IsNullOrWhiteSpace((string)resetParameter.Value))
			{
				retryTime = UnixTimeToDateTime((string)resetParameter.Value);
			}

			// A null retryTime compares false, so only a parsed time over an hour in the past
			// becomes now plus 5 minutes.
			if (retryTime < DateTime.UtcNow.AddMinutes(-60))
			{  //Filter out times that are way off
				retryTime = DateTime.UtcNow.AddMinutes(5); //Just wait 5 minutes then retry
			}

			return retryTime;
		}

		/// <summary>
		/// The scheme, host and port become the base address. With throwValidationExceptions false,
		/// an invalid URL is only logged and leaves the resource unset.
		/// </summary>
		public void CreateClient(string webhookUrl, TeamsMessageFormat defaultMessageFormat = TeamsMessageFormat.Default, bool throwValidationExceptions = false)
		{
			if (!Uri.TryCreate(webhookUrl, UriKind.Absolute, out var webhookUri))
			{
				const string errorMessage = "Error creating Teams client as the Webhook URL is not valid";
				if (throwValidationExceptions)
				{
					throw new ValidationException(errorMessage);
				}
				_log.Error("Teams Notification Sender", errorMessage);
				return;
			}
			var baseUrl = webhookUri.GetLeftPart(UriPartial.Authority);
			_webhookResource = webhookUri.PathAndQuery;
			try
			{
				_defaultMessageFormat = defaultMessageFormat;
				_client = new RestClient();
				_client.BaseUrl = new Uri(baseUrl);
				_client.UserAgent = "IxdarelCI";
				_client.Encoding = Encoding.UTF8;


				_log.Debug("Teams Notification Sender", "Created Teams client for service at " + baseUrl);
			}
			catch (Exception ex)
			{
				//Log error to Ixdarel
				_log.Error("Teams Notification Sender", "Error creating Teams client for service at " + baseUrl + ". Error Message: " + ex.Message);
			}
		}

		/// <summary>
		/// Cleanup connections that are forwarding notifications
		/// </summary>
		public void Dispose()
		{
			if (_client == null)
			{
				return;
			}
			_client.ClearHandlers();
		}

		/// <summary>
		/// Parses invariant-culture seconds since the Unix epoch, fractions allowed, and returns
		/// null for unparsable text.
		/// </summary>
		private static DateTime? UnixTimeToDateTime(string text)
		{
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			double seconds;
			if (!double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out seconds))
			{
				return null;
			}
			return epoch.AddSeconds(seconds);
		}

		#endregion

		#endregion
	}
}
