using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler.Monitor
{
    /// <summary>
    /// Hosts the service's orchestrators, kept by name (case-insensitive; the first one attached under a
    /// name is kept). Each is loaded and started on its own task; one that loaded and started is subscribed
    /// to <see cref="ProviderConfigResolverPublisher"/>, whose notifications then start and stop its tasks.
    /// </summary>
    public class ServiceMonitorOrchestratorImpl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceMonitorOrchestratorImpl));
        private static readonly object _opsMutex = new object();

        private readonly ConcurrentDictionary<string, IServiceMonitorOrchestrator> _orchestrators =
            new ConcurrentDictionary<string, IServiceMonitorOrchestrator>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Task> _orchestratorTasks = new List<Task>();
        private readonly CancellationTokenSource _cTokenSource;

        public ServiceMonitorOrchestratorImpl(CancellationTokenSource cTokenSource)
        {
            _cTokenSource = cTokenSource
                ?? throw new ArgumentNullException($"parameter '{nameof(cTokenSource)}' can't be null");
        }

        public void AttachOrchestrator(IServiceMonitorOrchestrator orchestrator)
        {
            if (orchestrator == null || string.IsNullOrWhiteSpace(orchestrator.Name))
            {
                LOG.Debug($"{orchestrator?.GetType().Name} has no valid orchestrator name to attach");
                return;
            }
            if (_orchestrators.TryAdd(orchestrator.Name, orchestrator))
            {
                LOG.Debug($"Successfully attached {orchestrator.Name}");
            }
            else
            {
                LOG.Debug($"{orchestrator.Name} is already attached. Skipping....!!");
            }
        }

        /// <summary>
        /// Starts one task per attached orchestrator: Load, then Start, then the subscription to the
        /// provider configuration resolver. An orchestrator that fails to load or start is not subscribed.
        /// </summary>
        public void LoadAndStartOrchestrator()
        {
            lock (_opsMutex)
            {
                CancellationToken token = _cTokenSource.Token;
                foreach (IServiceMonitorOrchestrator orchestrator in _orchestrators.Values)
                {
                    _orchestratorTasks.Add(Task.Run(() => LoadAndStart(orchestrator), token));
                }
            }
        }

        private static void LoadAndStart(IServiceMonitorOrchestrator orchestrator)
        {
            try
            {
                if (!orchestrator.Load())
                {
                    LOG.Warn($"{orchestrator.Name} :: nothing loaded, not started");
                    return;
                }
                if (!orchestrator.Start())
                {
                    LOG.Warn($"{orchestrator.Name} :: unable to start");
                    return;
                }
                if (orchestrator is ISubscriber<ProviderConfigResolverPublisher> subscriber)
                {
                    ProviderConfigResolverPublisher.Instance.Attach(subscriber);
                }
                LOG.Info($"{orchestrator.Name} :: loaded and started");
            }
            catch (Exception ex)
            {
                LOG.Error($"{orchestrator.Name} :: error while loading or starting :: {ex}");
            }
        }

        /// <summary>
        /// Waits for the load-and-start tasks, then has the resolver notify its subscribers, so that the
        /// started orchestrators begin to collect what they are allowed to.
        /// </summary>
        public void WaitOrchestratorTaskAndNotify()
        {
            Task[] tasks;
            lock (_opsMutex)
            {
                tasks = _orchestratorTasks.ToArray();
                _orchestratorTasks.Clear();
            }
            try
            {
                Task.WaitAll(tasks, _cTokenSource.Token);
            }
            catch (AggregateException ex)
            {
                foreach (Exception inner in ex.Flatten().InnerExceptions)
                {
                    LOG.Warn($"Error in an orchestrator task :: {inner.Message}");
                }
            }
            LOG.Info($"{tasks.Count(t => t.Status == TaskStatus.RanToCompletion)} of {tasks.Length} orchestrator task(s) completed; notifying");
            ProviderConfigResolverPublisher.Instance.Notify();
        }

        /// <summary>
        /// Unsubscribes and stops every orchestrator; one that fails does not keep the others from stopping.
        /// </summary>
        public void StopOrchestrator()
        {
            lock (_opsMutex)
            {
                foreach (IServiceMonitorOrchestrator orchestrator in _orchestrators.Values)
                {
                    try
                    {
                        if (orchestrator is ISubscriber<ProviderConfigResolverPublisher> subscriber)
                        {
                            ProviderConfigResolverPublisher.Instance.Detach(subscriber);
                        }
                        bool stopped = orchestrator.Stop();
                        LOG.Info($"{orchestrator.Name} :: stop status :: {stopped}");
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"{orchestrator.Name} :: error while stopping :: {ex.Message}");
                    }
                }
            }
        }
    }
}
