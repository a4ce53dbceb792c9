using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Serialization
{
    /// <summary>
    /// The aggregate of one group of samples: the key values shared by the group, the number of samples
    /// and the statistics of the aggregated properties.
    /// </summary>
    public class Evaluation
    {
        public string ClassId { get; set; }

        /// <summary>
        /// The start of the aggregated window ("yyyyMMddTHHmmss").
        /// </summary>
        public string Timestamp { get; set; }

        public Dictionary<string, JToken> GroupKeys { get; set; } = new Dictionary<string, JToken>();

        /// <summary>
        /// The sample-count property, if the data class has one, with the number of samples of the group.
        /// </summary>
        public Dictionary<string, int> SampleCount { get; set; } = new Dictionary<string, int>();

        public List<StatisticResult> Statistics { get; set; } = new List<StatisticResult>();
    }
}
