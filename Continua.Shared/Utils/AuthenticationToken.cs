using System;
using System.Security.Cryptography;
using System.Text;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// The token that carries a Windows user's SID from the Windows authentication application to the web
    /// application in the "Continua-auth" cookie: the SID and the client's address, encrypted with a key and
    /// signed with a second key, both derived from the machine name so only the same host can read it.
    /// </summary>
    public static class AuthenticationToken
    {
        private const char Separator = '|';

        /// <summary>
        /// The encryption key and the integrity key (both Base64) of this machine.
        /// </summary>
        public static (string, string) CalculateKeys(string machineName)
        {
            using (var sha = SHA256.Create())
            {
                var encryptionKey = sha.ComputeHash(Encoding.UTF8.GetBytes("Continua-auth-encryption:" + machineName.ToUpperInvariant()));
                var integrityKey = sha.ComputeHash(Encoding.UTF8.GetBytes("Continua-auth-integrity:" + machineName.ToUpperInvariant()));
                return (Convert.ToBase64String(encryptionKey), Convert.ToBase64String(integrityKey));
            }
        }

        public static string Create(string sid, string hostAddress, string encryptionKey, string integrityKey)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(encryptionKey);
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(sid + Separator + hostAddress);
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }

                var payload = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, payload, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, payload, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(Sign(payload, integrityKey));
            }
        }

        /// <summary>
        /// The SID in the token, or null when the token was not made on this machine, was altered, or was made
        /// for another client address.
        /// </summary>
        public static string RetrieveValidSid(string token, string hostAddress, string encryptionKey, string integrityKey, Action<string> log)
        {
            try
            {
                var parts = token.Split('.');
                if (parts.Length != 2)
                {
                    log?.Invoke("Authentication token is malformed.");
                    return null;
                }

                var payload = Convert.FromBase64String(parts[0]);
                var signature = Convert.FromBase64String(parts[1]);
                var expected = Sign(payload, integrityKey);
                var difference = signature.Length ^ expected.Length;
                for (var i = 0; i < Math.Min(signature.Length, expected.Length); i++)
                    difference |= signature[i] ^ expected[i];
                if (difference != 0)
                {
                    log?.Invoke("Authentication token signature does not match.");
                    return null;
                }

                string plain;
                using (var aes = Aes.Create())
                {
                    aes.Key = Convert.FromBase64String(encryptionKey);
                    var iv = new byte[aes.BlockSize / 8];
                    Buffer.BlockCopy(payload, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                        plain = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(payload, iv.Length, payload.Length - iv.Length));
                }

                var separatorIndex = plain.LastIndexOf(Separator);
                var sid = plain.Substring(0, separatorIndex);
                var tokenHostAddress = plain.Substring(separatorIndex + 1);
                if (!string.Equals(tokenHostAddress, hostAddress, StringComparison.OrdinalIgnoreCase))
                {
                    log?.Invoke($"Authentication token was issued to '{tokenHostAddress}', not to '{hostAddress}'.");
                    return null;
                }
                return sid;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                log?.Invoke("Authentication token could not be read: " + ex.Message);
                return null;
            }
        }

        private static byte[] Sign(byte[] payload, string integrityKey)
        {
            using (var hmac = new HMACSHA256(Convert.FromBase64String(integrityKey)))
                return hmac.ComputeHash(payload);
        }
    }
}
