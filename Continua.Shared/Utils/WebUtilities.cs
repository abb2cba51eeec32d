using System;
using System.IO;
using System.Linq;
using System.Web;

namespace Continua.Shared.Utils
{
    public static partial class Constants
    {
        /// <summary>
        /// The version of this build of the product.
        /// </summary>
        public static readonly Version ProductVersion = typeof(Constants).Assembly.GetName().Version;
    }

    public static partial class FileUtilities
    {
        private static readonly string[] ViewableExtensions = { ".txt", ".log", ".xml", ".htm", ".html", ".css", ".js", ".json", ".cs", ".config", ".ini", ".csv", ".md", ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        /// <summary>
        /// 1536 becomes "1.5 KB".
        /// </summary>
        public static string BytesToString(long byteCount)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            if (byteCount == 0)
                return "0 " + units[0];
            var bytes = Math.Abs(byteCount);
            var place = Math.Min(units.Length - 1, (int)Math.Floor(Math.Log(bytes, 1024)));
            var number = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * number) + " " + units[place];
        }

        /// <summary>
        /// Whether a browser shows the file itself (text and images).
        /// </summary>
        public static bool IsViewable(string fileName)
        {
            return ViewableExtensions.Contains(GetExtension(fileName ?? string.Empty).ToLowerInvariant());
        }
    }

    public static partial class MimeType
    {
        public static string GetByFilename(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName.Replace('\\', '/').Substring(fileName.Replace('\\', '/').LastIndexOf('/') + 1));
        }
    }

    public static partial class PathUtilities
    {
        /// <summary>
        /// Replaces each character not allowed in a file name (or, with allowSeparators, in a path) by the replacement.
        /// </summary>
        public static string ReplaceInvalidPathChars(string path, char replacement, bool allowSeparators)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' });
            if (allowSeparators)
                invalid = invalid.Where(c => c != '\\' && c != '/');
            var invalidChars = invalid.ToArray();
            return new string(path.Select(c => invalidChars.Contains(c) ? replacement : c).ToArray());
        }
    }
}
