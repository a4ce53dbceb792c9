using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Helper
{
    /// <summary>
    /// Loads the V2 monitor plug-ins (<see cref="IMonitor"/> classes with a public parameterless
    /// constructor) and reads their availability from the "monitorGroupV2" configuration.
    /// </summary>
    public class MonitorV2Loader : DynamicTypeLoader<IMonitor>
    {
        private const string ConfigTag = "monitorGroupV2";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorV2Loader));

        private List<IMonitor> _monitors = new List<IMonitor>();

        /// <summary>
        /// The monitors of the last <see cref="LoadProviders"/>.
        /// </summary>
        public IReadOnlyList<IMonitor> Monitors => _monitors;

        public override List<IMonitor> LoadProviders()
        {
            _monitors = InternalLoadAssembly() ?? new List<IMonitor>();
            return _monitors;
        }

        /// <summary>
        /// Lower-cased monitor name -> the "available" flag of the configured group listing the
        /// monitor's class ID (false when the group has none); with several groups the last wins.
        /// </summary>
        public override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            var idValues = new ConcurrentDictionary<string, bool>();
            var groups = _taConfig.Value.ReadObject<JArray>(ConfigTag) ?? new JArray();
            foreach (var group in groups.OfType<JObject>())
            {
                var available = group.SelectJToken<bool>("available");
                var classIds = group.SelectJToken<List<string>>("monitors") ?? new List<string>();
                foreach (var monitor in _monitors.Where(m => classIds.Contains(MonitorGroup.ClassIdOf(m))))
                {
                    idValues[monitor.Name.ToLower().Trim()] = available;
                }
            }
            return idValues;
        }

        protected override List<IMonitor> LoadAssembliesFromDll(string fileName)
        {
            var monitors = new List<IMonitor>();
            IEnumerable<Type> types;
            try
            {
                types = GetAssemblyExportedTypes(fileName) ?? Enumerable.Empty<Type>();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to load the types of {fileName} :: {ex.Message}");
                return monitors;
            }
            foreach (var type in types)
            {
                if (type.IsAbstract || type.IsInterface || !typeof(IMonitor).IsAssignableFrom(type))
                {
                    continue;
                }
                try
                {
                    monitors.Add((IMonitor)Activator.CreateInstance(type));
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to create the monitor {type.FullName} of {fileName} :: {ex.Message}");
                }
            }
            return monitors;
        }
    }
}
