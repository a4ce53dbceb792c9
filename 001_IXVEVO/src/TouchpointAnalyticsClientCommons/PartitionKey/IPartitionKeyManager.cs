namespace IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey
{
    /// <summary>
    /// Makes the partition key of one Kinesis upload.
    /// </summary>
    public interface IPartitionKeyManager
    {
        string GetPartitionKey();
    }
}
