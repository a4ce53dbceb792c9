using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// The data files a sender has written for one notification.
    /// </summary>
    public class OnChangeEventsArgs : EventArgs
    {
        public OnChangeEventsArgs(IEnumerable<FileInfo> files)
        {
            Files = files;
        }

        public IEnumerable<FileInfo> Files { get; }
    }
}
