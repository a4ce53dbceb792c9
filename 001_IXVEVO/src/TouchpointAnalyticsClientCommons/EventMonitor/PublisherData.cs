using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor
{
    /// <summary>
    /// Holds the publisher of an event monitor task.
    /// </summary>
    public class PublisherData
    {
        private readonly EventMonitorPublisher _publisher;

        public PublisherData(EventMonitorPublisher publisher)
        {
            _publisher = publisher;
        }

        public object GetPublisherChangeEvent()
        {
            return _publisher;
        }
    }
}
