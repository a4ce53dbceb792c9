namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// Where collected data goes: the local database, the Core's uploader, or one of the cloud channels.
    /// </summary>
    public enum DataUploadChannelType
    {
        SQLITE,
        Uploader,
        Kinesis,
        IoT,
        IM,
        SQS,
        UNIFIEDAGENT,
        OnEnroll
    }
}
