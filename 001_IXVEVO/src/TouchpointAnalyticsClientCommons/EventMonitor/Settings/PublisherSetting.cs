using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings
{
    /// <summary>
    /// The setting of one publisher: the monitor model its subscribers serve, which subscribers may
    /// collect, and whether they may.
    /// </summary>
    public class PublisherSetting
    {
        [JsonProperty("monitorModel")]
        public string MonitorModel { get; set; }

        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("allowedSubscribers")]
        public List<string> AllowedSubscribers { get; set; }
    }
}
