using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// What the on-change trigger does with one data class: whether it may be collected, whether the
    /// provider's state is kept, the Kinesis partition key, and what is saved to the local database.
    /// </summary>
    public class OnChangeTriggerDataClassModel
    {
        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("storeInState")]
        public bool StoreInState { get; set; }

        [JsonProperty("partitionKey")]
        public PartitionKeyEnum PartitionKey { get; set; } = PartitionKeyEnum.PartitionKeyPhysical;

        [JsonProperty("saveToSqlite")]
        public bool SaveToSqlite { get; set; }

        [JsonProperty("saveExecutionDetails")]
        public bool SaveExecutionDetails { get; set; }
    }
}
