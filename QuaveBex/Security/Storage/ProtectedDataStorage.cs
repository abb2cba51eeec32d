using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LanguageExt.Common;

namespace Luxafor.Security.Storage
{
    /// <summary>
    /// Keeps strings in files encrypted for the current user; the key is mixed in as entropy, so
    /// a file written with another key does not read back.
    /// </summary>
    public class ProtectedDataStorage
    {
        private readonly byte[] _key;

        public ProtectedDataStorage(byte[] key)
        {
            _key = key;
        }

        public Result<string> ReadString(string path)
        {
            try
            {
                var data = ProtectedData.Unprotect(File.ReadAllBytes(path), _key, DataProtectionScope.CurrentUser);
                return new Result<string>(Encoding.UTF8.GetString(data));
            }
            catch (Exception e)
            {
                return new Result<string>(e);
            }
        }

        public void WriteString(string value, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), _key, DataProtectionScope.CurrentUser));
        }
    }
}
