namespace IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey
{
    /// <summary>
    /// How the Kinesis partition key of an upload is made: from the physical device (its serial
    /// number), from a fingerprint of the device, or new for each upload.
    /// </summary>
    public enum PartitionKeyEnum
    {
        PartitionKeyPhysical,
        fingerprintId,
        UniqueId
    }
}
