/*
 * Writes text encrypted with Windows data protection for the current user and reads it back;
 * decrypting needs the same Windows user. WriteToDisk creates the folder when needed and
 * overwrites any existing file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PluginZoom;

/// <summary>
/// Keeps a text file encrypted for the current user (Windows data protection).
/// </summary>
public static class EncryptionUtils
{
    public static void WriteToDisk(string content, string fileName, string filePath)
    {
        Directory.CreateDirectory(filePath);
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(content), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(filePath, fileName), data);
    }

    public static string ReadFromDisk(string fileName, string filePath)
    {
        var data = File.ReadAllBytes(Path.Combine(filePath, fileName));
        // Unprotect throws CryptographicException for data protected by another user or not
        // protected this way.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
    }
}
