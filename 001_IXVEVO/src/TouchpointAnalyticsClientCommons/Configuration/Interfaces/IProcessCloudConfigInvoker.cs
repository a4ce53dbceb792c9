using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.Interfaces
{
    /// <summary>
    /// A part of the client that has the cloud configuration processed, writing what happens to its log.
    /// </summary>
    public interface IProcessCloudConfigInvoker
    {
        ILog Log { get; }
    }
}
