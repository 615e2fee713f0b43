/*
 * Reads the JWT time claims exp, auth_time and iat from a principal as DateTimeOffset values. Each
 * public method forwards to one helper, which takes the first claim of the given type and reads
 * its value as Unix seconds.
 */
using System;
using System.Linq;
using System.Security.Claims;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.Utils
{
    internal static class ClaimsPrincipalExtensions
    {
        public static DateTimeOffset? TokenExpireAt(this ClaimsPrincipal principal) => ClaimsPrincipalExtensions.GetTokenDateTimeClaim(principal, "exp");

        public static DateTimeOffset? TokenAuthTimeAt(this ClaimsPrincipal principal) => ClaimsPrincipalExtensions.GetTokenDateTimeClaim(principal, "auth_time");

        public static DateTimeOffset? TokenIssueAt(this ClaimsPrincipal principal) => ClaimsPrincipalExtensions.GetTokenDateTimeClaim(principal, "iat");

        private static DateTimeOffset? GetTokenDateTimeClaim(this ClaimsPrincipal principal, string claimType)
        {
            // Returns null if the principal, its claims or the claim is missing, or if the value
            // is not a whole number. For example, "60" gives the Unix epoch plus 60 seconds.
            if (principal?.Claims?.FirstOrDefault(c => c.Type == claimType)?.Value is { } claimValue && long.TryParse(claimValue, out var unixTime))
            {
                return DateTimeOffset.FromUnixTimeSeconds(unixTime);
            }

            return null;
        }
    }
}
