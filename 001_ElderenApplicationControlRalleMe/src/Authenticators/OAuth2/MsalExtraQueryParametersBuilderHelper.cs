/*
 * Adds a max_age query parameter to an MSAL interactive token request when the options supply one,
 * so the provider requires a fresh sign-in once the last one is older than that; when the options
 * supply none, the builder is returned unchanged.
 */
namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

using Microsoft.Identity.Client;
using System.Collections.Generic;

internal static class MsalExtraQueryParametersBuilderHelper
{
    public static AcquireTokenInteractiveParameterBuilder WithExtraQueryParametersFromAuthOptions(
        this AcquireTokenInteractiveParameterBuilder builder, OAuth2Options authOptions)
    {
        string? maxAge = authOptions.GetMaxAgeExtraQueryParameter();
        if (maxAge == null)
        {
            return builder;
        }

        // Example how to use it: https://github.com/AzureAD/microsoft-authentication-library-for-dotnet/blob/343f070523ccfb32d10ca9b96f9d10b628016fb4/tests/Microsoft.Identity.Test.Integration.NetFx/TokenCache/CrossTokenCacheInteropTests.cs#L254
        return builder.WithExtraQueryParameters(
            new Dictionary<string, string> { { "max_age", maxAge } }
        );
    }
}
