using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Which data classes are black-listed for privacy on this device; the provider filter leaves their
    /// providers out.
    /// </summary>
    public static class OwnerShipUtils
    {
        private static BlackListedPrivacyProviderHelper _blackListed = new BlackListedPrivacyProviderHelper(null);

        /// <summary>
        /// Takes the given black list; without one (null), the list at
        /// "providers.generalConfiguration.privacyBlackListedDataClasses" of the configuration.
        /// </summary>
        public static void UpdateBlackListedProviderInfo(BlackListedPrivacyProviderHelper blackListed)
        {
            _blackListed = blackListed ?? new BlackListedPrivacyProviderHelper(
                TaConfigurationFile.Instance.ReadHashset<string>("providers.generalConfiguration.privacyBlackListedDataClasses"));
        }

        public static bool IsBlackListed(string dataClassKey)
        {
            return dataClassKey != null && _blackListed.BlackListedDataClasses.Contains(dataClassKey);
        }
    }
}
