using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseJobServices
{
    /// <summary>
    /// A cloud job document: the desired state of the job's shadow. Besides its id and type it carries what the job's
    /// executer needs, which the executer reads from the document itself.
    /// </summary>
    public class Desired
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("jobType")]
        public string JobType { get; set; }
    }
}
