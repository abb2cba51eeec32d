/*
 * Posts a notification's content as JSON to one or more Microsoft Teams webhook URLs and reports
 * the outcome as an OperationResult. SendMessage checks the WebHookUrl setting, keeps only this
 * provider's recipients and hands off to SendMessageEx. SendMessageEx splits the setting on
 * semicolons and posts to each URL through the private SendMessage overload. Each failed post
 * becomes a "url: error" string, and any error makes the result unsuccessful.
 */
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.API.Server;
using Continua.Configuration;
using Continua.Configuration.Integration;
using Continua.TemplateEngine;
using Continua.Shared.Utils;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Continua.Notifications.Teams
{
	public class TeamsMessageProvider : ServerPlugin, IMessageProvider
	{
		public const string Username = "wc-notifications";
		public OperationResult SendMessage(Message message, IList<IAttachment> attachments)
		{

			OperationResult opResult = new OperationResult();

			// An empty or whitespace-only setting returns a failed result before anything is sent.
			if(String.IsNullOrWhiteSpace(Settings.Instance.WebHookUrl))
			{
				opResult.Errors.Add("Microsoft Teams Plugin: WebHook url setting is not set");
				opResult.Success = false;
				return opResult;
			}

			try
			{
				// Recipients are only read when a URL is the recipient-address placeholder.
				IList<Recipient> recipients = message.Recipients.Where(r => r.Provider == Name).ToList();
				Log.Write("Sending Microsoft Teams message ('{0}') to {1} recipients...", LogEntryType.Debug, API.Localization.LogCategories.SendMessage, message.Name, recipients.Count);

				opResult = SendMessageEx(message, recipients);
			}
			catch (System.Exception ex)
			{
				// Exceptions from sending end up as a failed result with the exception message,
				// not as a throw to the caller.
				ExceptionUtils.HandleException(ex);
				opResult.Success = false;
				opResult.Errors.Add(ex.Message);
			}

			return opResult;
		}

		private OperationResult SendMessageEx(Message message, IList<Recipient> recipients)
		{
			IntegrationPlugIn teamsPlugIn = CoreRunner.Core.PlugInManager.GetPlugIn<IntegrationPlugIn>("#BuiltIn:Microsoft Teams");

			OperationResult opResult = new OperationResult();

			List<string> errors = new List<string>();

			List<MessageError> failedRecipients = new List<MessageError>();

			// For example, "a;b" posts the same content twice, first to a, then to b.
			foreach (string url in Settings.Instance.WebHookUrl.Split(';'))
			{
				// First() throws when no recipient matched, and the outer catch turns that into a
				// failed result.
				if (url.StartsWith("{{Notification:Profile:RecipientAddress}}", StringComparison.InvariantCultureIgnoreCase))
				{
					string profileUrl = recipients.First().Address;//we should only get here with 1 recipient address anyway
					failedRecipients.AddRange(SendMessage(teamsPlugIn, profileUrl, message));
					// URLs after the placeholder are skipped; URLs before it have already been
					// posted to.
					break;
				}
				failedRecipients.AddRange(SendMessage(teamsPlugIn, url, message));
			}


			foreach (MessageError error in failedRecipients)
			{
				string errorMessage = MessageProviderUtils.GetMessageError(error.Exception);
				errors.Add(error.Recipient.Address + ": " + errorMessage);
			}

			if (errors.Count > 0)
			{
				opResult.Success = false;
				opResult.Errors.AddRange(errors);
			}
			else
			{
				opResult.Success = true;
			}

			return opResult;
		}

		private List<MessageError> SendMessage(IntegrationPlugIn plugIn, string url, Message message)
		{
			List<MessageError> failedRecipients = new List<MessageError>();

			RestClient restClient = new RestClient(url);
			// The timeout is in milliseconds, so 30 seconds.
			restClient.Timeout = 30000;

			RestRequest request = new RestRequest
			{
				RequestFormat = DataFormat.Json,
				Method = Method.POST
			};

			request.AddHeader("ContentType", "application/json");

			request.AddJsonBody(message.Content);

			IRestResponse response = restClient.Execute(request);

			// A transport error with no usable response is reported with the RestSharp exception,
			// and the status check is skipped.
			if(response.ErrorException != null)
			{
				failedRecipients.Add(new MessageError
				{
					Recipient = new Recipient
					{
						Address = url
					},
					Exception = response.ErrorException
				});
				return failedRecipients;
			}

			// Any status other than 200, including other 2xx codes, counts as a failure.
			if(response.StatusCode != HttpStatusCode.OK)
			{
				failedRecipients.Add(new MessageError
				{
					Recipient = new Recipient
					{
						Address = url
					},
					Exception = new Exception("Failed while making Web Request to " + restClient.BaseUrl + ". \r\nException message: " + response.ErrorMessage)
				});
			}

			return failedRecipients;
		}
	}
}
