/*
 * Loads version-2 monitor groups from configuration, then starts or stops each one when a provider
 * configuration publisher notifies it. Load pairs every configured class ID with a loaded monitor
 * and wraps it in its own group with the configured triggers. It stores that group in a dictionary
 * keyed by class ID, together with a started flag. Notified runs under a synchronization handler
 * and asks the publisher, for each entry, whether its collector may collect data: allowed groups
 * that are stopped get begun, and started groups that are no longer allowed get stopped and
 * cleaned. Start does nothing, so groups begin only through a notification after Load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Synchronization.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.Confs;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2
{
    internal class MonitorGroupV2Orchestrator : ISubscriber<ProviderConfigResolverPublisher>, IServiceMonitorOrchestrator
    {
        private readonly List<MonitorGroup> _monitorGroups;

        /// <summary>
        /// One entry per class ID, holding the group, its data collector and the started flag that
        /// Notified and Stop read and change.
        /// </summary>
        private readonly ConcurrentDictionary<string, MonitorGroupV2ProviderTask> _monitorGpV2Dic;
        private readonly MonitorV2Loader _loader;
        /// <summary>
        /// Serialises Notified calls; the handler is built around this orchestrator.
        /// </summary>
        private readonly SynchronizationHandler _monitor;
        /// <summary>
        /// How long Notified waits to acquire the handler.
        /// </summary>
        private readonly TimeSpan _defaultMutexTimespan = TimeSpan.FromSeconds(5);
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorGroupV2Orchestrator));

        public MonitorGroupV2Orchestrator()
        {
            _monitorGroups = new List<MonitorGroup>();
            _monitorGpV2Dic = new ConcurrentDictionary<string, MonitorGroupV2ProviderTask>();
            _loader = new MonitorV2Loader();
            _monitor = new SynchronizationHandler(this);
        }

        public string Name
        {
            get { return typeof(MonitorGroupV2Orchestrator).Name; }
        }

        /// <summary>
        /// Only walks _monitorGroups, which nothing fills; groups loaded into
        /// _monitorGpV2Dic start through Notified instead.
        /// </summary>
        public void Begin()
        {
            _monitorGroups.ForEach(monitor =>
            {
                monitor.Begin();
            });
        }

        /// <summary>
        /// Do notify as required by the polled publisher
        /// </summary>
        public void Notified(IPublisher<ProviderConfigResolverPublisher> publisher)
        {
            try
            {
                // Taken before every other step, including the null check. The finally block
                // releases it on each path out of the method, whether by return or by exception.
                _monitor.MonitorAcquire(_defaultMutexTimespan);
                if (publisher == null)
                {
                    return;
                }

                var configResolver = publisher as ProviderConfigResolverPublisher;

                if (configResolver != null)
                {
                    try
                    {
                        // Read once per notification and shared by the check for every entry.
                        var providersAvailabilityDic = _loader.GetProvidersAvailableValue();

                        foreach (var monitorGpV2Kvp in _monitorGpV2Dic ?? Enumerable.Empty<KeyValuePair<string, MonitorGroupV2ProviderTask>>())
                        {
                            try
                            {
                                var monitorGpV2Pd = monitorGpV2Kvp.Value;
                                if (monitorGpV2Pd == null)
                                {
                                    continue;
                                }

                                var monitorGp = monitorGpV2Pd.MonitorGroup;
                                if (monitorGp == null)
                                {
                                    continue;
                                }

                                var sbReason = new StringBuilder();
                                // The resolver fills sbReason with the grounds for its answer,
                                // which is logged at debug level below.
                                var isProviderAllowedToRun = configResolver.GetProviderAllowedToCollectData(monitorGpV2Pd.DataCollector, providersAvailabilityDic, ref sbReason);
                                LOG.Debug($"[{monitorGpV2Pd.DataCollector.Name}][{monitorGpV2Pd.DataCollector.DataClassKey}] is allowed to collect data...?? :: [{isProviderAllowedToRun}]");
                                LOG.Debug(sbReason);

                                // Begins only a group that has not started yet, so repeated
                                // notifications do not call Begin twice on the same group.
                                if (isProviderAllowedToRun)
                                {
                                    if (!monitorGpV2Kvp.Value.ProviderStarted)
                                    {
                                        monitorGpV2Kvp.Value.MonitorGroup.Begin();
                                        monitorGpV2Kvp.Value.ProviderStarted = true;

                                        _monitorGpV2Dic[monitorGpV2Kvp.Key] = monitorGpV2Kvp.Value;
                                    }

                                    continue;
                                }

                                // A disallowed group is stopped only if it was running; its data
                                // folder, named after the collector, is then cleared.
                                if (monitorGpV2Kvp.Value.ProviderStarted)
                                {
                                    monitorGpV2Kvp.Value.MonitorGroup.Stop();
                                    monitorGpV2Kvp.Value.ProviderStarted = false;

                                    _monitorGpV2Dic[monitorGpV2Kvp.Key] = monitorGpV2Kvp.Value;

                                    monitorGp.CleanDataFolder(monitorGpV2Pd.DataCollector.Name);
                                }

                            }
                            catch (Exception ex)
                            {
                                // A failure on one entry is reported, and the loop goes on to the
                                // next entry.
                                configResolver.OnError(this, ex);
                            }

                        }

                        // Reported once, after all entries are processed. An exception outside the
                        // per-entry handling skips this call and goes to OnError instead.
                        configResolver.OnCompleted(this);
                    }
                    catch (Exception ex)
                    {
                        configResolver.OnError(this, ex);
                    }
                }
                else
                {
                    LOG.Debug($"[{publisher?.Name}] is not type of '{typeof(ProviderConfigResolverPublisher).Name}'");
                }
            }
            finally
            {
                _monitor.MonitorRelease();
            }
        }

        /// <summary>
        /// Uses the monitor's own DataClassKey when it is not blank. Otherwise it reads the
        /// DataClassKey attribute on DataClassType, which must then carry that attribute.
        /// </summary>
        private string ClassIdForMonitor(IMonitor monitor)
        {
            if (!string.IsNullOrWhiteSpace(monitor.DataClassKey))
            {
                return monitor.DataClassKey;
            }
            else
            {
                return ((DataClassKey)(monitor.DataClassType.GetCustomAttribute(typeof(DataClassKey)))).value;
            }
        }

        /// <summary>
        /// Type strings must match exactly and in lower case. Any other value throws, and the
        /// exception propagates out of LoadGroups and Load.
        /// </summary>
        private Trigger GetTriggerForConf(TriggerConf conf)
        {
            switch (conf.Type)
            {
                case "powermodechange":
                    return new PowerModeChangeTrigger(conf.Settings);
                case "time":
                    return new TimeTrigger(conf.Settings);
                default:
                    throw new Exception("Unknown trigger type: " + conf.Type);
            }
        }

        private bool LoadGroups()
        {
            // Each loaded monitor is keyed by its class ID; two monitors with the same ID make
            // ToDictionary throw an ArgumentException out of Load.
            var providers = _loader.LoadProviders()?.ToDictionary(ClassIdForMonitor) ?? new Dictionary<string, IMonitor>();

            var monitorConfs = TaConfigurationFile.Instance.ReadList<MonitorGroupConf>("monitorGroupV2");
            foreach (var monitorConf in monitorConfs ?? new List<MonitorGroupConf>())
            {
                foreach (var classId in monitorConf.Monitors ?? Enumerable.Empty<String>())
                {
                    // A separate group is built for each class ID, so a configuration naming three
                    // monitors yields three groups with the same name, version and settings. A
                    // class ID with no loaded monitor still gets a group and triggers, but that
                    // group is never stored or started.
                    var monitorGroup = new MonitorGroup(monitorConf.Name, monitorConf.Version, monitorConf.Type, monitorConf.Aggregation, monitorConf.Transfer, monitorConf.MinSamples);
                    if (providers.TryGetValue(classId, out IMonitor monitor))
                    {
                        monitorGroup.AddMonitor(monitor);

                        var monitorGpV2Pd = new MonitorGroupV2ProviderTask()
                        {
                            MonitorGroup = monitorGroup,
                            DataCollector = new ProviderDataCollector(monitor.Name, new DataClassKey(classId))
                        };
                        
                        // A later configuration that lists the same class ID replaces this entry.
                        // Entries from earlier Load calls remain, because the dictionary is not
                        // cleared.
                        _monitorGpV2Dic[classId] = monitorGpV2Pd;
                    }
                    else
                    {
                        LOG.WarnFormat("[MONITOR GROUP {0}] Unable to find monitor for class IDs {1}", monitorConf.Name, classId);
                    }

                    // Normal groups take aggregation and sample triggers, and event groups take
                    // event triggers; any other type gets no triggers and a warning.
                    if (monitorConf.Type == Commons.MonitorsV2.Enums.MonitorGroupType.Normal)
                    {
                        monitorConf.AggregationTriggers.Select(GetTriggerForConf).ToList().ForEach(monitorGroup.AddAggregationTrigger);

                        monitorConf.SampleTriggers.Select(GetTriggerForConf).ToList().ForEach(monitorGroup.AddSampleTrigger);
                    }
                    else if (monitorConf.Type == Commons.MonitorsV2.Enums.MonitorGroupType.Event)
                    {
                        monitorConf.EventTriggers.Select(GetTriggerForConf).ToList().ForEach(monitorGroup.AddEventTrigger);
                    }
                    else
                    {
                        LOG.WarnFormat("Unknown monitor group type: {0}", monitorConf.Type);
                    }
                }
            }

            // True when at least one group is stored, counting entries from earlier calls; when no
            // class ID matches, it returns false.
            return (Convert.ToInt32(_monitorGpV2Dic?.Count) > 0);
        }

        public bool Load()
        {
            return LoadGroups();
        }

        /// <summary>
        /// Groups are not begun here; Notified begins each one once its collector is allowed to
        /// collect.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        /// <summary>
        /// Stops started groups and clears ProviderStarted, so a later notification calls Begin
        /// again for them.
        /// </summary>
        public bool Stop()
        {
            // An exception on one entry is logged, and the loop continues with the next entry.
            foreach (var monitorGpV2Kvp in _monitorGpV2Dic ?? Enumerable.Empty<KeyValuePair<string, MonitorGroupV2ProviderTask>>())
            {
                try
                {
                    if (monitorGpV2Kvp.Value.ProviderStarted)
                    {
                        monitorGpV2Kvp.Value.MonitorGroup?.Stop();
                        monitorGpV2Kvp.Value.ProviderStarted = false;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug($"Exception :: [{monitorGpV2Kvp.Value?.DataCollector?.Name}] :: {ex}");
                }
            }

            return true;
        }
    }
}
