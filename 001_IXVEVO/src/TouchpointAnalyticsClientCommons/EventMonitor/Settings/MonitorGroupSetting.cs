using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings
{
    /// <summary>
    /// One entry of the event monitor group configuration: a named group of publishers.
    /// </summary>
    public class MonitorGroupSetting
    {
        [JsonProperty("monitorGroupName")]
        public string MonitorGroupName { get; set; }

        [JsonProperty("publishers")]
        public List<MonitorSetting> Publishers { get; set; }
    }
}
