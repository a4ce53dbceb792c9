namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Refreshes one piece of device information the client keeps cached.
    /// </summary>
    public interface IUpdateCachedInformation
    {
        /// <summary>
        /// Refreshes the cache; true when the cached value changed.
        /// </summary>
        bool ProcessUpdate();
    }
}
