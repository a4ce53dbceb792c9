namespace IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig
{
    /// <summary>
    /// Where and how collected data is uploaded to the cloud.
    /// </summary>
    public interface ICloudConfig
    {
        /// <summary>The name of the upload destination (e.g. the stream).</summary>
        string Name { get; }
    }
}
