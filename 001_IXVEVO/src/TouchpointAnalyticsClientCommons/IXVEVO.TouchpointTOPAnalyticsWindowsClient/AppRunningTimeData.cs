using System;

namespace IXVEVO.TouchpointTOPAnalyticsWindowsClient
{
    /// <summary>
    /// One running process: what it is, when it started and when it was seen.
    /// </summary>
    public class AppRunningTimeData
    {
        public int Id { get; set; }
        public string ProcessName { get; set; }
        public string ImageName { get; set; }
        public string ProductName { get; set; }
        public string Description { get; set; }
        public string ProductVersion { get; set; }
        /// <summary>A <see cref="TouchpointTOPAnalyticsWindowsClient.ProcessType"/> value.</summary>
        public int ProcessType { get; set; }
        /// <summary>A <see cref="TouchpointTOPAnalyticsWindowsClient.ProductType"/> value.</summary>
        public int ProductType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime RecordTime { get; set; }
    }
}
