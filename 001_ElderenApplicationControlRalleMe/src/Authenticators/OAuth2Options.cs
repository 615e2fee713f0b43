/*
 * Holds OAuth2 settings built from view data, with these defaults: no scopes, reauthentication
 * after 5 minutes and a 3-minute timeout. From reuses the base message copy, requires a client id
 * and an authority, splits the scopes on spaces and can append an extra scope built from the
 * client id. GetMaxAgeExtraQueryParameter turns the reauthentication window into whole seconds,
 * and uses 90 seconds instead whenever the window is under 2 minutes.
 */
using System;
using System.Linq;

namespace Elderen.ApplicationControl.RalleMex.Authenticators
{
    internal class OAuth2Options : AuthOptions
    {
        #region Props

        public virtual string ClientId { get; set; }
        public virtual string AuthorityUrl { get; set; }
        public virtual string[] Scopes { get; set; } = Array.Empty<string>();
        public virtual TimeSpan ForceReauthenticationAfter { get; set; } = TimeSpan.FromMinutes(5);
        public virtual TimeSpan EntireAuthenticationProcessTimeout { get; set; } = TimeSpan.FromMinutes(3);

        #endregion Props

        /// <summary>
        /// Null Scopes give an empty string; ["openid","profile"] gives "openid profile".
        /// </summary>
        public virtual string ScopesAsSingleString()
        {
            if (Scopes != null)
            {
                return string.Join(" ", Scopes).Trim();
            }

            return string.Empty;

        }

        private static readonly TimeSpan IsToForceLoginThreshold = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan MinimalEntraIdMaxAge = TimeSpan.FromSeconds(90);

        /// <summary>
        /// For example, 1 minute gives true, while exactly 2 minutes gives false because the
        /// comparison is strict.
        /// </summary>
        public virtual bool IsToForceLogin => ForceReauthenticationAfter < IsToForceLoginThreshold;

        internal virtual string GetMaxAgeExtraQueryParameter()
        {
            // For example, 30 s forces login and gives "90", 5 minutes gives "300", and 150.7 s
            // gives "150" because the cast to long drops the fraction.
            var forceReauthenticationAfter = IsToForceLogin ? MinimalEntraIdMaxAge : ForceReauthenticationAfter;
            // Whole seconds, written the same in every culture.
            return ((long)forceReauthenticationAfter.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture); //number of seconds, fractions should not be used. @see https://learn.microsoft.com/en-us/entra/identity-platform/v2-protocols-oidc#request-an-id-token-using-the-implicit-flow
        }

        public virtual bool UseEdgeDesktopBrowser { get; set; }

        public virtual bool UseDefaultBrowser { get; set; }

        public override string ToString()
        {
            return $"{nameof(OAuth2Options)}  \n ClientId:{ClientId} \n AuthorityUrl:{AuthorityUrl}  \n Scopes:{ScopesAsSingleString()} \n Timeout:{EntireAuthenticationProcessTimeout} \n ForceAuthenticationAfter:{ForceReauthenticationAfter} \n Messagge:{Message}";
        }

        /// <summary>
        /// Returns an a new instance of this class based on values of a View Data.
        /// </summary>
        public static new OAuth2Options From(AuthenticatorOptionDataOnView viewData)
        {
            // The base helper creates the OAuth2Options instance and sets Message, keeping the
            // default text when the view data has none.
            var obj = AuthOptions.From<OAuth2Options>(viewData);

            // A null client id or authority throws an ApplicationException with no message;
            // Validate has already rejected blank values for the two OAuth types.
            obj.ClientId = viewData.OAuthClientId ?? throw new ApplicationException();
            obj.AuthorityUrl = viewData.OAuthAuthorityUrl ?? throw new ApplicationException();
            // Splitting "openid  profile" gives ["openid","profile"] because empty entries are
            // removed; null scopes keep the empty default array.
            obj.Scopes = viewData.OAuthScopes?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) ?? obj.Scopes;

            obj.ForceReauthenticationAfter = viewData.ForceReauthenticationAfter ?? obj.ForceReauthenticationAfter;
            obj.EntireAuthenticationProcessTimeout = viewData.EntireAuthenticationProcessTimeout ?? obj.EntireAuthenticationProcessTimeout;

            if (viewData.AddScopeForPrivmanActionAuth)
            {
                var extraPrivmanActionScopeRequired = $"api://{obj.ClientId}/privman.action.auth";

                var scopeList = obj.Scopes.ToList();
                scopeList.Add(extraPrivmanActionScopeRequired);

                obj.Scopes = scopeList.ToArray();
            }

            // The browser choices are copied as is; both stay false when the view data came from
            // window resources.
            obj.UseEdgeDesktopBrowser = viewData.UseEdgeDesktopBrowser;
            obj.UseDefaultBrowser = viewData.UseDefaultBrowser;

            return obj;
        }

    }
}
