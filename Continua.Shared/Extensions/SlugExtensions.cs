using System.Text.RegularExpressions;

namespace Continua.Shared.Extensions
{
    public static class SlugExtensions
    {
        /// <summary>
        /// The value as a slug for addresses: each run of characters other than letters, digits, underscores and
        /// hyphens becomes one underscore ("New Project" gives "New_Project").
        /// </summary>
        public static string Slugify(this string value)
        {
            if (value == null)
                return null;
            return Regex.Replace(value.Trim(), @"[^\w\-]+", "_");
        }
    }
}
