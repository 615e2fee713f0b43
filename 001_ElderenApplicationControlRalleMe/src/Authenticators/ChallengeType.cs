/*
 * Lists the user challenge methods, including Windows Hello variants that fall back to another
 * method.
 */
namespace Elderen.ApplicationControl.RalleMex.Authenticators;

internal enum ChallengeType
{
	MicrosoftEntraId,
	OAuth2PkceGenericFlow,
	WindowsHello,
	WindowsLocalAccount,
	WindowsHelloWithLocalAccountFallBack,
	WindowsHelloWithMicrosoftEntraIdFallBack,
	WindowsHelloWithOAuth2PkceGenericFlowFallBack,
}
