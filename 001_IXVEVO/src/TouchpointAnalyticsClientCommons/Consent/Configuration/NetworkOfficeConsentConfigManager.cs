/*
 * Keeps the two consent flags of the client, fed as a subscriber of the consent configuration.
 * Each notification reads the published document's "analyticsConsent" and "deployerConsent" values
 * into the properties and logs them. A notification without a document keeps the earlier values.
 * Both flags start false.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration
{
    /// <summary>
    /// The consents the consent configuration gives: to analytics ("analyticsConsent") and of the deployers
    /// ("deployerConsent"). Without a consent configuration nothing is consented.
    /// </summary>
    public class NetworkOfficeConsentConfigManager : ISubscriber<ConsentConfigurationFile>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkOfficeConsentConfigManager));
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance.
        /// </summary>
        private static readonly Lazy<NetworkOfficeConsentConfigManager> _instance = new Lazy<NetworkOfficeConsentConfigManager>(() => new NetworkOfficeConsentConfigManager());

        public static NetworkOfficeConsentConfigManager Instance => _instance.Value;

        public bool AnalyticsConsent { get; private set; }

        public bool DeployerConsent { get; private set; }

        public void Notified(IPublisher<ConsentConfigurationFile> publisher)
        {
            JObject document = (publisher as ConsentConfigurationFile)?.Document;
            // A missing document leaves both flags as they were; it does not reset them to false.
            if (document == null) return;
            AnalyticsConsent = document.SelectJToken<bool>("analyticsConsent");
            DeployerConsent = document.SelectJToken<bool>("deployerConsent");
            LOG.Info($"Consent configuration: analytics {AnalyticsConsent}, deployers {DeployerConsent}");
        }
    }
}
