/*
 * Holds per-publisher state for event monitoring: the publisher data, plus a thread-safe map of
 * collection tasks that each record whether their provider has started, their data collector and
 * the event monitor group subscribed to it.
 */
using System.Collections.Concurrent;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor
{
    internal class EventMonitorProviderTask
    {
        public PublisherData PublisherDataCollection { get; set; }

        public ConcurrentDictionary<string, EventMonitorDataCollectionTask> MonitorDCTasks { get; set; } = new ConcurrentDictionary<string, EventMonitorDataCollectionTask>();
    }

    internal class EventMonitorDataCollectionTask
    {
        public bool ProviderStarted { get; set; }

        public ProviderDataCollector DataCollector { get; set; }

        public IEventMonitorGroup EventSubscriber { get; set; }
    }
}
