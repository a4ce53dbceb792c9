/*
 * JSON model for one service provider entry, holding a sample frequency, an availability flag and
 * a DLL name under camelCase keys.
 */
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    public class ServiceProvidersModel
    {
        [JsonProperty("sampleFrequency")]
        public int SampleFrequency { get; set; }

        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("dllName")]
        public string DllName { get; set; }
    }
}
