using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// A V2 monitor group with the data collector the collection rules judge it by, and whether it was begun.
    /// </summary>
    public class MonitorGroupV2ProviderTask
    {
        public MonitorGroup MonitorGroup { get; set; }

        public ProviderDataCollector DataCollector { get; set; }

        public bool ProviderStarted { get; set; }
    }
}
