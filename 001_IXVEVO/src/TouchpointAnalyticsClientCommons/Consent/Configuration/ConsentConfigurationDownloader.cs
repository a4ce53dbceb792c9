using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration
{
    /// <summary>
    /// Downloads the consent configuration from the address at "cloud.consentConfigurationUrl"; a change of
    /// the client configuration downloads it again.
    /// </summary>
    public class ConsentConfigurationDownloader : AbsCloudDocumentDownloader<ConsentConfigurationDownloader>, ISubscriber<TaConfigurationFile>
    {
        private static readonly Lazy<ConsentConfigurationDownloader> _instance = new Lazy<ConsentConfigurationDownloader>(() => new ConsentConfigurationDownloader());

        public static ConsentConfigurationDownloader Instance => _instance.Value;

        protected override string UrlSetting => "cloud.consentConfigurationUrl";

        protected override string LocalFileName => "ConsentConfiguration.dat";

        public bool DownloadConsentConfig() => Download();

        private System.Timers.Timer _refreshTimer;

        /// <summary>
        /// Starts, once, the timer that downloads the consent configuration again every
        /// "cloud.consentConfigurationRefreshHours" hours (default 24) and notifies after each download.
        /// </summary>
        public void RefreshMonitorFileTimer()
        {
            lock (_instance)
            {
                if (_refreshTimer != null) return;
                int hours = TaConfigurationFile.Instance.ReadInt("cloud.consentConfigurationRefreshHours") ?? 24;
                _refreshTimer = new System.Timers.Timer(TimeSpan.FromHours(hours > 0 ? hours : 24).TotalMilliseconds) { AutoReset = true };
                _refreshTimer.Elapsed += (sender, args) =>
                {
                    if (DownloadConsentConfig()) Notify();
                };
                _refreshTimer.Start();
            }
        }

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            if (DownloadConsentConfig()) Notify();
        }
    }
}
