using System;
using System.Net;

namespace Continua.Notifications.Stride
{
	/// <summary>
	/// Outcome of one Stride API call. The reset times are the UTC instants the rate limit and
	/// flood control headers gave; the pause time is set only when the sender should wait.
	/// </summary>
	public class StrideResponse
	{
		public StrideResponse(bool result, HttpStatusCode statusCode, string errorMessage = null, DateTime? resetDateTimeUtc = null, DateTime? floodControlResetDateTimeUtc = null)
		{
			Result = result;
			StatusCode = statusCode;
			ErrorMessage = errorMessage;
			ResetDateTimeUtc = resetDateTimeUtc;
			FloodControlResetDateTimeUtc = floodControlResetDateTimeUtc;
		}

		public bool Result { get; set; }

		public bool Retry { get; set; }

		public string ErrorMessage { get; set; }

		public HttpStatusCode StatusCode { get; set; }

		public DateTime? ResetDateTimeUtc { get; set; }

		public DateTime? FloodControlResetDateTimeUtc { get; set; }

		public DateTime? PublisherPauseUntilTime { get; set; }
	}
}
