/*
 * Maps the challenge type parsed from view data to an authenticator and builds its options from
 * the same view data. The Entra ID and generic OAuth2 PKCE authenticators share OAuth2Options, the
 * Windows local account authenticator gets WindowsLocalUserOptions, and every Windows Hello
 * variant throws.
 */
using Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;
using Elderen.ApplicationControl.RalleMex.Authenticators.Windows;
using System;

namespace Elderen.ApplicationControl.RalleMex.Authenticators
{
    internal static class AuthenticatorFactory
    {
        public static IAuthenticator CreateAuthenticator(AuthenticatorOptionDataOnView viewData)
        {
            // A null result means the view data holds no usable challenge type, and it leads to
            // the InvalidOperationException in the else branch.
            ChallengeType? challengeType = viewData.SafeParseChallengeType();
            if (challengeType.HasValue)
            {
                switch (challengeType.Value)
                {
                    case ChallengeType.MicrosoftEntraId:
                        return new MicrosoftEntraIdAuthenticator(OAuth2Options.From(viewData));
                    case ChallengeType.OAuth2PkceGenericFlow:
                        return new OAuth2Authenticator(OAuth2Options.From(viewData));
                    case ChallengeType.WindowsLocalAccount:
                        return new WindowsLocalUserAuthenticator(WindowsLocalUserOptions.From(viewData));
                    case ChallengeType.WindowsHello:
                    case ChallengeType.WindowsHelloWithLocalAccountFallBack:
                    case ChallengeType.WindowsHelloWithMicrosoftEntraIdFallBack:
                    case ChallengeType.WindowsHelloWithOAuth2PkceGenericFlowFallBack:
                        throw new NotImplementedException(string.Format("Windows Hello AuthenticatorType (ChallengeType) is not implemented on this Agent version. Value:{0}", challengeType));
                }
            }
            else
            {
                throw new InvalidOperationException("Invalid AuthenticatorOptionDataOnView");
            }
            // This is reached only when the parsed value matches none of the cases in the switch.
            throw new NotImplementedException(string.Format("This AuthenticatorType (ChallengeType) is not implemented yet. Value:{0}", challengeType));
        }
    }
}
