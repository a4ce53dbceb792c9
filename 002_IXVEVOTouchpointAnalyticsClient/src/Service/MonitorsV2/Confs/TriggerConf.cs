/*
 * Names a trigger kind and carries its settings as an unparsed string, which is passed to the
 * trigger's constructor.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.Confs
{
    using Newtonsoft.Json;
    using System;

    internal class TriggerConf
    {
        [JsonProperty("type")]
        public String Type { get; set; }

        [JsonProperty("settings")]
        public String Settings { get; set; }
    }
}
