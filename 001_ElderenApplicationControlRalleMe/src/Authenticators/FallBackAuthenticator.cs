/*
 * Wraps several authenticators, in the order they are given, so they act as one IAuthenticator.
 * The availability and interactive-logon checks report true when any inner authenticator does. The
 * challenge is passed to AnyWithStoppingWhenNullAsync, which receives each inner nullable result.
 * A focused-window handle set on the wrapper is passed on to the inner authenticators that accept
 * one.
 */
using Elderen.ApplicationControl.RalleMex.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elderen.ApplicationControl.RalleMex.Authenticators
{
    /// <summary>
    /// Provided to make easy to evaluate different Fallback strategies for Authenticator types
    /// </summary>
    internal class FallBackAuthenticator : IAuthenticator, IAuthenticatorWithModelWindow
    {
        public IEnumerable<IAuthenticator> Authenticators => _authenticators;

        private readonly IAuthenticator[] _authenticators;

        /// <summary>
        /// Write-only; the handle goes to every inner authenticator that implements
        /// IAuthenticatorWithModelWindow, and the others are skipped.
        /// </summary>
        public nint CurrentFocusedWindowHandle
        {
            set
            {
                foreach (var authenticator in _authenticators.OfType<IAuthenticatorWithModelWindow>())
                {
                    authenticator.CurrentFocusedWindowHandle = value;
                }
            }
        }

        public FallBackAuthenticator(params IAuthenticator[] authenticators)
        {
            this._authenticators = authenticators;
        }

        public async Task<(bool, string)> IsAvailableAsync(CancellationToken cancellationToken = default)
        {
            // Only the boolean of each inner tuple is used; the inner messages are dropped and an
            // empty string is returned.
            var result = await this._authenticators.AnyAsync(async (auth) => (await auth.IsAvailableAsync(cancellationToken)).Item1);
            return (result, string.Empty);
        }

        public async Task<bool> CheckIfUserShouldLogonInteractively(CancellationToken cancellationToken = default)
        {
            return await this._authenticators.AnyAsync(async (auth) => await auth.CheckIfUserShouldLogonInteractively(cancellationToken));
        }

        public async Task<bool?> DoChallengeAsync(CancellationToken cancellationToken = default)
        {
            // The nullable result from the helper is returned as is, so a null from it reaches the
            // caller.
            var retVal = await this._authenticators.AnyWithStoppingWhenNullAsync(async (auth) => await auth.DoChallengeAsync(cancellationToken));
            return retVal;
        }

        public string ToLogString()
        {
            // Each inner log string is joined with ";\n", in constructor order.
            return $"{nameof(FallBackAuthenticator)} with Authenticators: " + string.Join(";\n", Authenticators.Select(a => a.ToLogString()));
        }
    }
}
