/*
 * Parses an Accept-Encoding header into the supported encoding names the client accepts, ordered
 * by preference. The constructor does all the parsing and stores a query that each enumeration
 * replays. Entries with q=0 are dropped, a * wildcard expands to the supported encodings not
 * already listed, and identity is kept even when it is not among the supported names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;


namespace Continua.Web.Compression
{

    public sealed class AcceptList : IEnumerable<string>
    {
        private readonly IEnumerable<string> encodings;
        /// <summary>
        /// Each match is a name running up to the next semicolon, comma or line break, followed by
        /// an optional ;q= weight.
        /// </summary>
        private readonly Regex parser = new Regex(@"(?<name>[^;,\r\n]+)(?:;q=(?<value>[\d.]+))?", RegexOptions.Compiled);

        public AcceptList(string acceptHeaderValue, IEnumerable<string> supportedEncodings)
        {
            var acceptedEncodings = new List<KeyValuePair<string, float>>();

            if (!string.IsNullOrEmpty(acceptHeaderValue))
                foreach (var item in parser.Matches(acceptHeaderValue).Cast<Match>().Where(v => v.Success)
                    .Select(v => new { Name = v.Groups["name"].Value, Value = v.Groups["value"].Value }))
                {
                    if (item.Name == "*")
                    {
                        foreach (var encoding in supportedEncodings)
                            if (!acceptedEncodings.Any(a => a.Key.Equals(encoding, StringComparison.OrdinalIgnoreCase)))
                                acceptedEncodings.Add(new KeyValuePair<string, float>(encoding, 1.0f));
                        continue;
                    }

                    float q = 1.0f;
                    // A missing weight means 1.0. If parsing fails, TryParse leaves q at 0, so the
                    // entry is dropped below.
                    if (!string.IsNullOrEmpty(item.Value)) float.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out q);

                    if (q != 0)
                        acceptedEncodings.Add(new KeyValuePair<string, float>(item.Name, q));
                }


            // OrderBy is stable, so entries with equal weights keep their header order. For
            // example, "gzip;q=0.5,deflate" gives deflate (1.0) and then gzip (0.5).
            encodings = from a in acceptedEncodings where supportedEncodings.Any(se => se.Equals(a.Key, StringComparison.OrdinalIgnoreCase)) || a.Key.Equals("IDENTITY", StringComparison.OrdinalIgnoreCase)
                        orderby a.Value descending select a.Key;
        }

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            return encodings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)encodings).GetEnumerator();
        }
    }
}
