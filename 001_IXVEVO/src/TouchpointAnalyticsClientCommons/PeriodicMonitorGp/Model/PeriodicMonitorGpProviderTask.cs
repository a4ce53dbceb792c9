using System;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders.Enums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.PeriodicMonitorGp.Model
{
    /// <summary>
    /// The task that runs one provider periodically, with its cancellation source, the time it started
    /// and its state (a new one is not running).
    /// </summary>
    public class PeriodicMonitorGpProviderTask
    {
        public CancellationTokenSource TaskCancellationToken { get; set; }

        public Provider Provider { get; set; }

        public Task ProviderTask { get; set; }

        public DateTime TaskStartDatetime { get; set; }

        public ProviderExecutionStatus ProviderStatus { get; set; }
    }
}
