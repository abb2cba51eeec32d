/*
 * Keeps one access token in memory and mirrors it to a file under local application data through
 * ProtectedDataStorage built with a fixed key. Initialize loads any stored token, SaveToken
 * updates memory and file, and ClearToken drops both.
 */
using System;
using System.IO;
using System.Text;
using Luxafor.Security.Storage;
using Newtonsoft.Json;

namespace QuaveBex.Devices.SignalBridge.Helpers;

public class SignalTokenCache
{
    private readonly ProtectedDataStorage _dataStorage;
    private const string CacheFileName = "SignalAuthCache";
    private static readonly string CacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvinix\\Luxafor", CacheFileName);

    private string _accessToken;

    public SignalTokenCache()
    {
        _dataStorage = new ProtectedDataStorage(Encoding.UTF8.GetBytes("<STORAGE_KEY_PLACEHOLDER>"));
    }

    public void Initialize()
    {
        var accessTokenResult = _dataStorage.ReadString(CacheFilePath);

        // Only a successful read sets the field; otherwise the token keeps its value, null after
        // construction.
        accessTokenResult.IfSucc(token => _accessToken = token);
    }


    public void SaveToken(string accessToken)
    {
        _accessToken = accessToken;
        _dataStorage.WriteString(accessToken, CacheFilePath);
    }
       
    public string GetAccessToken()
    {
        // Returns null until Initialize finds a stored token or SaveToken runs.
        return _accessToken;
    }

    public void ClearToken()
    {
        _accessToken = null;
        try
        {
            // Any exception from the delete is swallowed, so the token is cleared in memory even
            // if the file remains.
            File.Delete(CacheFilePath);
        }
        catch { }
    }
}
