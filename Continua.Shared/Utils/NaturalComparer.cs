using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Orders strings as people read them: "Build 2" before "Build 10". Letter case is ignored.
    /// </summary>
    public class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// Each match is a run of digits or of non-digits. For example, "Build 10" splits into
        /// "Build " and "10".
        /// </summary>
        private static readonly Regex Parts = new Regex(@"\d+|\D+", RegexOptions.Compiled);

        public int Compare(string x, string y)
        {
            // Null sorts before any string, and two nulls are equal.
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;

            var xParts = Parts.Matches(x);
            var yParts = Parts.Matches(y);
            for (var i = 0; i < xParts.Count && i < yParts.Count; i++)
            {
                var a = xParts[i].Value;
                var b = yParts[i].Value;
                int result;
                if (char.IsDigit(a[0]) && char.IsDigit(b[0]))
                {
                    // Leading zeros are dropped, so "007" equals "7". The shorter digit string is
                    // then the smaller number, so numbers of any length compare without overflow.
                    var aDigits = a.TrimStart('0');
                    var bDigits = b.TrimStart('0');
                    result = aDigits.Length != bDigits.Length ? aDigits.Length.CompareTo(bDigits.Length) : string.CompareOrdinal(aDigits, bDigits);
                }
                else
                    result = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return result;
            }
            // When all shared parts are equal, the string with fewer parts comes first, so "Build"
            // sorts before "Build 2".
            return xParts.Count.CompareTo(yParts.Count);
        }
    }
}
