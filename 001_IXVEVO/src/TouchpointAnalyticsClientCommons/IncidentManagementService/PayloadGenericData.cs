using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService
{
    /// <summary>
    /// The generic IoT message: what it carries, for which job and service, its state and result, and the
    /// payload itself (gzip-compressed and base64-encoded when <see cref="ShouldCompress"/> is set).
    /// </summary>
    public class PayloadGenericData
    {
        [JsonProperty("eventType")]
        public string EventType { get; set; }

        [JsonProperty("payloadType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public IoTPayloadType IoTPayloadType { get; set; }

        [JsonProperty("jobId")]
        public string JobId { get; set; }

        [JsonProperty("jobType")]
        public string JobType { get; set; }

        [JsonProperty("serviceKey")]
        public string ServiceKey { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("compressed")]
        public bool ShouldCompress { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
