/*
 * Builds Service Bus token providers: one from a connection string's shared access key, and Azure
 * AD ones that fetch tokens through MSAL using the public client application held by
 * ASB2CredentialProvider. LoginUser runs an interactive sign-in once and returns its
 * AuthenticationResult, which leaves the account in MSAL's token cache. CreateAADTokenProvider
 * later gets tokens silently from that cache for the account whose user name matches. The Service
 * Bus library calls the chosen callback whenever it needs a token, passing the tenant id as state.
 * The callback stores the last result in AuthResult.
 */
using Microsoft.Identity.Client;
using Microsoft.ServiceBus;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class ASBTokenProvider
    {
        private const string RedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";
        private const string ServiceBusAudience = "https://servicebus.azure.net/.default";

        private const string AuthorityPrefix = "https://login.windows.net/";
        private const string OrgAuthority = "https://login.windows.net/organizations";

        public TokenProvider TokenProvider;
        /// <summary>
        /// CancellationToken.None for providers made by CreateAADTokenProvider; LoginUser passes in
        /// the caller's token.
        /// </summary>
        private CancellationToken cancellationToken;

        private string username;
        public AuthenticationResult AuthResult;

        private ASBTokenProvider(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Reads the key name and key from the connection string.
        /// </summary>
        public static TokenProvider CreateSharedAccessKeyTokenProvider(string connectionString)
        {
            var csb = new ServiceBusConnectionStringBuilder(connectionString);
            return TokenProvider.CreateSharedAccessSignatureTokenProvider(csb.SharedAccessKeyName, csb.SharedAccessKey);
        }

        public static async Task<ASBTokenProvider> CreateAADTokenProvider(string serviceBusNamespace, string username, string tenantId)
        {
            await ASB2CredentialProvider.EnsureCacheInitializedAsync();
            Uri namespaceAddress = new Uri("sb://" + serviceBusNamespace);
            // An empty or null tenant id selects the organizations authority; otherwise the
            // authority is built from the tenant id.
            var authority = string.IsNullOrEmpty(tenantId) ? OrgAuthority : AuthorityPrefix + tenantId;
            var tokenProvider = new ASBTokenProvider(CancellationToken.None);
            tokenProvider.username = username;
            // The tenant id is passed as state, which the callback reads back to target that
            // tenant.
            tokenProvider.TokenProvider = TokenProvider.CreateAzureActiveDirectoryTokenProvider(tokenProvider.AuthorizationCachedCallback, namespaceAddress, authority, tenantId);
            return tokenProvider;
        }

        /// <summary>
        /// Clears AuthResult first, so a failed call leaves it null. It picks the first cached
        /// account whose user name matches exactly and throws ApplicationException when none is
        /// found. The requested scope is ServiceBusAudience whatever audience is passed in.
        /// </summary>
        private async Task<string> AuthorizationCachedCallback(string audience, string authority, object state)
        {
            AuthResult = null;

            var accounts = await ASB2CredentialProvider.QEApplication.GetAccountsAsync().ConfigureAwait(false);
            var account = accounts.Where(acc => acc.Username == username).FirstOrDefault();
            var tenantId = state as string;
            if (account != null)
            {
                var request = ASB2CredentialProvider.QEApplication.AcquireTokenSilent(new string[] { ServiceBusAudience }, account);
                if (!string.IsNullOrEmpty(tenantId)) request.WithTenantId(tenantId);
                AuthResult = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                throw new ApplicationException("No cached tokens found, please login again. User: " + username + ", tenantID: " + tenantId);
            }
            return AuthResult?.AccessToken;
        }

        /// <summary>
        /// The GetTokenAsync call is made only to make the interactive callback run; its token is
        /// discarded. The callback's AuthResult is returned, with a 10 s timeout on the call.
        /// </summary>
        public static async Task<AuthenticationResult> LoginUser(string serviceBusNamespace, string tenantId, CancellationToken cancellationToken)
        {
            await ASB2CredentialProvider.EnsureCacheInitializedAsync();
            Uri namespaceAddress = new Uri("sb://" + serviceBusNamespace);
            var authority = string.IsNullOrEmpty(tenantId) ? OrgAuthority : AuthorityPrefix + tenantId;
            var tokenProvider = new ASBTokenProvider(cancellationToken);
            tokenProvider.TokenProvider = TokenProvider.CreateAzureActiveDirectoryTokenProvider(tokenProvider.AuthorizationInteractiveCallback, namespaceAddress, authority, tenantId);
            await tokenProvider.TokenProvider.GetTokenAsync(ServiceBusAudience, "", true, TimeSpan.FromSeconds(10));
            return tokenProvider.AuthResult;
        }

        private async Task<string> AuthorizationInteractiveCallback(string audience, string authority, object state)
        {
            // Sign-in uses the system browser rather than an embedded web view.
            var request = ASB2CredentialProvider.QEApplication.AcquireTokenInteractive(new string[] { ServiceBusAudience }).WithUseEmbeddedWebView(false);
            var tenantId = state as string;
            if (!string.IsNullOrEmpty(tenantId)) request.WithTenantId(tenantId);
            AuthResult = await request.ExecuteAsync(cancellationToken).ConfigureAwait(true);
            return AuthResult?.AccessToken;
        }
    }
}
