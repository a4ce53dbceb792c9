using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration
{
    /// <summary>
    /// The consent configuration: takes each document the downloader has and notifies its subscribers.
    /// </summary>
    public class ConsentConfigurationFile : Publisher<ConsentConfigurationFile>, ISubscriber<ConsentConfigurationDownloader>
    {
        public JObject Document { get; private set; }

        public void Notified(IPublisher<ConsentConfigurationDownloader> publisher)
        {
            JObject document = (publisher as ConsentConfigurationDownloader)?.Document;
            if (document == null) return;
            Document = document;
            Notify();
        }
    }
}
