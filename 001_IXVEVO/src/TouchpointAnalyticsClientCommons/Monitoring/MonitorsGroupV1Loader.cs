/*
 * Finds the V1 monitor plug-ins in the Providers folder and says which are available. The base
 * loader calls LoadAssembliesFromDll once per library, in name order, and gathers what each
 * returns. LoadMonitors then wraps every plug-in in a Monitor, using the plug-in itself as its
 * IMonitorGpType. The availability map is built separately, from the "monitorGroups" array of the
 * shared configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring
{
    /// <summary>
    /// Loads the V1 monitor plug-ins from the libraries of the Providers folder: the public, non-abstract
    /// <see cref="Provider"/> types that also implement <see cref="IMonitorGpType"/>. Their availability
    /// comes from the configured monitor groups ("monitorGroups": each group's "available" flag holds for
    /// the monitors it lists).
    /// </summary>
    public class MonitorsGroupV1Loader : DynamicTypeLoader<Provider>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorsGroupV1Loader));
        private static readonly IEventLog _eventLog = EventLogManager.GetEventLogWrapper(typeof(MonitorsGroupV1Loader));

        /// <summary>
        /// The monitors of the loaded plug-ins.
        /// </summary>
        public List<Monitor> LoadMonitors()
        {
            // A null list from an overridden LoadProviders yields no monitors. The cast holds
            // because LoadAssembliesFromDll keeps only types that implement both Provider and
            // IMonitorGpType.
            return (LoadProviders() ?? new List<Provider>())
                .Select(provider => new Monitor(provider, (IMonitorGpType)provider))
                .ToList();
        }

        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            List<Provider> monitors = new List<Provider>();
            try
            {
                foreach (Type type in GetAssemblyExportedTypes(fileName))
                {
                    // Interfaces count as abstract too, so they are skipped along with abstract
                    // classes, which Activator cannot create.
                    if (type.IsAbstract || !typeof(Provider).IsAssignableFrom(type) || !typeof(IMonitorGpType).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    try
                    {
                        // A public parameterless constructor is required; a type that lacks one or
                        // throws is logged and skipped, and the other types are still tried.
                        monitors.Add((Provider)Activator.CreateInstance(type));
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"Unable to create the monitor {type.FullName} :: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the library or its exported types cannot be loaded, for example a
                // non-.NET file; what was added before is still returned.
                string message = $"Failed loading monitors from file {fileName}: {ex}";
                LOG.Error(message);
                _eventLog.LogWindowsEventError(message, WindowsEventCodes.ModelLoadingException);
            }
            return monitors;
        }

        /// <summary>
        /// Lower-cased monitor name → the "available" flag of the (first) group that lists it.
        /// </summary>
        public override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            ConcurrentDictionary<string, bool> available = new ConcurrentDictionary<string, bool>();
            // With no "monitorGroups" array the map is empty; entries that are not objects are
            // ignored.
            JArray monitorGroups = _taConfig.Value.ReadObject<JArray>("monitorGroups");
            foreach (JObject monitorGroup in monitorGroups?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                // A missing or null "available" counts as false.
                bool groupAvailable = LinqFuncUtils.SelectJToken<bool>(monitorGroup, "available");
                // The key is matched without regard to case, so "Monitors" and "monitors" both
                // work.
                JToken monitors = monitorGroup.GetValue("Monitors", StringComparison.OrdinalIgnoreCase);
                foreach (JToken monitor in monitors?.Children() ?? Enumerable.Empty<JToken>())
                {
                    string name = monitor.ToString().Trim().ToLower();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // The first group to list a name wins: if group A (available true) and
                        // then group B (false) both list "cpu", "cpu" maps to true.
                        available.TryAdd(name, groupAvailable);
                    }
                }
            }
            return available;
        }
    }
}
