/*
 * Computes a file's catalog hash through the native CalculateCatalogHash call into a 65-character
 * buffer and compares it with an expected value, keeping the computed hash in ActualFileHash.
 */
using FusionManagedWrapper;
using System.Collections.Generic;
using System.Text;
using static FusionManagedWrapper.NativeCatalogHashMethods;
using static FusionManagedWrapper.NativeCatalogMethods;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class CatHashHelper
    {
        /// <summary>
        /// Static and overwritten by every Validate call, so it holds the hash from the most recent
        /// call only.
        /// </summary>
        internal static string ActualFileHash { get; private set; }
        internal static bool Validate(KeyValuePair<string, string> fileHash, string fullPath)
        {
            StringBuilder sb = new StringBuilder(65);
            CalculateCatalogHash(fullPath, sb, sb.Capacity);
            ActualFileHash = sb.ToString();

            // Only the Value of the pair is compared, with ordinal case-sensitive string equality;
            // the Key is not used.
            return sb.ToString() == fileHash.Value;
        }
    }
}
