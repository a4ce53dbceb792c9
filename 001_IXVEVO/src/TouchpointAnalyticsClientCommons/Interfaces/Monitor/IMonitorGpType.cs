using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor
{
    /// <summary>
    /// The sampling part of a V1 monitor plug-in. The service sets it up once before sampling, calls
    /// <see cref="Run"/> once per sample period (each call gives the samples of that moment, instances of
    /// <see cref="DataClassType"/>) and closes it when the monitor stops.
    /// </summary>
    public interface IMonitorGpType
    {
        /// <summary>
        /// The type of the samples. Its properties marked with [JsonProperty] take part in the aggregation:
        /// those with Statistics attributes are aggregated, the others group the samples (see Commons.Statistic).
        /// </summary>
        Type DataClassType { get; }

        void Setup();

        IEnumerable<object> Run();

        void Close();
    }
}
