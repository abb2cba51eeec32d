/*
 * Signs a user in through MSAL with a token cache kept on disk, holds the current access token and
 * account, and renews the token silently on a one-shot 30-minute timer. AcquireToken may show an
 * interactive sign-in, while AcquireTokenSilentOnly only uses a cached account and is what the
 * timer calls. On success both check the granted scopes, store the token, arm the timer again and
 * raise LoginStatusChanged. DiscardTokens clears the state, stops the timer, removes every cached
 * account and also raises the event.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PluginTeams
{
	public class TokenProvider
	{
		private const string AppId = "00000000-0000-0000-0000-000000000000";
		private const string TenantId = "organizations";
		private static readonly string ApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvinix\\Alvonix");
		private readonly Timer _refreshTimer;
		private readonly string[] _requiredScopes = new[] { "user.read", "presence.read" };
		private string _authToken;
		private readonly IPublicClientApplication _publicClientApplication;
		
		public IAccount Account { get; private set; }
		public event EventHandler LoginStatusChanged;

		public TokenProvider()
		{
			// Created disarmed, with infinite due time and period, so it fires only after
			// StartTimer sets a due time and never repeats by itself.
			_refreshTimer = new Timer(new TimerCallback(o => RefreshTimerTick()), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

			if (!Directory.Exists(ApplicationDataPath))
			{
				Directory.CreateDirectory(ApplicationDataPath);
			}

			_publicClientApplication = PublicClientApplicationBuilder.Create(AppId)
				.WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
				.WithAuthority(AzureCloudInstance.AzurePublic, TenantId)
				.WithWindowsEmbeddedBrowserSupport()
				.Build();

			// On Linux MSAL needs a keyring's settings or leave to use a plain file: without either it
			// makes no cache.
			var storageProperties = new StorageCreationPropertiesBuilder("MsalCache", ApplicationDataPath)
				.WithLinuxUnprotectedFile()
				.Build();

			// Ties UserTokenCache to the file, so GetAccountsAsync can find accounts from an
			// earlier run and silent renewal can work without a prompt.
			var cacheHelper = MsalCacheHelper.CreateAsync(storageProperties).Result;
			cacheHelper.RegisterCache(_publicClientApplication.UserTokenCache);
		}

		public async Task AcquireToken(bool forcedRefresh = true)
		{
			AuthenticationResult authResult = null;
			var accounts = (await _publicClientApplication.GetAccountsAsync()).ToList();
			var hasAccount = accounts.Any();

			try
			{
				// The MSAL calls run on the UI dispatcher because the interactive flow opens the
				// embedded browser. Invoke returns the lambda's Task, and awaiting it lets its
				// exceptions reach the catch below.
				await Application.Current.Dispatcher.Invoke(async () =>
				{
					if (hasAccount)
					{
						try
						{
							// Only the first cached account is used; with forcedRefresh true a new
							// token is fetched instead of the cached one.
							authResult = await _publicClientApplication
									.AcquireTokenSilent(_requiredScopes, accounts.First())
									.WithForceRefresh(forcedRefresh)
									.ExecuteAsync();
						}
						catch (MsalUiRequiredException)
						{
							// Silent renewal that needs user interaction falls back to an
							// interactive sign-in.
							authResult = await _publicClientApplication
								.AcquireTokenInteractive(_requiredScopes)
								.ExecuteAsync();
						}
					}
					else
					{
						authResult = await _publicClientApplication
							.AcquireTokenInteractive(_requiredScopes)
							.ExecuteAsync();
					}
				});
			}
			catch (MsalClientException)
			{
				// Client-side failures, such as a cancelled sign-in, sign the user out fully.
				await DiscardTokens();
				return;
			}

			if (authResult == null)
				return;

			// True only if every required scope was granted; for example, granted {user.read}
			// lacks presence.read, so the tokens are discarded.
			var hasAllScopes = !_requiredScopes.Any(scope => !authResult.Scopes.Contains(scope));

			if (!hasAllScopes)
			{
				await DiscardTokens();
				return;
			}

			Account = authResult.Account;
			_authToken = authResult.AccessToken;
			StartTimer();
			LoginStatusChanged?.Invoke(this, EventArgs.Empty);
		}

		public async Task AcquireTokenSilentOnly(bool forceRefresh = true)
		{
			AuthenticationResult authResult = null;
			var accounts = (await _publicClientApplication.GetAccountsAsync()).ToList();
			var hasAccount = accounts.Any();

			// With no cached account nothing changes and no event is raised, so a timer stopped by
			// the tick stays stopped.
			if (!hasAccount)
			{
				return;
			}
					
			try
			{
				await Application.Current.Dispatcher.Invoke(async () =>
				{
					try
					{
						authResult = await _publicClientApplication
								.AcquireTokenSilent(_requiredScopes, accounts.First())
								.WithForceRefresh(forceRefresh)
								.ExecuteAsync();
					}
					catch (MsalUiRequiredException)
					{
						// Interaction is never attempted here, so a renewal that needs it ends in
						// sign-out.
						await DiscardTokens();
					}
				});
			}
			catch (MsalClientException)
			{
				await DiscardTokens();
			}
			catch (Exception)
			{
				// The current token and account are left unchanged.
				StartTimer();
			}
			
			if (authResult == null)
				return;

			var hasAllScopes = !_requiredScopes.Any(scope => !authResult.Scopes.Contains(scope));

			if (!hasAllScopes)
			{
				await DiscardTokens();
				return;
			}

			Account = authResult.Account;
			_authToken = authResult.AccessToken;
			StartTimer();
			LoginStatusChanged?.Invoke(this, EventArgs.Empty);
		}
		public async Task DiscardTokens()
		{
			// Local state is cleared first, so GetAuthorizationTokenAsync returns empty even while
			// the cached accounts are still being removed.
			Account = null;
			_authToken = null;
			StopTimer();
			var accounts = (await _publicClientApplication.GetAccountsAsync()).ToList();
			foreach(var account in accounts)
			{
				await _publicClientApplication.RemoveAsync(account);
			}
			LoginStatusChanged?.Invoke(this, EventArgs.Empty);
		}

		public string GetAuthorizationTokenAsync()
		{
			// Gives an empty string, not null, when no one is signed in.
			return _authToken ?? "";
		}

		private void StartTimer()
		{
			_refreshTimer.Change(TimeSpan.FromMinutes(30), Timeout.InfiniteTimeSpan);
		}

		private void StopTimer()
		{
			_refreshTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Each tick renews at most once; a successful renewal arms the timer again for another 30
		/// minutes, a sign-out leaves it stopped, and a service or network error arms it again for another try.
		/// </summary>
		private void RefreshTimerTick()
		{
			// Disarms the timer first, so only the outcome of AcquireTokenSilentOnly decides
			// whether it runs again.
			StopTimer();
			AcquireTokenSilentOnly(true);
		}
	}
}
