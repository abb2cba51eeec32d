/*
 * Puts a TimeSpan into English: ToHumanizedSummary has AddPart collect a phrase for each non-zero
 * unit from days down to seconds, then returns either the first phrase or passes the whole list to
 * ToCommaDelimitedEnglishSentance.
 */
using System;
using System.Collections.Generic;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// How a duration is put into words.
    /// </summary>
    public enum TimeFormat
    {
        /// <summary>The largest unit only, e.g. "3 hours".</summary>
        Semantic,

        /// <summary>Each non-zero unit, e.g. "1 day, 2 hours and 30 seconds".</summary>
        SeparatedValues
    }

    public static class TimeSpanExtensions
    {
        public static string ToHumanizedSummary(this TimeSpan timeSpan, TimeFormat format = TimeFormat.Semantic)
        {
            var parts = new List<string>();
            AddPart(parts, timeSpan.Days, "day");
            AddPart(parts, timeSpan.Hours, "hour");
            AddPart(parts, timeSpan.Minutes, "minute");
            AddPart(parts, timeSpan.Seconds, "second");

            // Milliseconds are never added, so a span under one second, such as 500 ms, gives "0
            // seconds".
            if (parts.Count == 0)
                return "0 seconds";
            // Parts are added largest unit first, so a span of 1 day and 2 hours gives "1 day".
            if (format == TimeFormat.Semantic)
                return parts[0];
            return parts.ToCommaDelimitedEnglishSentance(false);
        }

        private static void AddPart(List<string> parts, int value, string unit)
        {
            // Math.Abs keeps a negative one singular: -1 gives "-1 hour" while -2 gives "-2
            // hours".
            if (value != 0)
                parts.Add(value + " " + unit + (Math.Abs(value) == 1 ? string.Empty : "s"));
        }
    }
}
