using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Elderen.ApplicationControl.RalleMex.Authenticators.Utils;
using Elderen.ApplicationControl.RalleMex.Utils;
using Elderen.Diagnostics;
using Duende.IdentityModel.OidcClient;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

/// <inheritdoc cref="IAuthenticator" />
internal sealed class OAuth2Authenticator : OAuth2AuthenticatorBase, IAuthenticator
{
    private const string CustomUriScheme = "com.dratanor.privman.agent";
    /// <summary>
    /// The browser hands the response back through this custom scheme, which is registered with the
    /// OS before each challenge.
    /// </summary>
    private const string RedirectUri = CustomUriScheme + "://oauth2redirect/";
    private static readonly string LogMessagePrefix = "RalleMex - OAuth2Authenticator";

    public OAuth2Authenticator(OAuth2Options option)
    {
        Options = option;
        OidcOption = FromOAuthOption(option);
        AgentLoggerLoggerFactoryBuilderExtensions.AddAgentInternalLoggerProvider(OidcOption.LoggerFactory, LogMessagePrefix + " - OidcClient Internal");
    }

    public OAuth2Options Options { get; }
    private OidcClientOptions OidcOption { get; }

    private static OidcClientOptions FromOAuthOption(OAuth2Options option)
    {
        return new OidcClientOptions
        {
            Authority = option.AuthorityUrl,
            ClientId = option.ClientId,
            Scope = option.ScopesAsSingleString(),
            BrowserTimeout = option.EntireAuthenticationProcessTimeout,
            BackchannelTimeout = option.EntireAuthenticationProcessTimeout,
            RedirectUri = RedirectUri,
            LoadProfile = false,
            Policy =
            {
                Discovery =
                {
                    // The browser may not have issued a request to the authentication server.
                    // The token renewed may be a valid cached token, so this could be disabled.
                    ValidateIssuerName = false,
                    ValidateEndpoints = false,
                    // The authentication server may not be available when the token will be validated
                    RequireKeySet = false,
                    RequireHttps = true,
                },
                ValidateTokenIssuerName = true,
            }
        };
    }

    /// <inheritdoc />
    public override Task<bool> CheckIfUserShouldLogonInteractively(
        CancellationToken cancellationToken = default)
    {
        // No token is cached by this flow, so every action needs an interactive sign-in.
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public override async Task<bool?> DoChallengeAsync(CancellationToken cancellationToken = default)
    {
        Logger.Info(
            $"{LogMessagePrefix} - Starting Generic OAuth2 Oidc PKCE Challenge Start with Options:{Options}");
        Logger.Info(
            $"{LogMessagePrefix} - Setuping the CustomUriScheme on the Operation System...");
        PrivateUriHelper prepareCustomUriSchemeHandler =
            new PrivateUriHelper(CustomUriScheme);
        // Must run before the browser opens, or the IDP redirect to the custom scheme has no
        // handler.
        prepareCustomUriSchemeHandler.Configure(true);

        using CancellationTokenSource timeoutCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellationTokenSource.CancelAfter(Options.EntireAuthenticationProcessTimeout);


        var client = new OidcClient(OidcOption);
        var state = await client.PrepareLoginAsync(
            new Duende.IdentityModel.Client.Parameters
            {
                // If the user is already logged, and a valid token is cached;
                // For some identity servers a max_age parameter is needed to also force reauthentication.
                { "max_age", $"{Options.ForceReauthenticationAfter.TotalSeconds}" },
                // The Soft Prompt option would cause the IDP to try to return a new Token, this flag is assumed when MaxAge parameter is provided, no need to send this flag.
            },
            timeoutCancellationTokenSource.Token
        );
        Logger.Info(
            $"{LogMessagePrefix} - Starting IPC Server...");
        // Created from the state before the browser starts so the redirect carrying that state is
        // the one accepted.
        var receiver = new OAuth2RedirectIpcManager(state.State);

        Logger.Info(
            $"{LogMessagePrefix} - Starting Default System Browser, to the user authenticate with the IDP... " +
            state.StartUrl);
        LaunchDefaultSystemBrowser(state);

        Logger.Info(
            $"{LogMessagePrefix} - Waiting IDP Redirect the user to RedirectUri and Receive the response...");
        // Waits until the redirect arrives through IPC or the linked timeout cancels.
        var ipcResponse = await receiver.RunServerAndWaitResponse(timeoutCancellationTokenSource.Token);

        var response = await client.ProcessResponseAsync(ipcResponse, state, cancellationToken: timeoutCancellationTokenSource.Token);
        Logger.Log(response.IsError ? TraceEventType.Error : TraceEventType.Information,
            $"{LogMessagePrefix} - Response Processed, Token is {(response.IsError ? "INVALID" : "Valid")}.");

        // Basic Validate local Token
        bool isBasicTokenValid =
            OpenIdJwtTokenValidator.DoBasicValidationTheJwtToken(response.AccessToken);

        // Basic JWT validation runs even if the response is an error, and failure returns false.
        if (!isBasicTokenValid)
        {
            return false;
        }

        return !response.IsError;
    }

    private static void LaunchDefaultSystemBrowser(AuthorizeState state)
    {
        SystemBrowserLauncher.LaunchDefaultBrowser(state.StartUrl);
    }


    public override string ToLogString()
    {
        return $"{nameof(OAuth2Authenticator)} with Options: {Options}";
    }
}
