using System.Text.RegularExpressions;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// Sort keys that order names the way people read them ("Build 9" before "Build 10").
    /// </summary>
    public static class StringSortingExtensions
    {
        private static readonly Regex Digits = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>
        /// The lower-cased value with each run of digits led by its length as two digits, so that an ordinal
        /// comparison of tokens puts shorter numbers first: "Build 9" gives "build 019", "Build 10" "build 0210".
        /// </summary>
        public static string GetAlphaNumericOrderToken(this string value)
        {
            if (value == null)
                return null;
            return Digits.Replace(value.ToLowerInvariant(), match => match.Length.ToString("00") + match.Value);
        }
    }
}
