/*
 * Data model for the JSON that SendResponseToServer receives from a plugin. Each of its six string
 * properties maps to a key of the same name. Each defaults to an empty string, so a key missing
 * from the payload gives "" rather than null.
 */
using Newtonsoft.Json;     
  
namespace IXVEVO.TouchpointAnalyticsClient.Service.OnJobService
{  
    // Model to receive data structure from user plugin
    public class JobResponseModel
    {
        [JsonProperty("Payload")]
        public string Payload { get; set; } = string.Empty;

        [JsonProperty("ServiceKey")]
        public string ServiceKey { get; set; } = string.Empty;

        [JsonProperty("JobId")]
        public string JobId { get; set; } = string.Empty;

        [JsonProperty("JobType")]
        public string JobType { get; set; } = string.Empty;

        [JsonProperty("Result")]
        public string Result { get; set; } = string.Empty;

        [JsonProperty("State")]
        public string State { get; set; } = string.Empty;
    }
}
