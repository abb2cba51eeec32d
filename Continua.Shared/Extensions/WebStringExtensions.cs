using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// String, Guid and sequence helpers of the CI pages.
    /// </summary>
    public static class WebStringExtensions
    {
        /// <summary>
        /// Cuts the value to maxLength characters, ending with the suffix when it was cut.
        /// </summary>
        public static string Truncate(this string value, int maxLength, string suffix)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, Math.Max(0, maxLength - suffix.Length)) + suffix;
        }

        /// <summary>
        /// The text of the first line.
        /// </summary>
        public static string GetFirstLine(this string value)
        {
            if (value == null)
                return null;
            var end = value.IndexOfAny(new[] { '\r', '\n' });
            return end < 0 ? value : value.Substring(0, end);
        }

        /// <summary>
        /// "file".Pluralise(2, "s") is "files"; a count of one leaves the word as it is.
        /// </summary>
        public static string Pluralise(this string word, int count, string plural)
        {
            return count == 1 ? word : word + plural;
        }

        /// <summary>
        /// The part before the last separator; after gets the part that follows it (the whole value when there is none).
        /// </summary>
        public static string SplitOnLastMatch(this string value, string separator, ref string after)
        {
            var index = value.LastIndexOf(separator, StringComparison.Ordinal);
            if (index < 0)
            {
                after = value;
                return string.Empty;
            }
            after = value.Substring(index + separator.Length);
            return value.Substring(0, index);
        }

        /// <summary>
        /// "Build Time" becomes "buildTime"; with removeSpaces false the words stay apart.
        /// </summary>
        public static string ToCamelCase(this string value, bool removeSpaces)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var words = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((w, i) => i == 0 ? char.ToLowerInvariant(w[0]) + w.Substring(1) : char.ToUpperInvariant(w[0]) + w.Substring(1));
            return string.Join(removeSpaces ? string.Empty : " ", words);
        }

        public static bool IsValidRegex(this string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return false;
            try
            {
                Regex.Match(string.Empty, pattern);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// About maxLength characters of the text around the first match of the query, with "…" where it was cut.
        /// </summary>
        public static string TruncateToText(this string value, string query, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            var index = string.IsNullOrEmpty(query) ? -1 : value.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            var start = index < 0 ? 0 : Math.Max(0, Math.Min(index - (maxLength - query.Length) / 2, value.Length - maxLength));
            var result = value.Substring(start, maxLength);
            return (start > 0 ? "…" : string.Empty) + result + (start + maxLength < value.Length ? "…" : string.Empty);
        }

        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(oldValue))
                return value;
            var result = new StringBuilder();
            var position = 0;
            int index;
            while ((index = value.IndexOf(oldValue, position, comparison)) >= 0)
            {
                result.Append(value, position, index - position).Append(newValue);
                position = index + oldValue.Length;
            }
            return result.Append(value, position, value.Length - position).ToString();
        }

        public static bool IsEmpty(this Guid id)
        {
            return id == Guid.Empty;
        }

        public static bool IsNullOrEmpty(this Guid? id)
        {
            return !id.HasValue || id.Value == Guid.Empty;
        }

        /// <summary>
        /// The first eight hex digits of the id.
        /// </summary>
        public static string ToShortString(this Guid id)
        {
            return id.ToString("N").Substring(0, 8);
        }
    }

    public static class IEnumerableExtensions
    {
        public enum Quotes
        {
            None,
            Single,
            Double
        }

        /// <summary>
        /// "a, b, c", each value in the quotes given; with skipEmpty true, empty values are left out.
        /// </summary>
        public static string ToCommaDelimitedList(this IEnumerable<string> values, Quotes quotes = Quotes.None, bool skipEmpty = false)
        {
            var quote = quotes == Quotes.Double ? "\"" : quotes == Quotes.Single ? "'" : string.Empty;
            return string.Join(", ", (values ?? Enumerable.Empty<string>())
                .Where(v => !skipEmpty || !string.IsNullOrEmpty(v))
                .Select(v => quote + v + quote));
        }

        /// <summary>
        /// A hash of the items in order, as text; a null item counts as zero.
        /// </summary>
        public static string GetSequenceHashCode<T>(this IEnumerable<T> items)
        {
            unchecked
            {
                var hash = 17;
                foreach (var item in items ?? Enumerable.Empty<T>())
                    hash = hash * 31 + (item == null ? 0 : item.GetHashCode());
                return hash.ToString();
            }
        }
    }
}
