/*
 * Date and time display helpers. They convert .NET format strings between 12- and 24-hour forms
 * and into the token sets of the time and date pickers. They also expand tagged UTC dates in text
 * into client time and rewrite the values of date, time and date-time variables. Client-time
 * conversions use GetTimeOffSet to pick the client's DST or standard offset, then ToClientTime.
 */
using System;
using System.Text.RegularExpressions;
using Continua.Common.Expressions;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Web.Utils
{
    public static class DatePickerUtils
    {
        // https://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.110).aspx#OtherSpecifier
        // http://momentjs.com/docs/#/displaying/

        private static readonly Regex PlaceHoldersRegex = new Regex("<\\((?<format>.*?)\\)(?<value>.*?)>");

        /// <summary>
        /// Only changes formats whose hours come first, either right after a leading AM/PM
        /// designator or followed by a trailing one. The hours become H, or HH when the format
        /// contains hh, and the designator is dropped. For example, "tt hh:mm:ss" becomes
        /// "HH:mm:ss"; formats that match neither shape come back unchanged.
        /// IgnorePatternWhitespace makes the spaces in the pattern itself insignificant.
        /// </summary>
        public static string ReplaceWith24HourClock(string fmt)
        {
            var pattern = @"^(?<openAMPM>\s*t+\s*)? (?(openAMPM) h+(?<nonHours>[^ht]+)$ | \s*h+(?<nonHours>[^ht]+)\s*t+)";
            var replacementTime = fmt.Contains("hh") ? "HH" : "H";
            return Regex.Replace(fmt, pattern, replacementTime + "${nonHours}", RegexOptions.IgnorePatternWhitespace);
        }

        /// <summary>
        /// Turns a leading run of H into h, or hh when the format contains HH, and appends " tt"
        /// after the non-hour text that follows. For example, "HH:mm:ss" becomes "hh:mm:ss tt".
        /// Only a format starting with H, after optional spaces, is changed.
        /// </summary>
        public static string ReplaceWith12HourClock(string fmt)
        {
            var replacementTime = fmt.Contains("HH") ? "hh" : "h";
            return Regex.Replace(fmt, "^\\s*H+(?<nonHours>[^ht]+)", replacementTime + "${nonHours} tt");
        }

        public static string ConvertDateFormatForTimePicker(string dateFormat)
        {
            // The 12-hour test runs before any rewriting, since the swaps below change which
            // letters are present. Traced through: "HH:mm:ss" becomes "H:M:S", "h:mm tt" becomes
            // "h:M a", and "h:mm", with no designator, becomes "h:M a".
            var uses12HourClock = dateFormat.IndexOf("H") == -1;

            // HH -> H, H -> h
            dateFormat = dateFormat.Replace("HH", "X");
            // X holds the HH run while a single H becomes h, so HH ends up as H without being
            // caught by this replace.
            dateFormat = dateFormat.Replace("H", "h");
            dateFormat = dateFormat.Replace("X", "H");

            dateFormat = dateFormat.Replace("h", "h");
            dateFormat = dateFormat.Replace("hh", "H");

            // AM/PM designator
            dateFormat = dateFormat.Replace("tt", "a");
            dateFormat = dateFormat.Replace("t", "a");
            if (uses12HourClock && dateFormat.IndexOf('a') == -1)
            {
                dateFormat += " a";
            }

            // 'mm' -> 'M'
            dateFormat = dateFormat.Replace("mm", "M");
            dateFormat = dateFormat.Replace("m", "m");

            // 'ss' -> 'S'
            dateFormat = dateFormat.Replace("ss", "S");
            dateFormat = dateFormat.Replace("s", "s");

            return dateFormat;
        }

        public static string ConvertDateFormatForDatePicker(string dateFormat)
        {
            // d - 3
            // dd - 03
            // ddd - Sun
            // dddd - Sunday

            // M  - 8
            // MM - 08
            // MMM - Aug
            // MMMM - August

            // y  - 15
            // yy - 15
            // yyyy - 2015

            dateFormat = dateFormat.Replace("dd", "D");
            if (dateFormat.IndexOf("d") > -1)
            {
                dateFormat = dateFormat.Replace("d", "d");
            }

            // Longer runs are replaced first so that, for example, MMMM is not consumed as two MM.
            // "dd/MM/yyyy" becomes "D/O/Y" and "d MMMM yy" becomes "d N y".
            dateFormat = dateFormat.Replace("MMMM", "N");
            dateFormat = dateFormat.Replace("MMM", "n");
            dateFormat = dateFormat.Replace("MM", "O");
            if (dateFormat.IndexOf("M") > -1)
            {
                dateFormat = dateFormat.Replace("M","o");
            }

            dateFormat = dateFormat.Replace("yyyy", "Y");
            dateFormat = dateFormat.Replace("yy", "y");

            return dateFormat;
        }

        public static string FormatStringWithDate(TimeZoneOffsetInfo timeZoneOffsetInfo, string value)
        {
            // Replaces each placeholder of the form <(format)value>, where value is a UTC date,
            // with the date in client time formatted using the given format.

            var result = value;
            if (string.IsNullOrEmpty(value))
                return result;

            var matches = PlaceHoldersRegex.Matches(value);
            foreach (Match match in matches)
            {
                var formatGroup = match.Groups["format"];
                var valueGroup = match.Groups["value"];
                // Only values in exactly the form yyyy-MM-ddTHH:mm:ssZ are converted; any other
                // placeholder stays in the text as it is. Replace swaps every identical copy of
                // the matched placeholder in the result.
                if (valueGroup != null && DateTime.TryParseExact(valueGroup.Value, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime date))
                {
                    var offSet = GetTimeOffSet(timeZoneOffsetInfo, date);

                    DateTime dateApplyTimezone = date.ToClientTime(offSet);

                    var formattedDate = formatGroup == null ? dateApplyTimezone.ToString() : dateApplyTimezone.ToString(formatGroup.Value);

                    result = result.Replace(match.Value, formattedDate);
                }
            }

            return result;
        }

        /// <summary>
        /// Rewrites the variable's Value in place according to its element type; other types are
        /// left untouched. Parse failures do not throw, because each converter falls back to the
        /// current time.
        /// </summary>
        public static void ConvertDateTimeVariableValue(TimeZoneOffsetInfo timeZoneOffsetInfo, VariableDTO variable)
        {
            switch (variable.ElementType)
            {
                case ElementType.DateTime:
                    variable.Value = ConvertToDateTimeString(timeZoneOffsetInfo, variable.Value);
                    break;
                case ElementType.Date:
                    variable.Value = ConvertToDateString(variable.Value);
                    break;
                case ElementType.Time:
                    variable.Value = ConvertToTimeString(timeZoneOffsetInfo, variable.Value);
                    break;
            }

        }

        public static string ConvertToDateTimeString(TimeZoneOffsetInfo timeZoneOffsetInfo, string value)
        {
            // An unparsable value is replaced by the current UTC time before the offset is
            // applied. The result uses DateTime's default string format for the current culture.
            if (!DateTime.TryParseExact(value,
                    "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dateTimeValue))
            {
                dateTimeValue = DateTime.UtcNow;
            }

            var offSet = GetTimeOffSet(timeZoneOffsetInfo, dateTimeValue);

            DateTime dateApplyTimezone = dateTimeValue.ToClientTime(offSet);

            return dateApplyTimezone.ToString();
        }

        public static string ConvertToDateString(string value)
        {
            // Dates get no time-zone shift. A value not in yyyy-MM-dd becomes today's server date,
            // shown in the UI culture's short date pattern.
            if (!DateTime.TryParseExact(value,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out DateTime dateTimeValue))
            {
                dateTimeValue = DateTime.Now;
            }

            return dateTimeValue.Date.ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);


        }

        public static string ConvertToTimeString(TimeZoneOffsetInfo timeZoneOffsetInfo, string value)
        {

            // Tries three forms in order: a UTC time ending in Z, a full UTC date-time, then a
            // plain HH:mm:ss as a user would type it, read as server local time and adjusted to
            // UTC. If all three fail, the current UTC time is used.
            if (!DateTime.TryParseExact(value,
                    "HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dateTimeValue))
            {
                if (!DateTime.TryParseExact(value,
                        "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal, out dateTimeValue))
                {
                    // From user input
                    if (!DateTime.TryParseExact(value,
                            "HH:mm:ss",
                            System.Globalization.CultureInfo.CurrentUICulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal |
                            System.Globalization.DateTimeStyles.AssumeLocal, out dateTimeValue))
                    {
                        dateTimeValue = DateTime.UtcNow;
                    }
                }
            }

            var offSet = GetTimeOffSet(timeZoneOffsetInfo, dateTimeValue);

            DateTime dateApplyTimezone = dateTimeValue.ToClientTime(offSet);

            return dateApplyTimezone.ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern);
        }

        /// <summary>
        /// DST is judged by the server's local time zone: a UTC value is first converted to server
        /// local time. The client's DST or Standard offset is then returned as stored.
        /// </summary>
        private static int? GetTimeOffSet(TimeZoneOffsetInfo timeZoneOffsetInfo, DateTime dateTime)
        {
            int? offSet;
            var culturedDateTime = dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;

            if (culturedDateTime.IsDaylightSavingTime())
            {
                offSet = timeZoneOffsetInfo.DST;
            }
            else
            {
                offSet = timeZoneOffsetInfo.Standard;
            }

            return offSet;
        }
    }
}
