using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Continua.Shared.Utils
{
    public static partial class Constants
    {
        /// <summary>
        /// The smallest date, as a local time.
        /// </summary>
        public static readonly DateTime MinDateTimeLocal = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Local);
    }

    public static class StringEnum
    {
        /// <summary>
        /// The text an enum value is stored as.
        /// </summary>
        public static string GetStringValue(Enum value)
        {
            return value.ToString();
        }
    }

    public static partial class FileUtilities
    {
        /// <summary>
        /// The extension of the file name, with its dot.
        /// </summary>
        public static string GetExtension(string path)
        {
            return Path.GetExtension(path.Replace('\\', '/').Substring(path.Replace('\\', '/').LastIndexOf('/') + 1));
        }
    }

    public static partial class MimeType
    {
        /// <summary>
        /// The MIME type of files with the extension (such as ".zip").
        /// </summary>
        public static string GetByExtension(string extension)
        {
            return MimeMapping.GetMimeMapping("file" + extension);
        }
    }

    public static class PropertyListParser
    {
        /// <summary>
        /// Reads "name=value" lines into a dictionary; blank lines are skipped and a line without '=' is an error.
        /// </summary>
        public static Dictionary<string, string> PropertyArrayToDictionary(string[] properties)
        {
            var dictionary = new Dictionary<string, string>();
            foreach (var property in properties ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(property))
                    continue;
                var index = property.IndexOf('=');
                if (index <= 0)
                    throw new FormatException("'" + property + "' is not of the form name=value.");
                dictionary[property.Substring(0, index).Trim()] = property.Substring(index + 1).Trim();
            }
            return dictionary;
        }
    }
}
