using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    /// <summary>
    /// The rule that decides whether a provider may collect data.
    /// </summary>
    public static class ProviderFilterFuncUtils
    {
        /// <summary>
        /// A provider may collect when: analytics is consented (<paramref name="shouldCollect"/>); the
        /// configuration lists it as available (<paramref name="providersAvailable"/>, names lower-cased, or data-class keys);
        /// when a deployer installed the client (<paramref name="deployers"/> not empty) the deployer consented;
        /// and, on a device not enrolled in device management, its data class is not one of those disabled
        /// for such devices; nor black-listed for privacy (OwnerShipUtils). The reasons are written to <paramref name="log"/>.
        /// </summary>
        public static bool GetProviderAllowedToCollectData(ProviderDataCollector provider,
            ConcurrentDictionary<string, bool> providersAvailable, bool deployerConsent, bool deviceEnrolled,
            HashSet<string> nonTechpulseDisabledDataClasses, bool shouldCollect, string deployers, out StringBuilder log)
        {
            log = new StringBuilder();
            string name = provider?.Name;
            string dataClassKey = provider?.DataClassKey?.value;
            log.Append($"[{name}][{dataClassKey}]");

            if (string.IsNullOrWhiteSpace(name))
            {
                log.Append(" has no name");
                return false;
            }
            if (!shouldCollect)
            {
                log.Append(" analytics not consented");
                return false;
            }
            bool available = false;
            // By lower-cased name; a map keyed by data class (as for "7.50") is looked up by the key.
            if (providersAvailable == null || !(providersAvailable.TryGetValue(name.ToLower(), out available)
                    || (dataClassKey != null && providersAvailable.TryGetValue(dataClassKey, out available))) || !available)
            {
                log.Append(" not available in the configuration");
                return false;
            }
            if (!string.IsNullOrWhiteSpace(deployers) && !deployerConsent)
            {
                log.Append($" no consent of the deployers '{deployers}'");
                return false;
            }
            if (OwnerShipUtils.IsBlackListed(dataClassKey))
            {
                log.Append(" black-listed for privacy");
                return false;
            }
            if (!deviceEnrolled && dataClassKey != null && (nonTechpulseDisabledDataClasses?.Contains(dataClassKey) ?? false))
            {
                log.Append(" disabled on devices not enrolled");
                return false;
            }
            log.Append(" allowed");
            return true;
        }
    }
}
