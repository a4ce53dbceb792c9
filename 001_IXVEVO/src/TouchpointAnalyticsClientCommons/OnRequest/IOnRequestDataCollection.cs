using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// An executer that collects data on request (on change, on enrollment, on job, ...) and queues it
    /// for upload from its own data folder.
    /// </summary>
    public interface IOnRequestDataCollection
    {
        string Name { get; }

        OnRequestTypeEnum RequestType { get; }

        DirectoryInfo ExecuterDataDir { get; }

        bool RegisterEvents();

        bool UnRegisterEvents();
    }
}
