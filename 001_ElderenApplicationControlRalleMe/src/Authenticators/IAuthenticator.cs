/*
 * Authenticator contract: report availability with a reason, decide on interactive logon, and run
 * a challenge whose result may be null. The sub-interface also accepts the focused window handle.
 */
namespace Elderen.ApplicationControl.RalleMex.Authenticators;

internal interface IAuthenticator
{
	Task<(bool Available, string Information)> IsAvailableAsync(CancellationToken cancellationToken = default);

	Task<bool> CheckIfUserShouldLogonInteractively(CancellationToken cancellationToken = default);

	Task<bool?> DoChallengeAsync(CancellationToken cancellationToken = default);

	string ToLogString();

}

internal interface IAuthenticatorWithModelWindow : IAuthenticator
{
	public IntPtr CurrentFocusedWindowHandle { set; }

}
