/*
 * Loads only the providers that both derive from Provider and implement
 * IOnChangeTriggerDataCollection, and whose data class key is among the keys given at
 * construction, then keeps each one that ProviderFilterFuncUtils allows. The constructor fixes the
 * key set, LoadProviders opens no library when that set is empty, and LoadAssembliesFromDll
 * filters each library's types using the availability, consent and enrollment values the loader
 * inherits. GetProvidersAvailableValue reads availability from the "providers" configuration
 * section. Failures are logged as warnings and drop only the affected type or library.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// Loads the on-change providers (providers that are <see cref="IOnChangeTriggerDataCollection"/>) of the
    /// given data classes from the provider libraries, keeping those the collection rule allows.
    /// </summary>
    public class OnChangeTriggerMonitorLoader : DynamicTypeLoader<Provider>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnChangeTriggerMonitorLoader));
        /// <summary>
        /// Keys are compared without case, so a provider key "Foo" matches a requested "foo".
        /// </summary>
        private readonly HashSet<string> _dataClassKeys;

        public OnChangeTriggerMonitorLoader(IEnumerable<string> dataClassKeys)
        {
            // Blank keys are dropped, and a null list gives an empty set, so LoadProviders then
            // returns an empty list.
            _dataClassKeys = new HashSet<string>((dataClassKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)),
                StringComparer.OrdinalIgnoreCase);
        }

        public override List<Provider> LoadProviders()
        {
            // nothing asked for: the libraries are not opened
            return _dataClassKeys.Count == 0 ? new List<Provider>() : base.LoadProviders();
        }

        /// <summary>
        /// Availability of each provider by lower-cased name: "providers.&lt;name&gt;.available".
        /// </summary>
        public override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            // A new dictionary is built on each call; it stays empty when the "providers" section
            // is missing or is not a JSON object.
            var available = new ConcurrentDictionary<string, bool>();
            if (_taConfig.Value.ReadObject("providers") is JObject providers)
            {
                foreach (var provider in providers)
                {
                    if (string.IsNullOrWhiteSpace(provider.Key)) continue;
                    // Names are lower-cased, so entries that differ only in case collapse and the
                    // later one in the section wins; a null value counts as unavailable.
                    available[provider.Key.ToLower()] = provider.Value != null && provider.Value.SelectJToken<bool>("available");
                }
            }
            return available;
        }

        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            var providers = new List<Provider>();
            try
            {
                // Only concrete types that are both providers and on-change collections are
                // considered, so regular providers in the same library are ignored here.
                foreach (Type type in GetAssemblyExportedTypes(fileName).Where(t => typeof(Provider).IsAssignableFrom(t)
                    && typeof(IOnChangeTriggerDataCollection).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                {
                    try
                    {
                        // Each such type is constructed before its key is checked, because the key
                        // is known only from the instance; a constructor that throws skips only
                        // this type.
                        var provider = (Provider)Activator.CreateInstance(type);
                        // A null key becomes empty, which never matches, because blank keys were
                        // removed from the set.
                        if (!_dataClassKeys.Contains(provider.DataClassKey ?? string.Empty)) continue;

                        var dataCollector = new ProviderDataCollector(provider.Name, new DataClassKey(provider.DataClassKey));
                        // reasons gathers why the rule decided as it did; it is only logged, at
                        // debug level.
                        bool allowed = ProviderFilterFuncUtils.GetProviderAllowedToCollectData(dataCollector, LoadProvidersAvailFlags.Value,
                            DeployerConsent, DeviceEnrolledLazyInit.Value, NonTechpulseDisableDCKey.Value, ShouldCollect.Value, Deployers.Value,
                            out StringBuilder reasons);
                        LOG.Debug($"{reasons} on-change collection allowed :: {allowed}");
                        if (allowed) providers.Add(provider);
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"Unable to load the provider {type.FullName} :: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // When reading the library's types fails, the failure is logged and any providers
                // added before it are still returned.
                LOG.Warn($"Unable to load the providers of {fileName} :: {ex.Message}");
            }
            return providers;
        }
    }
}
