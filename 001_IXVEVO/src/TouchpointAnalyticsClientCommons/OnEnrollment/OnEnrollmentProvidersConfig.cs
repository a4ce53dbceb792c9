using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The data classes of one kind of provider (core, service or database) to collect after enrollment.
    /// </summary>
    public class OnEnrollmentProvidersConfig
    {
        [JsonProperty("dataClassesInfo")]
        public List<DataclassConfig> DataClassesInfo { get; set; }
    }
}
