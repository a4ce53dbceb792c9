using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    /// <summary>
    /// The client's configuration exchange with the cloud: downloads the configuration, which, once taken,
    /// has its subscribers (the consent configuration among them) refreshed.
    /// </summary>
    public class HttpInterfaceHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HttpInterfaceHandler));

        public void PerformAction()
        {
            LOG.Info("Downloading the cloud configuration");
            TaConfigDownloader downloader = TaConfigDownloader.Instance;
            downloader.Attach(TaConfigurationFile.Instance);
            downloader.ProcessCloudConfig();
        }
    }
}
