using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsDelete
{
    /// <summary>
    /// Removes the analytics data of the device once the analytics consent was withdrawn.
    /// </summary>
    public static class HPPrivacyHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HPPrivacyHelper));

        /// <summary>
        /// When the consent recorded last was given and the consent configuration now withdraws it, the
        /// collected data not sent yet (the JSON files), the history and the providers' state are deleted.
        /// </summary>
        public static void HandleAppRemoval()
        {
            ConsentRecord last = ConsentRecord.Load();
            if (last == null || !last.AnalyticsConsent || NetworkOfficeConsentConfigManager.Instance.AnalyticsConsent)
            {
                return;
            }
            LOG.Warn("Analytics consent withdrawn, deleting the collected data");
            foreach (string folder in new[]
                     {
                         Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files"),
                         TouchpointAnalyticsClientConstants.HistoryFolder,
                         TouchpointAnalyticsClientConstants.ProviderStateFolder
                     })
            {
                FileSystemUtils.DirectoryDelete(new DirectoryInfo(folder), true, true);
            }
        }
    }
}
