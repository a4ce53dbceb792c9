using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService
{
    /// <summary>
    /// How the cloud jobs of one type run: the executer that runs them and for how long at most, how their data is
    /// uploaded, and which plug-in command executers their executer may call.
    /// </summary>
    public class JobServiceType
    {
        [JsonProperty("executerName")]
        public string ExecuterName { get; set; }

        [JsonProperty("timeout")]
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);

        [JsonProperty("shouldCompress")]
        public bool ShouldCompress { get; set; }

        [JsonProperty("channelType")]
        public DataUploadChannelType ChannelType { get; set; } = DataUploadChannelType.IoT;

        [JsonProperty("allowedPluginCommandExecuters")]
        public List<string> AllowedPluginCommandExecuters { get; set; } = new List<string>();
    }
}
