using IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// What is done with a data class collected on request: as for an on-change data class, plus the
    /// channel its data is uploaded on.
    /// </summary>
    public class OnRequestDataClassActionModel : OnChangeTriggerDataClassModel
    {
        [JsonProperty("channelType")]
        public DataUploadChannelType ChannelType { get; set; } = DataUploadChannelType.Kinesis;
    }
}
