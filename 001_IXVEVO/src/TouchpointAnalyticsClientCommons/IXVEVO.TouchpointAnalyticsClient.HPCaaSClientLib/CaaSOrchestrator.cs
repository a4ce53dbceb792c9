using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.HPCaaSClientLib
{
    /// <summary>
    /// The CaaS client's part of the service: loaded, started and stopped with the other orchestrators.
    /// It starts only once loaded, and stops only once started.
    /// </summary>
    public class CaaSOrchestrator : IServiceMonitorOrchestrator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CaaSOrchestrator));

        private bool _loaded;
        private bool _started;

        public string Name => typeof(CaaSOrchestrator).Name;

        public bool Load()
        {
            _loaded = true;
            LOG.Info($"{Name} loaded.");
            return true;
        }

        public bool Start()
        {
            if (!_loaded)
            {
                LOG.Info($"{Name} not loaded, not started.");
                return false;
            }
            _started = true;
            LOG.Info($"{Name} started.");
            return true;
        }

        public bool Stop()
        {
            if (!_started)
            {
                return false;
            }
            _started = false;
            LOG.Info($"{Name} stopped.");
            return true;
        }
    }
}
