/*
 * Holds the outcome of one webhook post: success flag, HTTP status, error text, retry advice and
 * optional UTC instants for publisher and flood-control pauses.
 */
using System;
using System.Net;

using RestSharp;

namespace Continua.Notifications.Teams
{
	public class TeamsResponse
	{
		/// <summary>
		/// Retry is not a constructor argument, so it starts false and ValidateResponse sets it
		/// afterwards.
		/// </summary>
		public TeamsResponse(bool result, HttpStatusCode statusCode = HttpStatusCode.OK, string errorMessage = null, DateTime? publisherPauseUntilTime = null, DateTime? floodControlPauseUntilTime = null)
		{
			Result = result;
			ErrorMessage = errorMessage;
			PublisherPauseUntilTime = publisherPauseUntilTime;
			FloodControlPauseUntilTime = floodControlPauseUntilTime;
			StatusCode = statusCode;
		}

		public bool Result { get; set; }

		public bool Retry { get; set; }

		public string ErrorMessage { get; set; }

		public DateTime? PublisherPauseUntilTime { get; set; }

		public DateTime? FloodControlPauseUntilTime { get; set; }

		public HttpStatusCode StatusCode { get; set; }


	}
}
