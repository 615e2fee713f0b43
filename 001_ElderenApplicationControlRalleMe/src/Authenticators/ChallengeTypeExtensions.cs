/*
 * Turns text into a ChallengeType by matching the enum member names, either exactly or ignoring
 * case, and falls back to parsing the text as an integer and casting it. The two shorter overloads
 * forward to the four-argument one with the missing flags set to false. On any failure the out
 * value is MicrosoftEntraId and the result is false, so callers must check the return value rather
 * than the out value.
 */
using System;

namespace Elderen.ApplicationControl.RalleMex.Authenticators
{
    internal static class ChallengeTypeExtensions
    {
        /// <summary>
        /// Case-sensitive: "WindowsHello" succeeds, "windowshello" fails.
        /// </summary>
        public static bool TryParse(string name, out ChallengeType value)
        {
            return TryParse(name, out value, false, false);
        }

        public static bool TryParse(string name, out ChallengeType value, bool ignoreCase)
        {
            return TryParse(name, out value, ignoreCase, false);
        }

        /// <summary>
        /// Both the ignore-case and exact branches accept the same seven names and the same numeric
        /// fallback; only the comparison differs.
        /// </summary>
        public static bool TryParse(string name, out ChallengeType value, bool ignoreCase, bool allowMatchingMetadataAttribute)
        {
            if (ignoreCase)
            {
                // A null name matches no case, because the type pattern fails on null, and
                // Int32.TryParse of null is false, so the method returns false.
                switch (name)
                {
                    // OrdinalIgnoreCase compares character by character without culture rules, so
                    // "WINDOWSHELLO" matches WindowsHello.
                    case string val when val.Equals("MicrosoftEntraId", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.MicrosoftEntraId;
                        return true;

                    case string val when val.Equals("OAuth2PkceGenericFlow", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.OAuth2PkceGenericFlow;
                        return true;

                    case string val when val.Equals("WindowsHello", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.WindowsHello;
                        return true;

                    case string val when val.Equals("WindowsLocalAccount", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.WindowsLocalAccount;
                        return true;

                    case string val when val.Equals("WindowsHelloWithLocalAccountFallBack", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.WindowsHelloWithLocalAccountFallBack;
                        return true;

                    case string val when val.Equals("WindowsHelloWithMicrosoftEntraIdFallBack", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.WindowsHelloWithMicrosoftEntraIdFallBack;
                        return true;

                    case string val when val.Equals("WindowsHelloWithOAuth2PkceGenericFlowFallBack", StringComparison.OrdinalIgnoreCase):
                        value = ChallengeType.WindowsHelloWithOAuth2PkceGenericFlowFallBack;
                        return true;

                    default:
                        // Numeric text such as "2" yields (ChallengeType)2, whichever member holds
                        // that value.
                        if (Int32.TryParse(name, out var number))
                        {
                            value = (ChallengeType)number;
                            return true;
                        }
                        break;
                }

                // The failure value is MicrosoftEntraId, the same as in the exact branch below.
                value = ChallengeType.MicrosoftEntraId;
                return false;
            }

            // A string switch compares names exactly and case-sensitively.
            switch (name)
            {
                case "MicrosoftEntraId":
                    value = ChallengeType.MicrosoftEntraId;
                    return true;

                case "OAuth2PkceGenericFlow":
                    value = ChallengeType.OAuth2PkceGenericFlow;
                    return true;

                case "WindowsHello":
                    value = ChallengeType.WindowsHello;
                    return true;

                case "WindowsLocalAccount":
                    value = ChallengeType.WindowsLocalAccount;
                    return true;

                case "WindowsHelloWithLocalAccountFallBack":
                    value = ChallengeType.WindowsHelloWithLocalAccountFallBack;
                    return true;


                case "WindowsHelloWithMicrosoftEntraIdFallBack":
                    value = ChallengeType.WindowsHelloWithMicrosoftEntraIdFallBack;
                    return true;


                case "WindowsHelloWithOAuth2PkceGenericFlowFallBack":
                    value = ChallengeType.WindowsHelloWithOAuth2PkceGenericFlowFallBack;
                    return true;

                default:
                    // Same integer fallback as in the ignore-case branch.
                    if (Int32.TryParse(name, out var number))
                    {
                        value = (ChallengeType)number;
                        return true;
                    }
                    break;
            }

            value = ChallengeType.MicrosoftEntraId;
            return false;
        }

    }
}
