/*
 * Collects authenticator settings for the launching window from one of two sources: the view
 * model's AuthenticatorConfiguration when present, otherwise keyed entries in the window's
 * Resources. ReadDataFromViewResourcesAndViewModel picks the source and then adds the window title
 * and attempt limit from the window and view model. Validate checks the challenge type and the
 * fields that type needs, throwing ApplicationException on bad data. It can also shorten Message
 * for the local account type, so values read after Validate may differ from those read before it.
 * SafeParseChallengeType gives the same case-insensitive parse without throwing.
 */
using Elderen.ApplicationControl.RalleMex.Helper;
using Elderen.ApplicationControl.RalleMex.Model;
using Elderen.ApplicationControl.RalleMex.Utils;
using Elderen.Data.Contracts.Agent.ApplicationControl.Actions;
using Elderen.Xaml.Common.LocaleResources;
using System;
using System.Linq;
using System.Windows;

namespace Elderen.ApplicationControl.RalleMex.Authenticators
{
    /// <summary>
    /// Helper class to contain the authenticator Options, obtained from the XAML View file that launched this Application.
    /// </summary>
    internal class AuthenticatorOptionDataOnView
    {
        #region Props

        /// <summary>
        /// Kept as raw text; Validate and SafeParseChallengeType parse it case-insensitively
        /// through ChallengeTypeExtensions.TryParse.
        /// </summary>
        public virtual string ChallengeType { get; set; }
        public virtual string Message { get; set; }
        /// <summary>
        /// Null means not configured; Validate rejects values over one day for the two OAuth
        /// challenge types.
        /// </summary>
        public virtual TimeSpan? ForceReauthenticationAfter { get; set; }
        public virtual TimeSpan? EntireAuthenticationProcessTimeout { get; set; }

        public string OAuthClientId { get; set; }

        public string OAuthAuthorityUrl { get; set; }

        public string OAuthScopes { get; set; }

        /// <summary>
        /// Defaults to true, matching the ?? true fallback used by both readers when the setting is
        /// absent.
        /// </summary>
        public bool AddScopeForPrivmanActionAuth { get; set; }  = true;

        /// <summary>
        /// Set only by ReadDataFromViewResourcesAndViewModel; a blank window title is stored as
        /// null.
        /// </summary>
        public string WindowTitle { get; internal set; }

        /// <summary>
        /// Null means no limit was given; the reader stores null whenever the view model value is
        /// zero or negative.
        /// </summary>
        public int? MaximumAuthenticationAttempts { get; internal set; }

        public TimeSpan? WaitTimeBetweenAuthenticationAttempts { get; internal set; }

        /// <summary>
        /// Both browser flags are read only on the AuthenticatorConfiguration path; the Resources
        /// path leaves them false.
        /// </summary>
        public bool UseEdgeDesktopBrowser { get; set; }

        public bool UseDefaultBrowser { get; set; }

        #endregion Props

        #region Methods

        /// <summary>
        /// Throws on the first failing check, so only one problem is reported per call.
        /// </summary>
        public void Validate()
        {
            if (this.ChallengeType == null)
            {
                throw new ApplicationException("Missing 'Authenticator_ChallengeType' data on the XAML Static Resources data");
            }

            // Besides the known names, numeric text such as "2" is accepted and cast to the enum.
            if (!ChallengeTypeExtensions.TryParse(this.ChallengeType, out var challengeTypeEnum, ignoreCase: true))
            {
                throw new ApplicationException($"Invalid or not Supported 'Authenticator_ChallengeType' data on the XAML Static Resources data. Value:{this.ChallengeType}");
            }
            // These checks apply only to MicrosoftEntraId and OAuth2PkceGenericFlow, not to the
            // WindowsHello fallback variants.
            if (challengeTypeEnum == Authenticators.ChallengeType.MicrosoftEntraId || challengeTypeEnum == Authenticators.ChallengeType.OAuth2PkceGenericFlow)
            {
                if (string.IsNullOrWhiteSpace(this.OAuthClientId))
                {
                    throw new ApplicationException("Invalid or missing 'Authenticator_OAuth_ClientId' data on the XAML Static Resources data. Value:" + this.OAuthClientId);
                }
                // The authority must be non-blank and must also pass UrlHelper.IsValidHttpsUrl.
                if (string.IsNullOrWhiteSpace(this.OAuthAuthorityUrl) || !UrlHelper.IsValidHttpsUrl(this.OAuthAuthorityUrl))
                {
                    throw new ApplicationException("Invalid or missing 'Authenticator_OAuth_AuthorityUrl' data on the XAML Static Resources data, This need to be a valid HTTPS Url. Value:" + this.OAuthAuthorityUrl);
                }
                // For example, 25 hours is rejected while exactly 1 day passes, because the
                // comparison is strictly greater than.
                if (this.ForceReauthenticationAfter.HasValue && this.ForceReauthenticationAfter > TimeSpan.FromDays(1))
                {
                    throw new ApplicationException($"Invalid 'Authenticator_OAuth_ForceReauthenticationAfter' value can not be greater than 1 day. Value:{this.ForceReauthenticationAfter}");
                }
            }
            if (challengeTypeEnum == Authenticators.ChallengeType.WindowsLocalAccount)
            {
                // A null limit compares as false here, so an unset limit passes; through the
                // reader, zero or negative values have already become null.
                if (this.MaximumAuthenticationAttempts <= 0)
                {
                    throw new ApplicationException($"Invalid 'MaximumAuthenticationAttempts' data on the XAML Main Window Properties. Value:{this.MaximumAuthenticationAttempts}");
                }

                // Over-long messages are cut to the maximum length instead of being rejected, and
                // the property itself is overwritten.
                if (!string.IsNullOrWhiteSpace(Message) && Message.Length > Windows.WindowsLocalUserAuthenticator.MaxMessageLength)
                {
                    Message = Message.Substring(0, (int)Windows.WindowsLocalUserAuthenticator.MaxMessageLength);
                }
            }
        }

        /// <summary>
        /// A null or unrecognised ChallengeType gives null, since TryParse returns false for both.
        /// </summary>
        public ChallengeType? SafeParseChallengeType()
        {
            if (ChallengeTypeExtensions.TryParse(this.ChallengeType, out var challengeTypeEnum, ignoreCase: true))
            {
                return challengeTypeEnum;
            }
            else
            {
                return null;
            }
        }

        #endregion Methods

        public static AuthenticatorOptionDataOnView ReadDataFromViewResourcesAndViewModel(Window window, CustomXamlViewModel viewModel)
        {
            // When AuthenticatorConfiguration is present, the window's authenticator resources are
            // not read at all.
            var obtained = viewModel.AuthenticatorConfiguration == null
              ? ReadDataFromViewResources(window)
              : ReadFromAuthenticatorConfiguration(viewModel.AuthenticatorConfiguration, window);

            obtained.WindowTitle = window.Title?.ToNullWhenEmptyOrWhiteSpace();
            // For example, 3 stays 3, while 0 or -1 become null.
            obtained.MaximumAuthenticationAttempts = viewModel.MaximumAuthenticationAttempts > 0 ? viewModel.MaximumAuthenticationAttempts
              : (int?)null;

            return obtained;
        }

        private static AuthenticatorOptionDataOnView ReadFromAuthenticatorConfiguration(AuthenticatorConfiguration config, Window window)
        {
            // Only the message comes from the window, through the "AuthenticatorMessage" locale
            // entry; everything else comes from the configuration.
            var localeResources = window.TryFindResource("LocaleResources") as LocaleResourceCollection;
            return new AuthenticatorOptionDataOnView
            {
                ChallengeType = config.AuthenticatorChallengeType.ToString(),
                Message = localeResources["AuthenticatorMessage"]?.ToString(),
                ForceReauthenticationAfter = config.ExtendedProperties["Authenticator_OAuth_ForceReauthenticationAfter"]?.Value?.TryConvertToTimeSpan(),
                EntireAuthenticationProcessTimeout = TimeSpan.FromSeconds(Math.Min(24 * 60 * 60, Math.Max(5, config.Timeout))),
                OAuthClientId = config.ClientId.ToString(),
                OAuthAuthorityUrl = config.AuthorityUrl,
                OAuthScopes = config.ExtendedProperties["Authenticator_OAuth_Scopes"]?.Value?.ToString()?.ToNullWhenEmptyOrWhiteSpace(),
                AddScopeForPrivmanActionAuth = config.ExtendedProperties["Authenticator_AddPrivmanActionAuthScope"]?.Value?.TryConvertToBool() ?? true,
                WaitTimeBetweenAuthenticationAttempts = config.ExtendedProperties["Authenticator_WindowsLocalUser_WaitTimeBetweenAuthenticationAttempts"]?.Value?.TryConvertToTimeSpan(),
                UseEdgeDesktopBrowser = config.ExtendedProperties["Authenticator_OAuth_UseEdgeDesktopBrowser"]?.Value?.TryConvertToBool() ?? false,
                UseDefaultBrowser = config.ExtendedProperties["Authenticator_OAuth_UseDefaultBrowser"]?.Value?.TryConvertToBool() ?? false
            };
        }

        private static AuthenticatorOptionDataOnView ReadDataFromViewResources(Window window)
        {
            // Blank strings become null here, so a blank challenge type reaches Validate as
            // missing and fails the first check.
            var challengeType = window.Resources["Authenticator_ChallengeType"]?.ToString()?.ToNullWhenEmptyOrWhiteSpace();
            var message = window.Resources["Authenticator_Message"]?.ToString()?.ToNullWhenEmptyOrWhiteSpace();
            var forceReauthenticationAfter = window.Resources["Authenticator_OAuth_ForceReauthenticationAfter"]?.TryConvertToTimeSpan();
            var entireAuthenticationProcessTimeout = window.Resources["Authenticator_OAuth_EntireAuthenticationProcessTimeout"]?.TryConvertToTimeSpan();
            var clientId = window.Resources["Authenticator_OAuth_ClientId"]?.ToString()?.ToNullWhenEmptyOrWhiteSpace();
            var authorityUrl = window.Resources["Authenticator_OAuth_AuthorityUrl"]?.ToString()?.ToNullWhenEmptyOrWhiteSpace();
            var scopes = window.Resources["Authenticator_OAuth_Scopes"]?.ToString()?.ToNullWhenEmptyOrWhiteSpace();
            // The default is true, the same as on the configuration path.
            var addScopeForPrivmanActionAuth = window.Resources["Authenticator_AddPrivmanActionAuthScope"]?.TryConvertToBool() ?? true;
            var waitTimeBetweenAuthenticationAttempts = window.Resources["Authenticator_WindowsLocalUser_WaitTimeBetweenAuthenticationAttempts"]?.TryConvertToTimeSpan();

            // The browser flags are not set here, so they stay false on this path.
            return new AuthenticatorOptionDataOnView
            {
                ChallengeType = challengeType,
                Message = message,
                ForceReauthenticationAfter = forceReauthenticationAfter,
                EntireAuthenticationProcessTimeout = entireAuthenticationProcessTimeout,
                OAuthClientId = clientId,
                OAuthAuthorityUrl = authorityUrl,
                OAuthScopes = scopes,
                AddScopeForPrivmanActionAuth = addScopeForPrivmanActionAuth,
                WaitTimeBetweenAuthenticationAttempts = waitTimeBetweenAuthenticationAttempts,
            };
        }

    }
}
