/*
 * Removes the given accounts from an MSAL client's cache one at a time, awaiting each; an empty
 * sequence does nothing, and a failing removal stops the rest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

internal static class PublicClientApplicationBuilderHelper
{
    public static async Task RemoveAllAsync(this IPublicClientApplication app, IEnumerable<IAccount> accounts)
    {
        foreach (var account in accounts)
        {
            await app.RemoveAsync(account);
        }
    }
}
