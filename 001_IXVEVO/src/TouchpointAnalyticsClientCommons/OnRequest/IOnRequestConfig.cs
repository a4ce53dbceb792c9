namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// The configuration of an on-request executer: the channel its data is uploaded on.
    /// </summary>
    public interface IOnRequestConfig
    {
        DataUploadChannelType ChannelType { get; }
    }
}
