using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Handles a file once it has been written (see the FileSystemUtils.WriteLine that takes a handler).
    /// </summary>
    public interface IFileInfoRaiseEvents
    {
        void RaiseEvents(FileInfo fileInfo);
    }
}
