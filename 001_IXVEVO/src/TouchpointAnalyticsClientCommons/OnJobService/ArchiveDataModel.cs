using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService
{
    /// <summary>
    /// Data an external app pushed for upload, kept in an archive file until it is uploaded: who sent it, for which
    /// cloud job (empty for none) and the objects by data class.
    /// </summary>
    public class ArchiveDataModel
    {
        [JsonProperty("sender")]
        public string Sender { get; set; }

        [JsonProperty("jobId")]
        public string JobId { get; set; }

        [JsonProperty("data")]
        public Dictionary<string, IEnumerable<JObject>> Data { get; set; }
    }
}
