namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    /// <summary>
    /// Something that sends the client's pending data to the cloud when asked.
    /// </summary>
    public interface IHttpInterface
    {
        /// <summary>Uploads the data files waiting to be sent.</summary>
        void WebWorker();
    }
}
