using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Serialization;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring
{
    /// <summary>
    /// A V1 monitor: the provider plug-in that takes its samples, and the result of its last aggregation.
    /// Serialized, it is the content of an aggregation file (the plug-in itself is not saved).
    /// </summary>
    public class Monitor
    {
        public Monitor(Provider provider, IMonitorGpType monitorGpType)
        {
            Provider = provider;
            MonitorGpType = monitorGpType;
        }

        [JsonIgnore]
        public Provider Provider { get; }

        [JsonIgnore]
        public IMonitorGpType MonitorGpType { get; }

        /// <summary>
        /// The key of the monitor's data class: the one of its provider, which the service keeps the
        /// monitor's task under.
        /// </summary>
        public string DataClassKey => Provider?.DataClassKey;

        /// <summary>
        /// The description of the monitor group the monitor runs in.
        /// </summary>
        public string MonitorGroup { get; set; }

        /// <summary>
        /// The start of the aggregated window ("yyyyMMddTHHmmss").
        /// </summary>
        public string Timestamp { get; set; }

        /// <summary>
        /// The aggregated samples of the window: one evaluation per group of samples.
        /// </summary>
        public List<Evaluation> Evaluations { get; set; } = new List<Evaluation>();
    }
}
