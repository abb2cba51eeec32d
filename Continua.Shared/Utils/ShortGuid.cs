using System;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// A Guid written as 22 URL-safe base-64 characters.
    /// </summary>
    public struct ShortGuid
    {
        public ShortGuid(Guid guid)
        {
            Guid = guid;
            Value = Encode(guid);
        }

        /// <summary>
        /// The string is kept as passed and is not re-encoded.
        /// </summary>
        public ShortGuid(string value)
        {
            Guid = Decode(value);
            Value = value;
        }

        public Guid Guid { get; }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }

        public static string Encode(Guid guid)
        {
            // 16 bytes give 24 base-64 characters ending in "==", and dropping those leaves 22.
            // The '/' and '+' characters are swapped out because they are unsafe in URLs.
            return Convert.ToBase64String(guid.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
        }

        public static Guid Decode(string value)
        {
            // Expects the 22-character form and re-adds "==" to make 24. Any other length throws.
            return new Guid(Convert.FromBase64String(value.Replace("_", "/").Replace("-", "+") + "=="));
        }
    }
}
