using System.IO;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The state of one data class after enrollment: collected or not, critical or not, and the file its
    /// data was written to (kept in the cache file as its path).
    /// </summary>
    public class OnEnrollmentCachingModel
    {
        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("critical")]
        public bool Critical { get; set; }

        [JsonProperty("dataFile")]
        public string DataFilePath { get; set; }

        [JsonIgnore]
        public FileInfo DataFile
        {
            get => string.IsNullOrWhiteSpace(DataFilePath) ? null : new FileInfo(DataFilePath);
            set => DataFilePath = value?.FullName;
        }
    }
}
