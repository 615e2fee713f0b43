/*
 * Checks only that a string has a form JsonWebTokenHandler can read, and logs an error when it
 * does not. This check does not cover the signature, issuer or lifetime.
 */
using Elderen.Diagnostics;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.Utils
{
    internal static class OpenIdJwtTokenValidator
    {
        private static readonly string LogMessagePrefix = $"{nameof(RalleMex)} - {nameof(OpenIdJwtTokenValidator)}";

        public static bool DoBasicValidationTheJwtToken(string jwt)
        {
            var toReturn = new JsonWebTokenHandler().CanReadToken(jwt);

            if (toReturn == false)
            {
                Logger.Error($"{LogMessagePrefix} - JwtToken Validation Failed, Token have invalid format.");
            }

            return toReturn;
        }
    }
}
