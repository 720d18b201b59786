/*
 * Gets Microsoft Graph tokens through MSAL and passes each result, with the current serialized
 * cache bytes, to the shared credentials object. A refresh loads the stored bytes first and
 * restores them into a new client through the before-access hook. It then asks for a silent token
 * for the first cached account and falls back to interactive sign-in when MSAL needs the user.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Set from the credentials at the start of each refresh and replaced by the after-access
        /// hook whenever the cache changes.
        /// </summary>
        private byte[] _byteTokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Only the after-access hook is registered here, so this client starts with an
                // empty cache and the sign-in is always interactive.
                var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);

                var result = await publicClientApplication
                    .AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);


                // The field is read after the token call so that it holds whatever the
                // after-access hook serialized during that call.
                _globalCredentials.SetGlobalCredentials(result, _byteTokenCache, "Office365Authentication");
            }
            catch (System.Exception exc)
            {
                ApplicationLog.WriteError(exc);
                throw;
            }
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            _byteTokenCache = _globalCredentials.SerializedTokenCache;


            // When this is true, the silent attempt is skipped, but the cache bytes have still
            // been reloaded above.
            if (shouldAuthenticate)
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else

                try
                {
                    var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                        .WithRedirectUri(AuthenticationConstants.ReplyUri)
                        .Build();

                    // The hook restores the stored bytes whenever MSAL reads this client's cache,
                    // beginning with the account lookup.
                    publicClientApplication.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                    var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                    publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                    var result = await publicClientApplication
                        .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                    _globalCredentials.SetGlobalCredentials(result, _byteTokenCache, "Office365Authentication");
                }
                catch (System.Exception exc)
                {
                    // Only a UI-required error turns into interactive sign-in; any other error is
                    // logged and rethrown.
                    if (exc is MsalUiRequiredException)
                    {
                        await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        ApplicationLog.WriteError(exc);
                        throw;
                    }
                }
        }

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_byteTokenCache != null)
            {
                try
                {
                    // Tries the MSAL v3 layout first, then ADAL v3; a failure in both is only
                    // logged, which leaves this client's cache empty.
                    args.TokenCache.DeserializeMsalV3(_byteTokenCache);
                }
                catch (System.Exception exc)
                {
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(exc);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_byteTokenCache);
                    }
                    catch (System.Exception exc2)
                    {
                        Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(exc2);
                    }
                }
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // Bytes are replaced only when the operation changed the cache, so a plain read keeps
            // the previous bytes.
            if (args.HasStateChanged)
            {
                _byteTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }

        private const string MsalV3 = "MsalV3";
    }

    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";

        /// <summary>
        /// Requested for every token, both interactive and silent.
        /// </summary>
        public static string[] GraphScopes = { "user.read", "Calendars.Read", "Calendars.Read.Shared", "Calendars.ReadWrite" };
    }
}
