/*
 * Monitor group settings read from JSON configuration. Monitors lists class IDs, and each one is
 * matched against the loaded monitors. Type decides which trigger lists are used: sample and
 * aggregation triggers for normal groups, event triggers for event groups.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.Confs
{
    using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    internal class MonitorGroupConf
    {
        [JsonProperty("name")]
        public String Name { get; set; }

        [JsonProperty("version")]
        public String Version { get; set; }

        [JsonProperty("type")]
        public MonitorGroupType Type { get; set; }

        [JsonProperty("aggregation")]
        public AggregationType Aggregation { get; set; }

        [JsonProperty("transfer")]
        public TransferType Transfer { get; set; }

        [JsonProperty("minSamples")]
        public int MinSamples { get; set; }

        /// <summary>
        /// The list initialisers leave an empty list when a key is absent from the JSON, but an
        /// explicit null in the JSON sets the list to null.
        /// </summary>
        [JsonProperty("sampleTriggers")]
        public List<TriggerConf> SampleTriggers { get; set; } = new List<TriggerConf>();

        [JsonProperty("aggregationTriggers")]
        public List<TriggerConf> AggregationTriggers { get; set; } = new List<TriggerConf>();

        [JsonProperty("eventTriggers")]
        public List<TriggerConf> EventTriggers { get; set; } = new List<TriggerConf>();

        [JsonProperty("monitors")]
        public List<String> Monitors { get; set; } = new List<String>();
    }
}
