using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// A data class whose changes are uploaded, and the partition key its uploads go under.
    /// </summary>
    public class OnChangeDataClassModel
    {
        [JsonProperty("dataClassKey")]
        public string DataClassKey { get; set; }

        [JsonProperty("partitionKey")]
        public PartitionKeyEnum PartitionKey { get; set; } = PartitionKeyEnum.PartitionKeyPhysical;
    }
}
