using System.Collections.Concurrent;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.PeriodicMonitorGp.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders.Enums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Extension.Utils
{
    /// <summary>
    /// Updates on provider tasks kept by data-class key.
    /// </summary>
    public static class ProviderTaskExtension
    {
        /// <summary>
        /// Sets the state of the task of <paramref name="provider"/> (found by its data-class key) to
        /// <paramref name="status"/>; <paramref name="message"/> tells what was done. False when the
        /// provider has no task.
        /// </summary>
        public static bool UpdateProviderTaskRunningStatus(this Provider provider,
            ref ConcurrentDictionary<string, LazyFunc<PeriodicMonitorGpProviderTask>> tasks,
            ProviderExecutionStatus status, out StringBuilder message)
        {
            message = new StringBuilder();
            string key = provider?.DataClassKey;
            if (key == null || tasks == null || !tasks.TryGetValue(key, out LazyFunc<PeriodicMonitorGpProviderTask> task) || task?.Value == null)
            {
                message.Append($"No task for provider '{provider?.Name}' [{key}], status {status} not set.");
                return false;
            }

            ProviderExecutionStatus previous = task.Value.ProviderStatus;
            task.Value.ProviderStatus = status;
            message.Append($"Provider '{provider.Name}' [{key}] task status changed from {previous} to {status}.");
            return true;
        }
    }
}
