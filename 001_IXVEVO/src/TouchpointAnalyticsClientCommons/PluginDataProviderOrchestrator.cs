/*
 * On each configuration notification, reads the "pluginDataProviders" map and keeps the names
 * marked available in a case-insensitive set. IsAvailable answers from the set taken at the last
 * notification, and is false for every name until the first one arrives.
 */
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// Which plug-in data providers the configuration makes available ("pluginDataProviders": name to
    /// { "available": true/false }), taken each time the configuration changes.
    /// </summary>
    public sealed class PluginDataProviderOrchestrator : ISubscriber<TaConfigurationFile>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PluginDataProviderOrchestrator));
        private static readonly Lazy<PluginDataProviderOrchestrator> _instance = new Lazy<PluginDataProviderOrchestrator>(() => new PluginDataProviderOrchestrator());
        private HashSet<string> _available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private PluginDataProviderOrchestrator()
        {
        }

        public static PluginDataProviderOrchestrator Instance => _instance.Value;

        /// <summary>
        /// Whether the plug-in data provider <paramref name="name"/> may run.
        /// </summary>
        public bool IsAvailable(string name) => _available.Contains(name);

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            // A publisher that is not a TaConfigurationFile, or a file without this section, gives
            // null and so an empty set, which makes every plug-in provider unavailable.
            var providers = (publisher as TaConfigurationFile)?.ReadObject<Dictionary<string, PluginDataProviderSetting>>("pluginDataProviders");
            var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, PluginDataProviderSetting> provider in providers ?? new Dictionary<string, PluginDataProviderSetting>())
            {
                // A null setting or "available": false leaves the name out.
                if (provider.Value?.Available == true) available.Add(provider.Key);
            }
            // The new set is built aside and swapped in with one reference assignment, so a reader
            // sees either the old set or the whole new one.
            _available = available;
            LOG.Debug($"Plug-in data providers available :: {string.Join(", ", available)}");
        }

        private class PluginDataProviderSetting
        {
            public bool Available { get; set; }
        }
    }
}
