/*
 * Persists an MSAL token cache to a file under the user's temp folder with the MSAL cache
 * extensions, so accounts survive process restarts. If setup or the persistence check fails, a
 * warning is logged and the cache stays in memory only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Elderen.Diagnostics;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

internal static class MsalTokenCacheBuilderHelper
{
    private static readonly string LogMessagePrefix = "RalleMex - MicrosoftEntraIdAuthenticator";

    public static void UseEncryptedFileOnAgentUserDataFolder(this ITokenCache tokenCache)
    {
        // Blocks on the async setup so that synchronous callers such as a constructor can use it;
        // the null-conditional skips registration when setup failed.
        CreateCacheHelperAsync().GetAwaiter().GetResult()?.RegisterCache(tokenCache);
    }

    private static string TokenCacheDatabaseLocation => Path.Combine(Path.GetTempPath(), @"Zendedex\Agent\");

    private static async Task<MsalCacheHelper?> CreateCacheHelperAsync()
    {
        try
        {
            var storageCreationProperties = new StorageCreationPropertiesBuilder(
                    "RalleMex.msalcache.bin3", TokenCacheDatabaseLocation)
                .Build();
            var msalCacheHelper = await MsalCacheHelper.CreateAsync(storageCreationProperties);
            // Checking persistence here makes a storage fault surface inside the try rather than
            // later, during a token request.
            msalCacheHelper.VerifyPersistence();
            return msalCacheHelper;
        }
        catch (MsalCachePersistenceException e)
        {
            Logger.Exception(e, TraceEventType.Warning,
                LogMessagePrefix +
                " - Could not setup the Local MSAL Cache Storage, User will be asked to reauthenticate all the times.");
            return null;
        }
    }
}
