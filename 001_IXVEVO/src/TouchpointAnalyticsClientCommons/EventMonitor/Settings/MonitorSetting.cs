using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings
{
    /// <summary>
    /// A publisher of a monitor group: the change it watches and one setting per publisher to create.
    /// </summary>
    public class MonitorSetting
    {
        [JsonProperty("type")]
        public MonitorType Type { get; set; }

        [JsonProperty("setting")]
        public List<PublisherSetting> Setting { get; set; }
    }
}
