using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement
{
    /// <summary>
    /// A one-time cloud job received over IoT, as a row of the local database: the shadow it came on, its id, state,
    /// service key and type, and the job document (its desired state) that its executer runs.
    /// </summary>
    [SQLiteDataTable("IoTJobResponseTable")]
    public class IoTJobResponseTable : IAbsDataModel
    {
        [JsonProperty(SQLiteDataTable.EventIdColumn)]
        public string EventId { get; set; }

        [JsonProperty("ShadowName")]
        public string ShadowName { get; set; }

        [JsonProperty("JobId")]
        public string JobId { get; set; }

        [JsonProperty("JobStatus")]
        [JsonConverter(typeof(StringEnumConverter))]
        public IoTJobResponseStatus JobStatus { get; set; }

        [JsonProperty("JobServiceKey")]
        public string JobServiceKey { get; set; }

        [JsonProperty("JobType")]
        public string JobType { get; set; }

        [JsonProperty("JobResponse")]
        public string JobResponse { get; set; }
    }
}
