using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API.History
{
    /// <summary>
    /// The history files that this process has made writable, by full path. Lock the map while using it.
    /// </summary>
    public class SerializedCache
    {
        public static readonly Dictionary<string, FileInfo> _tempFiles = new Dictionary<string, FileInfo>();
    }
}
