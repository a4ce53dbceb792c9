using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations
{
    /// <summary>
    /// Loads the cloud-operations plug-ins (<see cref="ICloudOperationsServiceProvider"/>) of the Plugins
    /// folder and runs them; the first one loaded is the main one.
    /// </summary>
    public sealed class CloudOperationsOrchestrator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudOperationsOrchestrator));
        private static readonly Lazy<CloudOperationsOrchestrator> _instance = new Lazy<CloudOperationsOrchestrator>(() => new CloudOperationsOrchestrator());

        private List<ICloudOperationsServiceProvider> _providers;

        public static CloudOperationsOrchestrator Instance => _instance.Value;

        /// <summary>The actions of the scheduled-job executer that the job scheduler calls.</summary>
        public CloudOperationsActions CloudOperationsActions { get; } = new CloudOperationsActions();

        public void LoadAndExecute()
        {
            _providers = PluginUtils.CreateInstances<ICloudOperationsServiceProvider>();
            LOG.Info($"{_providers.Count} cloud-operations plug-in(s)");
            foreach (var provider in _providers)
            {
                try
                {
                    provider.Execute();
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Cloud-operations plug-in {provider.Name} failed :: {ex.Message}");
                }
            }
        }

        /// <summary>The main cloud-operations plug-in; null when none is loaded.</summary>
        public ICloudOperationsServiceProvider GetMainInstance()
        {
            if (_providers == null) _providers = PluginUtils.CreateInstances<ICloudOperationsServiceProvider>();
            return _providers.FirstOrDefault();
        }

        /// <summary>The scheduler of the scheduled cloud jobs (<see cref="CloudOperationsJobSchedulerManager"/>).</summary>
        public ICloudOperationsServiceProvider GetInstanceForScheduleJobs()
        {
            return CloudOperationsJobSchedulerManager.Instance;
        }
    }
}
