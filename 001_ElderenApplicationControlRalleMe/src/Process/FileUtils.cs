/*
 * Static helpers for process handling. One hashes a file with every algorithm the factory lists
 * for file-catalog whitelist use and returns Base64 digests keyed by algorithm id. The other looks
 * up a running process by id and retries on failure.
 */
using SimpleImpersonation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using Zendedex.Security.Cryptography.Algorithms;

namespace Elderen.ApplicationControl.RalleMex.Process
{
    public class FileUtils
    {
        public static Dictionary<Guid, string> ComputeAllHashesForFilePath(IHashAlgorithmFactory hashAlgorithmFactory,
            string filepath)
        {
            Dictionary<Guid, string> dictHashesByProvider = new Dictionary<Guid, string>();
            // Each provider is tried on its own, so one failing algorithm does not stop the others
            // from being recorded.
            foreach (var provider in
                hashAlgorithmFactory.GetAllAlgorithmsForPurpose(HashAlgorithmPurposes
                    .FileCatalogWhitelistCompatible))
            {
                try
                {
                    IHashAlgorithm hash = provider.CreateFunc();
                    // Add throws for a provider Id already present; that lands in the catch below,
                    // so a duplicate id is logged and skipped.
                    dictHashesByProvider.Add(provider.Id,
                        Convert.ToBase64String(hash.ComputeFileHash(filepath)));
                }
                catch (Exception okToIgnore)
                {
                    Elderen
                        .Diagnostics.Logger.Exception(okToIgnore, TraceEventType.Warning,
                            string.Format("Failed to calculate hash for provider: {0}", provider.Id));
                    // this can happen if a given provider is not compatible with the current platform
                }
            }

            // Succeeds if at least one digest was computed; throws only when every provider failed
            // or none were listed.
            if (dictHashesByProvider.Count == 0)
            {
                throw new InvalidOperationException("No hashes were calculated for file " + filepath);
            }

            return dictHashesByProvider;
        }

        public static System.Diagnostics.Process RetryGetProcess(int processId, int retries = 10, int delay = 50)
        {
            // Sleeps after each failure, including the last. With the defaults that is up to 10
            // tries and 500 ms of sleep before null is returned; retries of 0 or less returns null
            // at once.
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    return System.Diagnostics.Process.GetProcessById(processId);
                }
                catch (Exception)
                {
                    Thread.Sleep(delay);
                    continue;
                }
            }

            return null;
        }
    }
}
