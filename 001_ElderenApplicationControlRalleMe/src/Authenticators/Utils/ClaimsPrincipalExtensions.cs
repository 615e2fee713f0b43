using System;
using System.Linq;
using System.Security.Claims;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.Utils
{
    internal static class ClaimsPrincipalExtensions
    {
        public static DateTimeOffset? TokenExpireAt(this ClaimsPrincipal jkwToken) => ClaimsPrincipalExtensions.GetTokenDateTimeClaim(jkwToken, "exp");

        public static DateTimeOffset? TokenAuthTimeAt(this ClaimsPrincipal jkwToken) => ClaimsPrincipalExtensions.GetTokenDateTimeClaim(jkwToken, "auth_time");

        public static DateTimeOffset? TokenIssueAt(this ClaimsPrincipal jkwToken) => ClaimsPrincipalExtensions.GetTokenDateTimeClaim(jkwToken, "iat");

        private static DateTimeOffset? GetTokenDateTimeClaim(this ClaimsPrincipal jkwToken, string claimType)
        {
            if (jkwToken?.Claims?.FirstOrDefault(c => c.Type == claimType)?.Value is { } claimValue && long.TryParse(claimValue, out var unixTime))
            {
                return DateTimeOffset.FromUnixTimeSeconds(unixTime);
            }

            return null;
        }
    }
}
