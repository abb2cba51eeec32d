using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// String helpers shared by the server, the plug-ins and the web.
    /// </summary>
    public static class StringExtensionsUtils
    {
        /// <summary>
        /// App setting holding the Base64 symmetric key (written by the AppConfigUpdater).
        /// </summary>
        public const string SymmetricEncryptionKeySetting = "Continua.SymmetricEncryptionKey";

        /// <summary>
        /// App setting holding the Base64 initialisation vector (written by the AppConfigUpdater).
        /// </summary>
        public const string SymmetricEncryptionVectorSetting = "Continua.SymmetricEncryptionVector";

        /// <summary>
        /// Encrypts the value with the symmetric key and vector from the app settings and returns it Base64 encoded.
        /// </summary>
        public static string Encrypt(this string value)
        {
            if (value == null)
                return null;

            using (var aes = CreateAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                var plainBytes = Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
            }
        }

        /// <summary>
        /// Decrypts a value made by Encrypt; throws when the value can't be decrypted.
        /// </summary>
        public static string Decrypt(this string value)
        {
            if (value == null)
                return null;

            using (var aes = CreateAes())
            using (var decryptor = aes.CreateDecryptor())
            {
                var encryptedBytes = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length));
            }
        }

        /// <summary>
        /// Decrypts a value made by Encrypt; returns false with the reason when it can't be decrypted.
        /// </summary>
        public static bool TryDecrypt(this string value, out string decryptedValue, out string errorMessage)
        {
            try
            {
                decryptedValue = Decrypt(value);
                errorMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                decryptedValue = null;
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// App setting holding the Base64 salt of Hash (written by the AppConfigUpdater).
        /// </summary>
        public const string HashSaltSetting = "Continua.HashSalt";

        /// <summary>
        /// One-way hash of the value (PBKDF2 with the salt from the app settings), Base64 encoded.
        /// </summary>
        public static string Hash(this string value)
        {
            var salt = ConfigurationManager.AppSettings[HashSaltSetting];
            if (string.IsNullOrWhiteSpace(salt))
                throw new ContinuaException("The hash salt '" + HashSaltSetting + "' is not set in the application settings.");

            using (var pbkdf2 = new Rfc2898DeriveBytes(value ?? string.Empty, Convert.FromBase64String(salt), 10000))
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        private static Aes CreateAes()
        {
            var key = ConfigurationManager.AppSettings[SymmetricEncryptionKeySetting];
            var vector = ConfigurationManager.AppSettings[SymmetricEncryptionVectorSetting];
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(vector))
                throw new ContinuaException("The encryption keys '" + SymmetricEncryptionKeySetting + "' and '" + SymmetricEncryptionVectorSetting + "' are not set in the application settings.");

            // The stored key is longer than an AES key, so the AES-256 key is its SHA-256 digest.
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Convert.FromBase64String(key));
            aes.IV = Convert.FromBase64String(vector);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// Cuts a string longer than maxLength down to maxLength by putting snipText in place of its middle.
        /// startLength is the number of leading characters kept; -1 keeps as many from the start as from the end.
        /// </summary>
        public static string Snip(this string value, int maxLength, int startLength, string snipText)
        {
            if (value == null || value.Length <= maxLength)
                return value;

            var keep = Math.Max(0, maxLength - snipText.Length);
            var head = startLength < 0 ? keep / 2 : Math.Min(startLength, keep);
            return value.Substring(0, head) + snipText + value.Substring(value.Length - (keep - head));
        }

        /// <summary>
        /// True for a null or empty sequence.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// Keeps the first element of each key.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(keySelector(item)));
        }

        /// <summary>
        /// True when the value equals one of the given values.
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// Substring that stops at the end of the string instead of throwing.
        /// </summary>
        public static string SafeSubstring(this string value, int startIndex, int length = int.MaxValue)
        {
            if (value == null || startIndex >= value.Length)
                return string.Empty;
            return value.Substring(startIndex, Math.Min(length, value.Length - startIndex));
        }

        /// <summary>
        /// Splits at the first occurrence of separator: returns the part before it and gives the part after it;
        /// without the separator the whole value is returned and after is null.
        /// </summary>
        public static string SplitOnFirstMatch(this string value, string separator, out string after)
        {
            var index = value.IndexOf(separator, StringComparison.Ordinal);
            if (index < 0)
            {
                after = null;
                return value;
            }
            after = value.Substring(index + separator.Length);
            return value.Substring(0, index);
        }

        /// <summary>
        /// Splits on separator except inside quoted parts; removeQuotes drops the quote characters.
        /// </summary>
        public static IEnumerable<string> SplitWithQuotes(this string value, char separator, char quote, StringSplitOptions options, bool removeQuotes)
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
                else if (c == separator && !quoted)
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
        /// True when the text holds an expression ($...$) or a variable (%...%); errorMessage tells of an
        /// unclosed one.
        /// </summary>
        public static bool IsExpression(this string value, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrEmpty(value))
                return false;

            foreach (var delimiter in new[] { '$', '%' })
            {
                var count = value.Count(c => c == delimiter);
                if (count % 2 == 1)
                {
                    errorMessage = "has an expression with no closing '" + delimiter + "'.";
                    return true;
                }
                if (count > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The first run of digits in the text as a number; -1 when there is none.
        /// </summary>
        public static long ExtractFirstPositiveInteger(this string value)
        {
            var match = Regex.Match(value ?? string.Empty, @"\d+");
            return match.Success && long.TryParse(match.Value, out var number) ? number : -1;
        }

        public static string AddTrailingPathDelimiter(this string path, string delimiter)
        {
            return path.EndsWith(delimiter) ? path : path + delimiter;
        }

        public static string RemoveTrailingPathDelimiter(this string path)
        {
            return path?.TrimEnd('/', '\\');
        }

        public static string RemoveLeadingPathDelimiter(this string path)
        {
            return path?.TrimStart('/', '\\');
        }

        /// <summary>
        /// "a", "a and b", "a, b and c"; oxfordComma puts a comma before the "and" of three or more.
        /// </summary>
        public static string ToCommaDelimitedEnglishSentance(this IEnumerable<string> values, bool oxfordComma)
        {
            var list = values.ToList();
            if (list.Count < 2)
                return list.FirstOrDefault() ?? string.Empty;
            return string.Join(", ", list.Take(list.Count - 1)) + (oxfordComma && list.Count > 2 ? "," : string.Empty) + " and " + list.Last();
        }
    }
}
