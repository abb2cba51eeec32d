/*
 * Collects shared helpers for the client: a string writer that reports a chosen encoding, the
 * client's exception type, mapping of change-type flags to one label, relative path building,
 * quote stripping, console logging with a severity prefix on every line, and a plain-text store
 * for path-to-hash dictionaries. StoreDictionary writes a count followed by path|base64 lines,
 * which LoadDictionary reads back, so the two formats must stay in step.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

using Microsoft.TeamFoundation.VersionControl.Client;

namespace Continua.TFS.Common
{
    /// <summary>
    /// StringWriter normally reports UTF-16; this reports the encoding passed in, which matters to
    /// writers such as XmlWriter that put the encoding into their output.
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        private Encoding _encoding;

        public override Encoding Encoding
        {
            get { return _encoding; }
        }

        public StringWriterWithEncoding(Encoding encoding)
        {
            _encoding = encoding;
        }
    }
    
    public class TFSClientException : System.Exception
    {
      public TFSClientException(string message) : base(message) {}
      public TFSClientException(string message, Exception innerException) : base (message, innerException) {}
      /// <summary>
      /// Formats message with args through string.Format, so braces in a message with arguments
      /// must be doubled.
      /// </summary>
      public TFSClientException(string message, params object[] args) : base(string.Format(message, args)) {}
    }
    
    public static class TFSClientUtils
    {
        private static bool IsSet(ChangeType changeType, ChangeType flags)
        {
            // True only when every bit of flags is set in changeType.
            return (changeType & flags) == flags;
        }

        public static string ParseChangeType(ChangeType changeType)
        {
            // Checks run in priority order, so a combined value takes the first match: Add|Edit
            // gives "Add" and Delete|Rename gives "Delete".
            if ((IsSet(changeType, ChangeType.Add)) || (IsSet(changeType, ChangeType.Branch)))
            return "Add";
            if (IsSet(changeType, ChangeType.Delete))
            return "Delete";
            if (IsSet(changeType, ChangeType.Rename))
            return "Rename";
            if ((IsSet(changeType, ChangeType.Edit)) || (IsSet(changeType, ChangeType.Encoding)) || (IsSet(changeType, ChangeType.Undelete)))
            return "Edit";
            // Values carrying none of the checked flags map to an empty string.
            return "";
        }
    }

    public class Utils
    {
        /// <summary>
        /// Gives fullPath relative to basePath with OS separators. For example, base "$/P"
        /// and full "$/P/src/a.cs" give "src/a.cs" on Linux. Only the length of basePath is cut off; the
        /// prefix is never compared, so a fullPath under a different root still loses that many
        /// characters.
        /// </summary>
        public static string BuildRelativePath(string basePath, string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return string.Empty;
            }
            else if (string.IsNullOrEmpty(basePath))
            {
              // With no base, the full path comes back unchanged, keeping its '/' separators.
              return fullPath;
            }
            else
            {
                // If basepath is longer than fullpath then dont go any further
                if (basePath.Length > fullPath.Length)
                {
                    return string.Empty;
                }

                string ret = fullPath.Substring(basePath.Length);

                if (!string.IsNullOrEmpty(ret) && ret[0] == '/')
                    ret = ret.Substring(1);

                ret = ret.Replace('/', Path.DirectorySeparatorChar);

                return ret;
            }

        }

        public static string StripQuotes(string value)
        {
            // value must not be null; more than two characters are needed, so a bare pair of
            // double quotes stays as is while 'a' becomes a.
            int lastIndex = value.Length;

            if (lastIndex > 2)
            {
                if ((value[0] == '\"') && (value[lastIndex - 1] == '\"'))
                    return value.Substring(1, lastIndex - 2);
                if ((value[0] == '\'') && (value[lastIndex - 1] == '\''))
                    return value.Substring(1, lastIndex - 2);
            }

            return value;
        }

        public static void LogMessage(MessageType messageType, string format, params object[] arg)
        {
            // Turns the platform newline and any lone CR into LF before splitting, so each line of
            // a multi-line message gets its own prefix; on Windows "a\r\nb" as a warning prints
            // "[WARNING] a" and "[WARNING] b".
            string[] outputLines = string.Format(format, arg)
                .Replace(Environment.NewLine, "\n").Replace("\r", "\n").Split('\n');

            foreach (string line in outputLines)
            {
                string lineFormat;

                switch (messageType)
                {
                    case MessageType.Warning:
                        lineFormat = "[WARNING] {0}";
                        break;
                    case MessageType.Error:
                        lineFormat = "[ERROR] {0}";
                        break;
                    case MessageType.Debug:
                    // Debug and any unrecognised value share the debug prefix.
                    default:
                        lineFormat = "[DEBUG] {0}";
                        break;
                }

                Console.WriteLine(lineFormat, line);
            }
        }

        /// <summary>
        /// Takes the dictionary containing the file paths and hashes, and stores it to a file for persistant storage between runs
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="filePath"></param>
        public static void StoreDictionary(Dictionary<string, byte[]> dictionary, string filePath)
        {
            try
            {
                // FileMode.Create truncates an existing file, so each store replaces the hashes
                // from the previous run.
                using (FileStream stream = File.Open(filePath, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                    {
                        // Store the count first, so we can do a confidence check when loading back
                        writer.WriteLine(dictionary.Count);

                        // Write the hashes one by one
                        foreach (var pair in dictionary)
                        {
                            var value = Convert.ToBase64String(pair.Value);
                            writer.WriteLine("{0}|{1}", pair.Key, value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, so the caller carries on after a failed
                // store.
                LogMessage(MessageType.Warning, "An error occurred while storing the file hash dictionary to path '{0}' : {1}", filePath, e.Message);
            }
        }

        /// <summary>
        /// Loads the previous file hashes into persistant memory, for use during this run of the program
        /// </summary>
        /// <param name="filePath"></param>
        public static Dictionary<string, byte[]> LoadDictionary(string filePath)
        {
            var dictionary = new Dictionary<string, byte[]>();
            
            // Always return an instance, never null
            if (!File.Exists(filePath))
                return dictionary;

            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        int count = 0;
                        // A missing or non-numeric first line ends the load, returning the empty
                        // dictionary.
                        if (!int.TryParse(reader.ReadLine(), out count))
                            throw new FormatException("Count missing from start of file");

                        // Reads exactly count lines; if the file holds fewer, the null line throws
                        // and the entries read so far are kept.
                        for (int i = 0; i < count; i++)
                        {
                            string line = reader.ReadLine();

                            int index = line.IndexOf("|");
                            // Lines with no separator or an empty path are skipped but still count
                            // toward count.
                            if (index >= 1)
                            {
                                var path = line.Substring(0, index);
                                // Splits at the first '|', so everything after it is taken as the
                                // base64 hash.
                                var value = line.Substring(index + 1);

                                // Invalid base64 throws, ending the load with the entries gathered
                                // before it.
                                var hash = Convert.FromBase64String(value);

                                dictionary[path] = hash;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(MessageType.Warning, "An error occurred while loading the file hash dictionary from path '{0}' : {1}", filePath, e.Message);
            }

            return dictionary;
        }
    }
}
