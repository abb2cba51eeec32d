using System.Security.Cryptography;
using System.Text;

namespace Continua.Shared.Utils
{
    public static class Random
    {
        private const string Characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// A random string of letters and digits that starts with a letter, so it can serve as an element id.
        /// </summary>
        public static string GetRandomString(int length)
        {
            var bytes = new byte[length];
            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);

            var result = new StringBuilder(length);
            for (var i = 0; i < length; i++)
                result.Append(Characters[bytes[i] % (i == 0 ? 52 : Characters.Length)]);
            return result.ToString();
        }
    }
}
