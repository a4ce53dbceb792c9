using System.Collections.Generic;

namespace IXVEVO.TouchpointTOPAnalyticsWindowsClient
{
    /// <summary>
    /// The processes found by one look at the running system.
    /// </summary>
    public class ProcessInfoList<T>
    {
        public List<T> Apps { get; set; } = new List<T>();
    }
}
