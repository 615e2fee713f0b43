/*
 * Authenticates the logged-on user against Microsoft Entra ID through MSAL. The constructor builds
 * one public client whose token cache is persisted to a file, so accounts survive between runs.
 * CheckIfUserShouldLogonInteractively inspects that cache, matches it to the user's principal name
 * and clears stale or ambiguous entries, returning true when a prompt is needed. DoChallengeAsync
 * then signs in interactively through the system browser, Edge or an embedded view parented to
 * CurrentFocusedWindowHandle, which must be set before the parameterless overload runs. MSAL's own
 * log is forwarded to the agent logger, with PII lines and informational lines dropped.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Elderen.ApplicationControl.RalleMex.Authenticators.Utils;
using Elderen.ApplicationControl.RalleMex.Utils;
using Elderen.Diagnostics;
using Microsoft.Identity.Client;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

/// <inheritdoc cref="IAuthenticator" />
internal sealed class MicrosoftEntraIdAuthenticator : OAuth2AuthenticatorBase, IAuthenticatorWithModelWindow
{
    /// <summary>
    /// Shared prefix for every log line written by this class, including the nested MSAL log
    /// writer.
    /// </summary>
    private static readonly string LogMessagePrefix = "RalleMex - MicrosoftEntraIdAuthenticator";

    /// <summary>
    /// Passed to MSAL as the client name, built from the product name of the executing assembly.
    /// </summary>
    private static readonly string EntraLoggingApplicationName =
        AssemblyInfo.CurrentExecutingInstance.Product + " - Agent - RalleMex";

    private static readonly string EntraLoggingApplicationVersion = "13.0.2064.47561";

    /// <summary>
    /// Options are stored before the client is built because their browser flags decide which
    /// redirect URI the client gets; Client has no setter, so that choice is fixed for the life of
    /// the instance.
    /// </summary>
    public MicrosoftEntraIdAuthenticator(OAuth2Options options)
    {
        Options = options;
        PublicClientApplicationBuilder clientAppBuilder =
            PublicClientApplicationBuilder
                .Create(options.ClientId)
                .WithAuthority(options.AuthorityUrl)
                // The MSAL without this option was using totally different keys and serialization process to the file
                // based cache, this was causing the "continue where I left" don't work at all.
                .WithLegacyCacheCompatibility(false)
                // The EntraId token don't allow many other parameters besides this Name and the version
                .WithClientName(EntraLoggingApplicationName)
                .WithClientVersion(EntraLoggingApplicationVersion)
                .WithLogging(MsalHelper.LogWriter)
            ;
        if (options.UseDefaultBrowser || options.UseEdgeDesktopBrowser)
        {
            // The MSAL SystemBrowse should have a static redirectUrl,
            // but if try to call the WithDefaultRedirectUri() (that should force to http://localhost),
            // instead a random Port is used.
            // So, we need to call the WithRedirectUri("http://localhost") to more than 1 instance of the Agent be
            // able to run simultaneously
            clientAppBuilder = clientAppBuilder.WithRedirectUri("http://localhost");
        }
        else
        {
            // The MSAL Embedded Browser don't work if call WithRedirectUri, because the port is always changeable.
            clientAppBuilder = clientAppBuilder.WithDefaultRedirectUri();
        }

        // Client is the single MSAL instance used by both the cache check and the interactive
        // challenge.
        Client = clientAppBuilder.Build();
        // Attaching the file cache lets GetAccountsAsync in the cache check see accounts from
        // earlier runs; if the cache cannot be created, registration is skipped and tokens live
        // only in memory.
        Client.UserTokenCache.UseEncryptedFileOnAgentUserDataFolder();
    }

    public OAuth2Options Options { get; }
    /// <summary>
    /// Parent window for the embedded sign-in view; it stays zero until a caller sets it, and the
    /// parameterless DoChallengeAsync refuses to run while it is zero.
    /// </summary>
    public nint CurrentFocusedWindowHandle { get; set; }

    /// <inheritdoc />
    public override async Task<bool> CheckIfUserShouldLogonInteractively(
        CancellationToken cancellationToken = default)
    {
        // Returns true when the user must sign in interactively and false when a cached account is
        // recent enough; some true paths also remove cache entries, so the next interactive
        // sign-in starts from a cleaner cache.
        Logger.Info(
            $"{LogMessagePrefix} - Starting Microsoft EntraId Check if the Last cached Token is Valid and could be refreshed without User Interaction.\nOptions:{Options}");

        using CancellationTokenSource timeoutCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellationTokenSource.CancelAfter(Options.EntireAuthenticationProcessTimeout);

        string? loggedUserEmail = GetLoggedUserEmail();
        var accounts = (await Client.GetAccountsAsync())?.ToArray();
        var accountsLength = accounts.Length;
        Logger.Info(
            $"{LogMessagePrefix} - Current MSAL cache have {accountsLength} cached Accounts. For users: {string.Join(",", accounts.Select(c => c.Username))}");
        // Accounts are matched by exact string equality with the principal name, so a difference
        // in letter case counts as a different user.
        var account = accounts.FirstOrDefault(a => a.Username == loggedUserEmail);
        if (account == null)
        {
            Logger.Info($"{LogMessagePrefix} - No cached account token was found for the current user.");

            // Example: with a single cached account for another user, that account is kept and
            // checked below; with two accounts and neither matching, or with no accounts at all,
            // every cached account is removed and true is returned.
            account = accounts.FirstOrDefault();
            if (account == null || accounts.Length > 1)
            {
                Logger.Warning(
                    $"{LogMessagePrefix} - No other cached account token was found, or currently the cache have more than 1 account, cleaning the cache.");
                await Client.RemoveAllAsync(accounts);
                return true;
            }

            Logger.Info(
                $"{LogMessagePrefix} - A cached account token was found but is not for the same current user. Username:{account.Username}");
        }

        // Only the first tenant profile's claims are read; an account without a tenant profile or
        // claims forces an interactive sign-in.
        var claimPrincipal = account?.GetTenantProfiles()?.FirstOrDefault()?.ClaimsPrincipal;
        if (claimPrincipal == null)
        {
            Logger.Warning($"{LogMessagePrefix} - No cached claim was found for the current.");
            return true;
        }

        var lastAuthAt = claimPrincipal.TokenAuthTimeAt();
        var issueAt = claimPrincipal.TokenIssueAt();
        // Fallback when the token has no auth time: the issue time plus five minutes stands in for
        // the last authentication.
        var defaultValue = TimeSpan.FromMinutes(5);
        var tokenExpireAt = issueAt?.Add(defaultValue);
        if (!lastAuthAt.HasValue && !tokenExpireAt.HasValue)
        {
            Logger.Warning($"{LogMessagePrefix} - The cached claim was found, but without the Auth At Time and a Issue At Time.");
            return true;
        }

        // Example: last auth at 09:00 with ForceReauthenticationAfter of 8 hours gives 17:00; at
        // 17:30 the account is removed and true is returned, and at 16:00 false is returned.
        // Without an auth time, an issue time of 09:00 gives 09:05 and so 17:05.
        var lastAuthDts = lastAuthAt ?? tokenExpireAt;
        var forceReauthAt = lastAuthDts?.Add(Options.ForceReauthenticationAfter);
        // DateTimeOffset values compare by instant, so local now compares correctly with claim
        // times in any offset.
        var now = DateTimeOffset.Now;
        if (forceReauthAt == null || forceReauthAt < now)
        {
            Logger.Warning(
                $"{LogMessagePrefix} - The current cached claim is older than the current `ForceReauthenticationAfter` configuration, removing the current cached account.\nCurrent ForceReauthenticationAfter:{Options.ForceReauthenticationAfter}");
            await Client.RemoveAsync(account);
            return true;
        }

        Logger.Info(
            $"{LogMessagePrefix} - User has previously authenticated and the old token is still valid and is not older `ForceReauthenticationAfter` configuration. Approving execution without user interaction.");
        return false;
    }

    /// <inheritdoc />
    public override async Task<bool?> DoChallengeAsync(CancellationToken cancellationToken = default)
    {
        // Precondition: a caller must set CurrentFocusedWindowHandle first, even though only the
        // embedded view branch uses it.
        if (CurrentFocusedWindowHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException();
        }

        return await DoChallengeAsync(CurrentFocusedWindowHandle, cancellationToken);
    }


    /// <summary>
    /// Returns true for a valid token and false when MSAL returns a token that fails the basic JWT
    /// check. Returns null when the user cancels, and rethrows any other exception after logging
    /// it.
    /// </summary>
    public async Task<bool?> DoChallengeAsync(nint currentFocusedWindowHandle,
        CancellationToken cancellationToken = default)
    {
        Logger.Info(
            $"{LogMessagePrefix} - Starting Microsoft EntraId Challenge Start with Options:{Options}");
        using CancellationTokenSource timeoutCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The whole interactive flow, including the time the user spends typing credentials, must
        // finish within EntireAuthenticationProcessTimeout; after that, or on caller cancellation,
        // the linked token cancels ExecuteAsync.
        timeoutCancellationTokenSource.CancelAfter(Options.EntireAuthenticationProcessTimeout);


        string? loggedUserEmail = GetLoggedUserEmail();
        // A fresh correlation id is created for each attempt and sent to Entra ID as well as
        // logged, tying this attempt's log lines to service-side traces.
        var logCorrelationId = Guid.NewGuid();
        Logger.Info(
            $"{LogMessagePrefix} - Starting Authentication on EntraId with the LogCorrelationId:{logCorrelationId}");
        try
        {
            var builder = Client.AcquireTokenInteractive(Options.Scopes)
                .WithCorrelationId(logCorrelationId)
                .WithLoginHint(loggedUserEmail ?? "")
                // ForceLogin is used to force the Entra authenticate with the Background Logged User on MsalClient deferring from the EntraId Session.
                // The user would not be asked to fill username/email with this parameter
                // Regular, without this Prompt.ForceLogin parameter the user was no asked a password, but was asked for the username/email.
                .WithPrompt(Prompt.ForceLogin)
                .WithExtraQueryParametersFromAuthOptions(Options)
                ;
            // UseDefaultBrowser takes precedence when both browser flags are set; both system
            // browser branches rely on the localhost redirect chosen in the constructor.
            if (Options.UseDefaultBrowser)
            {
                builder = builder
                    .WithUseEmbeddedWebView(false)
                    .WithSystemWebViewOptions(new SystemWebViewOptions
                    {
                        OpenBrowserAsync = uri =>
                        {
                            // Returning a completed task only hands the URL to the launcher; MSAL
                            // keeps listening on the redirect for the result.
                            SystemBrowserLauncher.LaunchBrowser(uri);
                            return Task.CompletedTask;
                        }
                    });
            }
            else if (Options.UseEdgeDesktopBrowser)
            {
                builder = builder
                    .WithUseEmbeddedWebView(false)
                    .WithSystemWebViewOptions(new SystemWebViewOptions
                    {
                        OpenBrowserAsync = uri =>
                        {
                            SystemBrowserLauncher.LaunchEdge(uri);
                            return Task.CompletedTask;
                        }
                    });
            }
            else
            {
                builder = builder
                    .WithUseEmbeddedWebView(true)
                    .WithEmbeddedWebViewOptions(new EmbeddedWebViewOptions
                    {
                        Title = Options.Message,
                    })
                    .WithParentActivityOrWindow(currentFocusedWindowHandle);
            }

            var applicationAuthenticationResult = await builder.ExecuteAsync(timeoutCancellationTokenSource.Token);
            Logger.Info($"{LogMessagePrefix} - AcquireTokenInteractive completed.");
            // A token from MSAL is not enough on its own: it must also pass the local basic JWT
            // check, or false is returned.
            bool isBasicTokenValid = OpenIdJwtTokenValidator.DoBasicValidationTheJwtToken(
                applicationAuthenticationResult.AccessToken);
            if (!isBasicTokenValid)
            {
                Logger.Warning(
                    $"{LogMessagePrefix} - MSAL Lib returned a invalid Token");
                return false;
            }

            Logger.Info(
                $"{LogMessagePrefix} - Interactive Authentication finished Token Acquired for Entra Username:{applicationAuthenticationResult.Account.Username}" +
                $", Expiring At:{applicationAuthenticationResult.ClaimsPrincipal.TokenExpireAt()?.ToString("o")}");
        }
        catch (MsalException e) when (e.ErrorCode == "authentication_canceled")
        {
            // The "Authentication Canceled" MSAL Exception is defined here:
            // https://github.com/AzureAD/microsoft-authentication-library-for-dotnet/blob/944d0ab9ca161125dcbf0ec1d8ce07211f885c44/src/client/Microsoft.Identity.Client/StringResources.Designer.cs#L395
            Logger.Info($"{LogMessagePrefix} - Authentication Canceled by the User");
            // Null, unlike false, tells callers that the user cancelled the sign-in rather than
            // that it failed.
            return null;
        }
        catch (Exception e)
        {
            Logger.Exception(e, $"{LogMessagePrefix} - AcquireTokenInteractive threw an unexpected exception.");
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }

        Logger.Info($"{LogMessagePrefix} - Successful authentication challenge");
        return true;
    }


    /// <summary>
    /// Yields the logged-on user's principal name, or the empty string when none is found; the
    /// result is used for cache matching and as the login hint.
    /// </summary>
    private static string GetLoggedUserEmail()
    {
        string userEmail = LoggedUserHelper.GetUserPrincipalName() ?? "";
        Logger.Info(LogMessagePrefix + $" - Detected logged user:'{userEmail}'");
        return userEmail;
    }


    public override string ToLogString()
    {
        return $"{nameof(MicrosoftEntraIdAuthenticator)} with Options: {Options}";
    }

    /// <summary>
    /// The client's token cache is shared by the cache check and the challenge, so a successful
    /// challenge is what the next cache check finds.
    /// </summary>
    private IPublicClientApplication Client { get; }

    private class MsalHelper
    {
        /// <summary>
        /// MSAL log callback; lines flagged as containing PII are never written.
        /// </summary>
        public static void LogWriter(LogLevel level, string message, bool containsPii)
        {
            // https://learn.microsoft.com/en-us/entra/msal/dotnet/advanced/exceptions/pii-exceptions
            // ReSharper disable once InvertIf
            if (containsPii) return;

            TraceEventType levelTrace = LogUtils.ToTraceEventType(level);
            // Example: TraceEventType values are Error 2, Warning 4, Information 8 and Verbose 16,
            // so only error and warning messages reach the logger.
            if (levelTrace >= TraceEventType.Information) return;

            Logger.Log(levelTrace, LogMessagePrefix + " Internal Log: " + message);
        }

        private static class LogUtils
        {
            /// <summary>
            /// Any level other than Error, Warning and Verbose, including MSAL's Info, maps to
            /// Information and is therefore dropped by the writer.
            /// </summary>
            public static TraceEventType ToTraceEventType(LogLevel level)
            {
                switch (level)
                {
                    case LogLevel.Error:
                        return TraceEventType.Error;
                    case LogLevel.Warning:
                        return TraceEventType.Warning;
                    case LogLevel.Verbose:
                        return TraceEventType.Verbose;
                    default:
                        return TraceEventType.Information;
                }
            }
        }
    }
}
