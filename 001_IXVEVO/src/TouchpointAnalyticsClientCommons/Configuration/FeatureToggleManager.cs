using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The feature switches of the configuration ("featureToggles": name to true/false), taken each time the
    /// configuration changes.
    /// </summary>
    public sealed class FeatureToggleManager : ISubscriber<TaConfigurationFile>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FeatureToggleManager));
        private static readonly Lazy<FeatureToggleManager> _instance = new Lazy<FeatureToggleManager>(() => new FeatureToggleManager());
        private Dictionary<string, bool> _toggles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private FeatureToggleManager()
        {
        }

        public static FeatureToggleManager Instance => _instance.Value;

        /// <summary>
        /// Whether the feature <paramref name="name"/> is switched on; off when the configuration does not name it.
        /// </summary>
        public bool IsEnabled(string name) => _toggles.TryGetValue(name, out bool enabled) && enabled;

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            var toggles = (publisher as TaConfigurationFile)?.ReadObject<Dictionary<string, bool>>("featureToggles");
            _toggles = new Dictionary<string, bool>(toggles ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);
            LOG.Debug($"Feature toggles :: {_toggles.Count}");
        }
    }
}
