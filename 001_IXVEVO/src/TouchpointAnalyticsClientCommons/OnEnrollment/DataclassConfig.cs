using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// One data class to collect after enrollment: whether its upload goes first (critical), whether its
    /// records and its execution are saved in SQLite, and whether its output file is uploaded.
    /// </summary>
    public class DataclassConfig
    {
        [JsonProperty("dataClassKey")]
        public string DataClassKey { get; set; }

        [JsonProperty("critical")]
        public bool Critical { get; set; }

        [JsonProperty("saveToSqlite")]
        public bool SaveToSqlite { get; set; }

        [JsonProperty("saveExecutionDetails")]
        public bool SaveExecutionDetails { get; set; }

        [JsonProperty("shouldUpload")]
        public bool ShouldUpload { get; set; } = true;
    }
}
