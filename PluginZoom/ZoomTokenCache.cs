/*
 * Holds one Zoom OAuth token set for the signed-in user. It persists the set through
 * EncryptionUtils to a file under local application data and reloads it at construction. Login
 * runs an interactive authorization-code flow in a WebView-based window via OidcClient, reads the
 * user's email from the user-info endpoint, and caches the tokens. Token checks pass through a
 * one-slot semaphore and refresh once 95% of the access token's lifetime has passed, saving the
 * new tokens. Failures raise Error with a message and then throw; a refresh rejected by the server
 * also deletes the cache file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using Serilog.Core;
using Serilog.Extensions.Logging;
using DisplayMode = IdentityModel.OidcClient.Browser.DisplayMode;
using System.Timers;
using System.Security.Cryptography;
using System.Data.Common;
using Microsoft.Web.WebView2.Core;

namespace PluginZoom;

public class ZoomTokenCache
{
    private const string CacheFileName = "ZoomAuthCache";

    // The vendor server's address; a setting of the host (or a test) may point it elsewhere.
    public static string ServerBaseUrl = "https://services.vendor.example";

    /// <summary>
    /// These are recomputed from ServerBaseUrl on every read. The OidcClient options, however,
    /// capture them once in the constructor, so a later change to ServerBaseUrl does not reach an
    /// existing instance.
    /// </summary>
    private static string TokenEndpoint => ServerBaseUrl + "/zoom/oauth/token";
    private static string RedirectEndpoint => ServerBaseUrl + "/zoom/oauth/redirect";
    private static string UserInfoEndpoint => ServerBaseUrl + "/zoom/oauth/me";

    private const string ZoomClientId = "YOUR_ZOOM_CLIENT_ID";
    private const string ZoomAuthorizeEndpoint = "https://zoom.us/oauth/authorize";

    private readonly OidcClient _client;

    public bool RefreshingToken { get; private set; }

    private static readonly string ApplicationDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvinix\\Alvonix");


    private readonly JsonSerializerSettings _serializerSettings = new()
        { ContractResolver = new CamelCasePropertyNamesContractResolver() };

    private readonly WebViewBrowser _browser = new WebViewBrowser("Authenticating...", 1024, 768);

    private CachedToken _token;


    public event EventHandler<string> Error;

    /// <summary>
    /// An initial count of 1 turns this into an async mutex. Concurrent callers of
    /// CheckIfValidAndRefreshIfNeeded wait their turn instead of starting a second refresh.
    /// </summary>
    private readonly SemaphoreSlim _tokenCheckSemaphore = new(1);

    public ZoomTokenCache()
    {
        // The endpoints are given directly in ProviderInformation rather than read from a
        // discovery document. RequireKeySet = false lets the options stand without a key set.
        var options = new OidcClientOptions
        {
            ClientId = ZoomClientId,
            RedirectUri = RedirectEndpoint,
            LoadProfile = false,
            ProviderInformation = new ProviderInformation
            {
                IssuerName = "Zoom",
                TokenEndpoint = TokenEndpoint,
                AuthorizeEndpoint = ZoomAuthorizeEndpoint,
                UserInfoEndpoint = UserInfoEndpoint,
            },
            RefreshDiscoveryDocumentForLogin = false,
            Policy = new Policy()
            {
                Discovery = new IdentityModel.Client.DiscoveryPolicy()
                {
                    RequireKeySet = false
                }
            },
            LoggerFactory = new LoggerFactory().AddSerilog(logger: Log.Logger, dispose: false)
        };

        _client = new OidcClient(options);
        options.PostLogoutRedirectUri = options.RedirectUri;

        // Runs last so that any cached token is available as soon as the instance exists.
        LoadTokens();
    }

    public string GetAccessToken()
    {
        // Blocks the calling thread until the async check finishes; Task.Run moves the await off
        // the caller's context. The result is null when there is no token or when a needed refresh
        // failed.
        var result = Task.Run(async () => { return await CheckIfValidAndRefreshIfNeeded(); }).Result;

        if (!result)
        {
            return null;
        }

        return _token?.AccessToken;
    }

    /// <summary>
    /// Returns false if there is no valid token, regardless of success of refresh.
    /// </summary>
    public async Task<bool> CheckIfValidAndRefreshIfNeeded()
    {
        // Held until the finally block, so the null check, expiry check, refresh and save all run
        // as one unit.
        await _tokenCheckSemaphore.WaitAsync();

        try
        {
            if (_token == null)
            {
                return false;
            }

            // A token under 95% of its lifetime is accepted without any network call.
            if (CheckExpired() == false)
            {
                return true;
            }

            // We need to refresh!
            try
            {
                // On a null or error response, RefreshTokens clears the token and the file before
                // throwing. In that case later calls also return false until Login succeeds again.
                await RefreshTokens();
            }
            catch
            {
                return false;
            }

            SaveTokens();

            return true;
        }
        finally
        {
            _tokenCheckSemaphore.Release();
        }
    }

    public string GetEmail()
    {
        return _token?.Email;
    }

    public async Task<bool> Login()
    {
        var state = await _client.PrepareLoginAsync();
        var options = new BrowserOptions(state.StartUrl, state.RedirectUri)
        {
            Timeout = TimeSpan.FromSeconds(300),
            DisplayMode = DisplayMode.Visible
        };
        // The browser window has to be created on the UI thread, so the call goes through the
        // dispatcher. Invoke returns the inner Task, which is then awaited here.
        var result = await Application.Current.Dispatcher.Invoke(async () => await _browser.InvokeAsync(options));

        // A cancelled, timed-out (after 300 s) or closed window lands here.
        if (result.IsError || result.ResultType != BrowserResultType.Success)
        {
            Error?.Invoke(this, "Login cancelled or browser closed.");
            throw new AuthException("Login cancelled or browser closed.");
        }

        var loginResult = await _client.ProcessResponseAsync(result.Response, state);
        if (loginResult.IsError)
        {
            Error?.Invoke(this, "Failed to authenticate.");
            throw new AuthException("Failed to authenticate.");
        }

        var userInfo = await _client.GetUserInfoAsync(loginResult.AccessToken);

        if (userInfo.IsError)
        {
            Error?.Invoke(this, "Couldn't acquire user information.");
            throw new AuthException("Couldn't acquire user information.");
        }

        // Only the "email" claim is used. If the user-info response lacks it, the login fails even
        // though tokens were issued, and nothing is cached.
        var email = userInfo.Claims.FirstOrDefault(c => c.Type == "email");

        if (email == null)
        {
            Error?.Invoke(this, "Couldn't find email of logged in user.");
            throw new AuthException("Couldn't find email of logged in user.");
        }

        // IssuedAt is the local time at receipt, not the server's issue time, and CheckExpired
        // measures the token's lifetime from it.
        _token = new CachedToken(accessToken: loginResult.AccessToken, refreshToken: loginResult.RefreshToken,
            issuedAt: DateTimeOffset.Now,
            expiresAt: loginResult.AccessTokenExpiration, email: email.Value);

        SaveTokens();

        return true;
    }

    private bool CheckExpired()
    {
        if (_token == null) return true; // this should never happen.

        // For an hour-long token, totalTime is 3600 s. Refresh starts once more than 3420 s have
        // passed, because 3420 / 3600 = 0.95.
        var totalTime = (_token.ExpiresAt - _token.IssuedAt).TotalSeconds;
        // Clamping to 0 keeps progress from going negative if the clock has moved back behind
        // IssuedAt.
        double currentTime = System.Math.Max((DateTimeOffset.Now - _token.IssuedAt).TotalSeconds, 0d);

        double progress = currentTime / totalTime;

        return progress > 0.95; // Trigger refresh at 95% on the access token.
    }

    private async Task RefreshTokens()
    {
        if (_token == null)
        {
            Error?.Invoke(this, "Refresh token null");
            throw new ArgumentException("Refresh token null");
        }
        
        RefreshingToken = true;
        
        // An exception thrown by the call itself propagates without clearing the token; only a
        // null or error result reaches the branches below.
        var result = await Task.Run(async () => await _client.RefreshTokenAsync(_token.RefreshToken));
        
        if (result == null)
        {
            RefreshingToken = false;
            await ClearToken();
            Error?.Invoke(this, "Couldn't acquire refresh token");
            throw new ArgumentException("Couldn't acquire refresh token");
        }

        if (result.IsError)
        {
            RefreshingToken = false;
            await ClearToken();
            Error?.Invoke(this, result.ErrorDescription ?? "Failed to refresh token");
            throw new AuthException(result.ErrorDescription ?? "Failed to refresh token");
        }

        // The email is carried over from the old token, since a refresh does not read user info
        // again.
        _token = new CachedToken(accessToken: result.AccessToken, refreshToken: result.RefreshToken,
            issuedAt: DateTimeOffset.Now, expiresAt: result.AccessTokenExpiration, _token.Email);

        SaveTokens();
        RefreshingToken = false;
    }


    public async Task ClearToken()
    {
        // File.Delete does not throw when the file is missing, so calling this while logged out
        // only clears what is there.
        File.Delete(Path.Combine(ApplicationDataPath, CacheFileName));

        if (_token == null)
        {
            return;
        }

        _token = null;
    }

    private void SaveTokens()
    {
        if (_token == null)
        {
            return;
        }

        // The JSON keys come from the JsonProperty attributes on CachedToken.
        EncryptionUtils.WriteToDisk(JsonConvert.SerializeObject(_token), fileName: CacheFileName,
            filePath: ApplicationDataPath);
    }

    private void LoadTokens()
    {
        // With no cache file, the token stays null and the user must log in.
        if (!File.Exists(Path.Combine(ApplicationDataPath, CacheFileName))) return;

        try
        {
            _token =
                JsonConvert.DeserializeObject<CachedToken>(
                    EncryptionUtils.ReadFromDisk(fileName: CacheFileName, filePath: ApplicationDataPath));
        }
        catch (Exception)
        {
            // An unreadable cache file leaves the token null, so the user logs in again and the
            // file is written anew.
            _token = null;
        }
    }
}

/// <summary>
/// Thrown by Login and RefreshTokens after Error has already fired with the same message.
/// </summary>
class AuthException : Exception
{
    public AuthException(string message) : base(message)
    {
    }
}

/// <summary>
/// Serialized form of the cached session, holding both tokens, the local issue time, the expiry and
/// the user's email.
/// </summary>
class CachedToken
{
    public CachedToken(string accessToken, string refreshToken, DateTimeOffset issuedAt, DateTimeOffset expiresAt,
        string email)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        IssuedAt = issuedAt;
        ExpiresAt = expiresAt;
        Email = email;
    }

    /// <summary>
    /// Required.Always makes deserialization throw if any of these fields is missing or null.
    /// LoadTokens catches that and treats it as having no cached token.
    /// </summary>
    [JsonProperty("accessToken", Required = Required.Always)]
    public string AccessToken { get; set; }

    [JsonProperty("refreshToken", Required = Required.Always)]
    public string RefreshToken { get; set; }

    [JsonProperty("issuedAt", Required = Required.Always)]
    public DateTimeOffset IssuedAt { get; set; }

    [JsonProperty("expiresAt", Required = Required.Always)]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonProperty("email", Required = Required.Always)]
    public string Email { get; set; }
}
