/*
 * Common base for the OAuth2 authenticators. Availability depends only on whether the operating
 * system reports a network connection, while the cache check, the challenge and the log
 * description are left to each subclass.
 */
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

/// <inheritdoc cref="IAuthenticator" />
internal abstract class OAuth2AuthenticatorBase : IAuthenticator
{
    /// <inheritdoc />
    public virtual Task<(bool Available, string Information)> IsAvailableAsync(
        CancellationToken cancellationToken = default)
    {
        // When no network is reported, the message explains why; when one is reported, it is
        // empty.
        bool isAvailable = NetworkInterface.GetIsNetworkAvailable();
        var message = isAvailable ? string.Empty : "Network connection is required for this action.";
        return Task.FromResult((isAvailable, message));
    }

    /// <inheritdoc />
    public abstract Task<bool> CheckIfUserShouldLogonInteractively(CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public abstract Task<bool?> DoChallengeAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public abstract string ToLogString();
}
