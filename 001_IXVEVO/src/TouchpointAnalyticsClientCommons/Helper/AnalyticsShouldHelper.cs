/*
 * Decides whether analytics data may be collected and, as a side effect, keeps a record of consent
 * changes. ShouldCollect takes the analytics consent of the consent configuration singleton as its
 * answer. Under a lock, it then compares the analytics consent, deployer consent and deployer list
 * with the last saved ConsentRecord, and saves a new timestamped record when there is none or any
 * of them differs. A failure while recording is only logged and does not change the answer.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Whether analytics data may be collected: the consent configuration must give the analytics consent.
    /// A consent that differs from the one recorded last is recorded (<see cref="ConsentRecord"/>).
    /// </summary>
    public static class AnalyticsShouldHelper
    {
        /// <summary>
        /// Serialises the load, compare and save steps within this process, so two concurrent
        /// callers cannot both see the old record and both save.
        /// </summary>
        private static readonly object RecordLock = new object();

        public static bool ShouldCollect(IAnalyticsConsentHelper helper, ILog log)
        {
            var consents = NetworkOfficeConsentConfigManager.Instance;
            bool shouldCollect = consents.AnalyticsConsent;
            try
            {
                lock (RecordLock)
                {
                    ConsentRecord last = ConsentRecord.Load();
                    string deployers = BaseTouchpointAnalyticsClientPropertiesIni.Deployers;
                    // The saved date is not compared, so repeated calls with unchanged consent
                    // keep the first date. A record is written only on the first call or after a
                    // change.
                    if (last == null || last.AnalyticsConsent != consents.AnalyticsConsent || last.DeployerConsent != consents.DeployerConsent || last.Deployers != deployers)
                    {
                        new ConsentRecord
                        {
                            AnalyticsConsent = consents.AnalyticsConsent,
                            DeployerConsent = consents.DeployerConsent,
                            Deployers = deployers,
                            ConsentDate = DateTime.UtcNow
                        }.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                // The consent value read before the try block is still returned.
                log?.Warn($"Unable to record the consent :: {ex.Message}");
            }
            log?.Info($"[{helper?.Name}] ShouldCollect: {shouldCollect}");
            return shouldCollect;
        }
    }
}
