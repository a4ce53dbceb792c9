using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Serialization
{
    /// <summary>
    /// The results of the operations over one aggregated property.
    /// </summary>
    public class StatisticResult
    {
        public string Property { get; set; }

        public List<OperationResult> Operations { get; set; } = new List<OperationResult>();
    }
}
