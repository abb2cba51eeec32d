using System;
using System.IO;
using Newtonsoft.Json;
using PluginZoom;
using QuaveBex.Devices.SignalBridge.Helpers;
using VendorCloud;
using Xunit;

namespace BusyLight.Tests
{
    /// <summary>
    /// The token caches keep their files under the user's local application data; the tests
    /// point that at a folder of their own.
    /// </summary>
    internal static class TestHome
    {
        /// <summary>
        /// This runs once per test process, so all test classes share one folder. On Unix,
        /// LocalApplicationData follows XDG_DATA_HOME.
        /// </summary>
        static TestHome()
        {
            var folder = Path.Combine(Path.GetTempPath(), "BusyLight.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        /// <summary>
        /// Calling this with "" only forces the static constructor, which is why the test
        /// constructors call it.
        /// </summary>
        public static string ApplicationData(string subFolder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), subFolder);
        }
    }

    public class SignalTokenCacheTests
    {
        public SignalTokenCacheTests()
        {
            TestHome.ApplicationData("");
        }

        [Fact]
        public void ASavedTokenIsReadBackUntilCleared()
        {
            new SignalTokenCache().SaveToken("token-1");

            var cache = new SignalTokenCache();
            cache.Initialize();
            Assert.Equal("token-1", cache.GetAccessToken());

            // ClearToken also removes the saved token, since a new cache reads null afterwards.
            cache.ClearToken();
            Assert.Null(cache.GetAccessToken());
            var next = new SignalTokenCache();
            next.Initialize();
            Assert.Null(next.GetAccessToken());
        }
    }

    public class ZoomTokenCacheTests
    {
        public ZoomTokenCacheTests()
        {
            TestHome.ApplicationData("");
        }

        /// <summary>
        /// What a login leaves behind: the cache file with the tokens and the user's email.
        /// </summary>
        internal static void StoreToken(string refreshToken, TimeSpan age, TimeSpan lifeLeft, string accessToken = "access-1")
        {
            // Both times come from now, so age and lifeLeft set how much of the life is used. For
            // example, 54 minutes of age and 6 minutes left give 54 / 60 = 90 %.
            var now = DateTimeOffset.Now;
            var token = new
            {
                accessToken,
                refreshToken,
                issuedAt = now - age,
                expiresAt = now + lifeLeft,
                email = "user@example.com"
            };
            // The file name and folder must match the ones ZoomTokenCache reads.
            EncryptionUtils.WriteToDisk(JsonConvert.SerializeObject(token), "ZoomAuthCache", TestHome.ApplicationData("Ralvinix\\Alvonix"));
        }

        [Fact]
        public void ATokenIsKeptUntil95PercentOfItsLife()
        {
            using (var service = new ZoomOAuthService())
            {
                ZoomTokenCache.ServerBaseUrl = service.Url;
                // 90 % used: kept as it is (the service would refuse this refresh token).
                StoreToken("unknown", TimeSpan.FromMinutes(54), TimeSpan.FromMinutes(6));

                var cache = new ZoomTokenCache();
                Assert.Equal("access-1", cache.GetAccessToken());
                Assert.Equal("user@example.com", cache.GetEmail());
            }
        }

        [Fact]
        public void AnExpiringTokenIsRefreshedAndStored()
        {
            using (var service = new ZoomOAuthService())
            {
                ZoomTokenCache.ServerBaseUrl = service.Url;
                // 97 % used: refreshed with the service.
                StoreToken(service.IssueRefreshToken(), TimeSpan.FromMinutes(58), TimeSpan.FromMinutes(2));

                // The refreshed token is stored: a new cache returns the same token and keeps the
                // email.
                var refreshed = new ZoomTokenCache().GetAccessToken();
                Assert.NotNull(refreshed);
                Assert.NotEqual("access-1", refreshed);

                var reloaded = new ZoomTokenCache();
                Assert.Equal(refreshed, reloaded.GetAccessToken());
                Assert.Equal("user@example.com", reloaded.GetEmail());
            }
        }

        [Fact]
        public void AnUnreadableCacheFileReadsAsLoggedOut()
        {
            var folder = TestHome.ApplicationData("Ralvinix\\Alvonix");
            Directory.CreateDirectory(folder);
            // The file holds plain text, not what WriteToDisk writes, so it cannot be read and the
            // cache reads as logged out instead of throwing.
            File.WriteAllText(Path.Combine(folder, "ZoomAuthCache"), "not a token");

            Assert.Null(new ZoomTokenCache().GetAccessToken());
        }

        [Fact]
        public void ARefusedRefreshDropsTheToken()
        {
            using (var service = new ZoomOAuthService())
            {
                ZoomTokenCache.ServerBaseUrl = service.Url;
                // The token was issued two hours ago and expired an hour ago, so it must be
                // refreshed. The service refuses "unknown", Error is raised and the stored token
                // is dropped.
                StoreToken("unknown", TimeSpan.FromHours(2), TimeSpan.FromHours(-1));

                var cache = new ZoomTokenCache();
                string error = null;
                cache.Error += (sender, message) => error = message;
                Assert.Null(cache.GetAccessToken());
                Assert.NotNull(error);
                Assert.Null(new ZoomTokenCache().GetAccessToken());
            }
        }
    }
}
