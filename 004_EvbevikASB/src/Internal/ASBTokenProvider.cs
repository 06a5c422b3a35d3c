/*
 * Supplies Service Bus token providers in two ways: from the shared access key in a connection
 * string, or through MSAL sign-in. LoginUser builds a provider whose callback signs in
 * interactively, then asks for a token once and returns the result the callback stored.
 * CreateAADTokenProvider builds a provider whose callback only reads tokens silently for the named
 * account. Both paths share one static public client application, which InitCache creates once and
 * links to a token cache file in the user settings folder. LoginUser must therefore have succeeded
 * before the silent path can find an account.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using Microsoft.ServiceBus;

namespace Evbevik.ASB.Internal
{
    public class ASBTokenProvider
    {
        private CancellationToken cancellationToken;

        /// <summary>
        /// The provider handed to the Service Bus client; it calls one of the callbacks below
        /// whenever it needs a token.
        /// </summary>
        public TokenProvider TokenProvider;

        private string username;

        /// <summary>
        /// Set by the latest callback run; LoginUser returns it after forcing a token request.
        /// </summary>
        public AuthenticationResult AuthResult;

        private const string QueueExplorerClientId = "YOUR_AZURE_AD_CLIENT_ID";

        private const string RedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

        private const string ServiceBusAudience = "https://servicebus.azure.net/.default";

        private const string AuthorityPrefix = "https://login.windows.net/";

        private const string OrgAuthority = "https://login.windows.net/organizations";

        /// <summary>
        /// Shared by all instances and created lazily by InitCache, so every provider sees the same
        /// persisted token cache.
        /// </summary>
        private static IPublicClientApplication QEApplication;

        private ASBTokenProvider(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Needs a connection string that contains a shared access key name and key.
        /// </summary>
        public static TokenProvider CreateSharedAccessKeyTokenProvider(string connectionString)
        {
            var sbCNSB = new ServiceBusConnectionStringBuilder(connectionString);

            return TokenProvider.CreateSharedAccessSignatureTokenProvider(sbCNSB.SharedAccessKeyName, sbCNSB.SharedAccessKey);
        }

        /// <summary>
        /// An empty tenantId selects the organizations authority; otherwise the tenant ID is added
        /// after AuthorityPrefix. The tenant ID is also passed as the callback state. The default
        /// CancellationToken given here is never cancelled.
        /// </summary>
        public static ASBTokenProvider CreateAADTokenProvider(string serviceBusNamespace, string username, string tenantId)
        {
            InitCache();

            var serviceUri = new Uri("sb://" + serviceBusNamespace);

            var newProvider = new ASBTokenProvider(new CancellationToken())
            {
                username = username
            };
            var authorityUri = String.IsNullOrEmpty(tenantId) ? OrgAuthority : (AuthorityPrefix + tenantId);
            newProvider.TokenProvider = TokenProvider.CreateAzureActiveDirectoryTokenProvider(newProvider.AuthorizationCachedCallback, serviceUri, authorityUri, tenantId);
            return newProvider;
        }

        /// <summary>
        /// Looks up the cached account whose username matches exactly and acquires a token silently
        /// for it. The tenant is added only when the state carries a non-empty ID. If no account
        /// matches, it throws and asks the user to log in again.
        /// </summary>
        private async Task<string> AuthorizationCachedCallback(string audience, string authority, object state)
        {
            // Cleared first, so a failed or thrown silent call does not leave an earlier result in
            // place.
            AuthResult = null;
            var accounts = await QEApplication.GetAccountsAsync().ConfigureAwait(false);
            IAccount account = accounts.Where(acc => acc.Username == username).FirstOrDefault();
            var tenantId = state as string;
            if (account != null)
            {
                var builder = QEApplication.AcquireTokenSilent(new[] { ServiceBusAudience }, account);
                if(!String.IsNullOrEmpty(tenantId))
                    builder.WithTenantId(tenantId);

                AuthResult = await builder.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                return AuthResult?.AccessToken;
            }
            else
            {
                throw new ApplicationException("No cached tokens found, please login again. User: " + username + ", tenantID: "+ tenantId);
            }
        }
       
        /// <summary>
        /// Creates a provider with the interactive callback and requests a token with a 10 s
        /// timeout, so the sign-in runs now and fills AuthResult. The account that MSAL then caches
        /// is what the silent callback later looks up.
        /// </summary>
        public static async Task<AuthenticationResult> LoginUser(string serviceBusNamespace, string tenantId, CancellationToken cancellationToken)
        {
            InitCache();

            var serviceUri = new Uri("sb://" + serviceBusNamespace);
            var authorityUri = String.IsNullOrEmpty(tenantId) ? OrgAuthority : (AuthorityPrefix + tenantId);
            var tokenProviderObject = new ASBTokenProvider(cancellationToken);
            tokenProviderObject.TokenProvider = TokenProvider.CreateAzureActiveDirectoryTokenProvider(
                tokenProviderObject.AuthorizationInteractiveCallback,
                serviceUri, 
                authorityUri, 
                tenantId);

            await tokenProviderObject.TokenProvider.GetTokenAsync(ServiceBusAudience, "", true, TimeSpan.FromSeconds(10));
            return tokenProviderObject.AuthResult;
        }

        /// <summary>
        /// Always opens an interactive sign-in for the Service Bus scope and stores the result for
        /// LoginUser to return.
        /// </summary>
        private async Task<string> AuthorizationInteractiveCallback(string audience, string authority, object state)
        {
            var builder = QEApplication.AcquireTokenInteractive(new[] { ServiceBusAudience });
            var tenantId = state as string;
            if (!String.IsNullOrEmpty(tenantId))
                builder.WithTenantId(tenantId);

            AuthResult = await builder.ExecuteAsync(cancellationToken).ConfigureAwait(true);

            return AuthResult?.AccessToken;
        }

        /// <summary>
        /// Builds the client only when none exists. The cache helper is created synchronously, so
        /// the first call blocks until the cache file storage is ready, and later tokens persist in
        /// tokenCache.dat.
        /// </summary>
        private static void InitCache()
        {
            if (QEApplication == null)
            {
                QEApplication = PublicClientApplicationBuilder.Create(QueueExplorerClientId)
                .WithRedirectUri(RedirectUri)
                .Build();

                MsalCacheHelper cacheHelper = MsalCacheHelper.CreateAsync(
                    new StorageCreationPropertiesBuilder(
                        "tokenCache.dat",
                        Evbevik.Common.Utils.SettingsLocationHelper.UniversalUserFolderPath)
                        .Build()).ConfigureAwait(false)
                    .GetAwaiter().GetResult();
                cacheHelper.RegisterCache(QEApplication.UserTokenCache);
            }
        }
    }


}
