/*
 * Supplies access tokens to SqlClient for interactive Entra ID sign-in by calling the identity
 * library directly. AcquireTokenAsync picks an authority, reuses or builds a public client app for
 * it, and tries a silent token from the app's first cached account. When the library reports that
 * user interaction is required, it falls back to an interactive prompt. IsSupported limits the
 * provider to the interactive authentication method.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Identity.Client;

namespace CatalogBase
{
    /// <summary>
    /// Custom SqlClient auth provider that uses Microsoft.Identity.Client directly.
    /// </summary>
    public class CBEntraIdAuthProvider : SqlAuthenticationProvider
    {
        private const string AzureSqlScope = "https://database.windows.net/.default";
        private const string ClientId = "YOUR_CLIENT_ID";
        /// <summary>
        /// Keys compare case-insensitively, so authorities that differ only in letter case share
        /// one app and its token cache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IPublicClientApplication> Apps =
            new ConcurrentDictionary<string, IPublicClientApplication>(StringComparer.OrdinalIgnoreCase);

        public override async Task<SqlAuthenticationToken> AcquireTokenAsync(SqlAuthenticationParameters parameters)
        {
            string authority = parameters.Authority;
            if (string.IsNullOrEmpty(authority) || authority.Contains("00000000-0000-0000-0000-000000000000"))
            {
                // In this case sign-in goes to the organizations endpoint, which accepts work or
                // school accounts from any tenant.
                authority = "https://login.microsoftonline.com/organizations";
            }

            // One client app is kept per authority, so its token cache persists across calls and
            // silent sign-in can only use what that cache holds.
            var app = Apps.GetOrAdd(authority, a => PublicClientApplicationBuilder.Create(ClientId)
                .WithAuthority(a, true)
                .WithDefaultRedirectUri()
                .Build());

            var scopes = new[] { AzureSqlScope };

            AuthenticationResult result;
            try
            {
                // Try silent first using any cached account
                var accounts = await app.GetAccountsAsync();
                // With no cached account, FirstOrDefault yields null, the silent call throws
                // MsalUiRequiredException, and control moves to the interactive branch.
                result = await app.AcquireTokenSilent(scopes, System.Linq.Enumerable.FirstOrDefault(accounts))
                    .ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                // Fall back to interactive
                var builder = app.AcquireTokenInteractive(scopes);
                if (!string.IsNullOrEmpty(parameters.UserId))
                {
                    // The hint pre-fills the sign-in prompt with the user id from the connection
                    // parameters.
                    builder = builder.WithLoginHint(parameters.UserId);
                }
                result = await builder.ExecuteAsync();
            }

            // Exceptions other than MsalUiRequiredException, from either path, are not caught here
            // and reach SqlClient.
            return new SqlAuthenticationToken(result.AccessToken, result.ExpiresOn);
        }

        public override bool IsSupported(SqlAuthenticationMethod authenticationMethod) =>
            authenticationMethod == SqlAuthenticationMethod.ActiveDirectoryInteractive;
    }
}
