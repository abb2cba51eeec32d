using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// How DeCamelCase changes the case of the words it separates.
    /// </summary>
    public enum CaseChangeType
    {
        Unchanged,
        LowerCase,
        SentenceCase
    }

    /// <summary>
    /// String helpers of the web pages: HTML clean-up, entity links, filter highlights and word splitting.
    /// </summary>
    public static class StringExtensions
    {
        private static readonly string[] DefaultAllowedTags =
        {
            "a", "b", "strong", "i", "em", "u", "s", "br", "p", "div", "span", "ul", "ol", "li", "pre", "code",
            "blockquote", "h1", "h2", "h3", "h4", "h5", "h6", "table", "thead", "tbody", "tr", "th", "td", "mark", "hr", "small"
        };

        private static readonly Regex DangerousElementRegex = new Regex(@"<(script|style|iframe|object|embed|applet|form|meta|link|base)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex TagRegex = new Regex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)\b([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex AttributeRegex = new Regex(@"([a-zA-Z][a-zA-Z0-9_:-]*)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.Compiled);
        private static readonly Regex AnyTagRegex = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// An entity link inside a message: [[type:id|text]]. It survives HTML encoding.
        /// </summary>
        private static readonly Regex LinkRegex = new Regex(@"\[\[([^:\]\|]+):([^\]\|]+)\|([^\]]*)\]\]", RegexOptions.Compiled);

        /// <summary>
        /// Keeps only the allowed tags (a default set of formatting tags when null) and drops script elements,
        /// event handler attributes and script URLs.
        /// </summary>
        public static string RemoveHtmlXss(this string html, IList<string> allowedTags = null)
        {
            if (string.IsNullOrEmpty(html))
                return html;

            var allowed = allowedTags ?? DefaultAllowedTags;
            var result = DangerousElementRegex.Replace(html, string.Empty);
            return TagRegex.Replace(result, match =>
            {
                var tagName = match.Groups[2].Value.ToLowerInvariant();
                if (!allowed.Contains(tagName, StringComparer.OrdinalIgnoreCase))
                    return string.Empty;
                if (match.Groups[1].Value == "/")
                    return "</" + tagName + ">";

                var attributes = new StringBuilder();
                foreach (Match attribute in AttributeRegex.Matches(match.Groups[3].Value))
                {
                    var name = attribute.Groups[1].Value.ToLowerInvariant();
                    var value = attribute.Groups[2].Value.Trim('"', '\'');
                    if (name.StartsWith("on") || name == "style")
                        continue;
                    var decoded = HttpUtility.HtmlDecode(value).Replace(" ", string.Empty).ToLowerInvariant();
                    if ((name == "href" || name == "src") && (decoded.StartsWith("javascript:") || decoded.StartsWith("vbscript:") || decoded.StartsWith("data:")))
                        continue;
                    attributes.AppendFormat(" {0}=\"{1}\"", name, value.Replace("\"", "&quot;"));
                }
                var selfClosing = match.Groups[3].Value.TrimEnd().EndsWith("/") ? " /" : string.Empty;
                return "<" + tagName + attributes + selfClosing + ">";
            });
        }

        /// <summary>
        /// Removes every tag, keeping the text.
        /// </summary>
        public static string StripHtmlTags(this string html)
        {
            return string.IsNullOrEmpty(html) ? html : AnyTagRegex.Replace(html, string.Empty);
        }

        /// <summary>
        /// Cuts the text down to maxLength visible characters, not counting tags, closes the tags left open
        /// and adds an ellipsis.
        /// </summary>
        public static string TruncateSkippingHtml(this string html, int maxLength)
        {
            if (string.IsNullOrEmpty(html) || html.StripHtmlTags().Length <= maxLength)
                return html;

            var result = new StringBuilder();
            var openTags = new Stack<string>();
            var count = 0;
            var index = 0;
            while (index < html.Length && count < maxLength)
            {
                if (html[index] == '<')
                {
                    var end = html.IndexOf('>', index);
                    if (end < 0)
                        break;
                    var tag = html.Substring(index, end - index + 1);
                    var match = TagRegex.Match(tag);
                    if (match.Success && !tag.EndsWith("/>") && !match.Groups[2].Value.Equals("br", StringComparison.OrdinalIgnoreCase))
                    {
                        if (match.Groups[1].Value == "/")
                        {
                            if (openTags.Count > 0)
                                openTags.Pop();
                        }
                        else
                            openTags.Push(match.Groups[2].Value);
                    }
                    result.Append(tag);
                    index = end + 1;
                    continue;
                }
                if (html[index] == '&')
                {
                    var end = html.IndexOf(';', index);
                    if (end > index && end - index <= 10)
                    {
                        result.Append(html, index, end - index + 1);
                        index = end + 1;
                        count++;
                        continue;
                    }
                }
                result.Append(html[index]);
                index++;
                count++;
            }
            result.Append("...");
            while (openTags.Count > 0)
                result.Append("</" + openTags.Pop() + ">");
            return result.ToString();
        }

        /// <summary>
        /// Puts the result of getLink(type, id, text) in place of each entity link [[type:id|text]].
        /// </summary>
        public static string ReplaceLinks(this string value, Func<string, string, string, string> getLink)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return LinkRegex.Replace(value, match => getLink(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value));
        }

        /// <summary>
        /// Marks each occurrence of the filter in the text parts (not in the tags) of HTML-encoded text.
        /// </summary>
        public static string HighlightFilterInHtmlText(this string html, string filter)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(filter))
                return html;

            var filterRegex = new Regex(Regex.Escape(HttpUtility.HtmlEncode(filter.Trim())), RegexOptions.IgnoreCase);
            var result = new StringBuilder();
            var index = 0;
            foreach (Match tag in AnyTagRegex.Matches(html))
            {
                result.Append(filterRegex.Replace(html.Substring(index, tag.Index - index), m => "<mark>" + m.Value + "</mark>"));
                result.Append(tag.Value);
                index = tag.Index + tag.Length;
            }
            result.Append(filterRegex.Replace(html.Substring(index), m => "<mark>" + m.Value + "</mark>"));
            return result.ToString();
        }

        /// <summary>
        /// "DateTime" becomes "Date Time" ("Date time" in sentence case, "date time" in lower case); runs of
        /// capitals such as "LDAPServer" stay together as "LDAP Server".
        /// </summary>
        public static string DeCamelCase(this string value, CaseChangeType caseChangeType = CaseChangeType.Unchanged)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var words = Regex.Replace(value, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])|(?<=[A-Za-z])(?=[0-9])", " ");
            switch (caseChangeType)
            {
                case CaseChangeType.LowerCase:
                    return words.ToLowerInvariant();
                case CaseChangeType.SentenceCase:
                    return words.Substring(0, 1).ToUpperInvariant() + words.Substring(1).ToLowerInvariant();
                default:
                    return words;
            }
        }

        /// <summary>
        /// Drops each double quote that is not doubled; a doubled quote ("") is kept as it is.
        /// </summary>
        public static string RemoveUnescapedDoubleQuotes(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var result = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] != '"')
                {
                    result.Append(value[i]);
                }
                else if (i + 1 < value.Length && value[i + 1] == '"')
                {
                    result.Append("\"\"");
                    i++;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Splits a value delimited by commas or new lines (a multiple selection's values as the form posts them),
        /// leaving those inside double quotes alone; the quotes are kept.
        /// </summary>
        public static List<string> CommaDelimitedStringToList(this string value)
        {
            return value.SplitWithQuotes(new[] { ',', '\n' }, '"', StringSplitOptions.RemoveEmptyEntries, false).Select(x => x.Trim()).ToList();
        }

        /// <summary>
        /// Splits on any of the separators except inside quoted parts; removeQuotes drops the quote characters.
        /// </summary>
        public static IEnumerable<string> SplitWithQuotes(this string value, char[] separators, char quote, StringSplitOptions options, bool removeQuotes)
        {
            var parts = new List<string>();
            var part = new StringBuilder();
            var quoted = false;
            foreach (var c in value ?? string.Empty)
            {
                if (c == quote)
                {
                    quoted = !quoted;
                    if (removeQuotes)
                        continue;
                }
                else if (separators.Contains(c) && !quoted)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                    continue;
                }
                part.Append(c);
            }
            parts.Add(part.ToString());
            return options == StringSplitOptions.RemoveEmptyEntries ? parts.Where(p => p.Length > 0) : parts;
        }

        /// <summary>
        /// SplitOnFirstMatch for callers that pass the part after the separator by reference.
        /// </summary>
        public static string SplitOnFirstMatch(string value, string separator, ref string after)
        {
            return value.SplitOnFirstMatch(separator, out after);
        }
    }
}
