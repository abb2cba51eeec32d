using System;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// Date helpers of the web pages. Offsets are those of the browser's Date.getTimezoneOffset(): minutes to
    /// add to the client's time to get UTC; a null offset leaves the time as it is.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// True for a date that holds a value other than DateTime.MinValue.
        /// </summary>
        public static bool HasBeenSet(this DateTime? date)
        {
            return date.HasValue && date.Value != DateTime.MinValue;
        }

        public static DateTime ToClientTime(this DateTime utcTime, int? offsetInMinutes)
        {
            return offsetInMinutes.HasValue
                ? DateTime.SpecifyKind(utcTime.AddMinutes(-offsetInMinutes.Value), DateTimeKind.Unspecified)
                : utcTime;
        }

        public static DateTime ToUTCTime(this DateTime clientTime, int? offsetInMinutes)
        {
            return offsetInMinutes.HasValue
                ? DateTime.SpecifyKind(clientTime.AddMinutes(offsetInMinutes.Value), DateTimeKind.Utc)
                : clientTime;
        }
    }

    public static class GuidExtensions
    {
        /// <summary>
        /// The first quarter (8 hexadecimal digits) of the id, short enough for file names and element ids.
        /// </summary>
        public static string ToQuarterString(this Guid id)
        {
            return id.ToString("N").Substring(0, 8);
        }
    }
}
