using Continua.Shared.Extensions;

namespace Continua.API.Extensions
{
    /// <summary>
    /// String helpers for plug-ins.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Encrypts a protected property value with the server's keys.
        /// </summary>
        public static string Encrypt(this string value)
        {
            return StringExtensionsUtils.Encrypt(value);
        }

        /// <summary>
        /// Decrypts a protected property value made by Encrypt.
        /// </summary>
        public static string Decrypt(this string value)
        {
            return StringExtensionsUtils.Decrypt(value);
        }

        /// <summary>
        /// Splits at the last occurrence of separator: returns the part before it and gives the part after it;
        /// without the separator the whole value is returned and after is null.
        /// </summary>
        public static string SplitOnLastMatch(this string value, string separator, out string after)
        {
            var index = value.LastIndexOf(separator, System.StringComparison.Ordinal);
            if (index < 0)
            {
                after = null;
                return value;
            }
            after = value.Substring(index + separator.Length);
            return value.Substring(0, index);
        }
    }
}
