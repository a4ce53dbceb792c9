/*
 * Loads providers for an on-demand run: each concrete class deriving directly from Provider in an
 * assembly is built and kept if consent checks and the testing black/white lists allow it. Unlike
 * the scheduled loader it has no refresh, no frequency or region filtering, no skip list and no
 * extra HPApps provider, and it turns off history, dat-file and service-provider processing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers
{
    /// <summary>
    /// Holds no state of its own; settings come from TestingProperties and the base loader.
    /// </summary>
    public sealed class OnDemandProviderLoader : DynamicTypeLoader<Provider>, IProviderLoader
    {
        public OnDemandProviderLoader()
        {
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnDemandProviderLoader));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(OnDemandProviderLoader));

        public DirectoryInfo CollectedDataDir
        {
            get
            {
                var topLeveltelemetryDir = new DirectoryInfo(TouchpointAnalyticsClientConstants.CommonDataFolderPath + @"\JSON Files");
                if (!topLeveltelemetryDir.Exists)
                {
                    topLeveltelemetryDir.Create();
                }
                return topLeveltelemetryDir;
            }
        }

        public Boolean CanWriteInStateFile => true;

        /// <summary>
        /// Never null; a missing testing list becomes an empty one.
        /// </summary>
        private List<string> Whitelist => TestingProperties.Instance.ProviderWhitelist ?? new List<string>();

        private List<string> Blacklist => TestingProperties.Instance.ProviderBlacklist ?? new List<string>();

        public Boolean AppendServiceProviders => false;

        public DataUploadChannelType DataUploadChannelType => DataUploadChannelType.SQLITE;
        
        public bool ProcessHistoryFile => false;
        
        public bool ProcessDatFile => false;

        /// <summary>
        /// Builds a map from lowercased provider name to its "available" flag; a null entry counts
        /// as false and names that differ only in case share one key.
        /// </summary>
        public override sealed ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            var providers = new ConcurrentDictionary<string, bool>();
            var taConfigValue = _taConfig.Value.ReadObject("providers");

            if (taConfigValue != null)
            {
                foreach (var provider in JObject.FromObject(taConfigValue))
                {
                    var providerName = provider.Key?.ToLower();

                    if (!string.IsNullOrWhiteSpace(providerName))
                    {
                        var jItem = provider.Value;
                        var available = jItem != null && jItem.SelectJToken<bool>("available");
                        providers[providerName] = available;
                    }
                }
            }

            return providers;
        }

        /// <summary>
        /// Each type is handled on its own, so a failing constructor or consent check drops only
        /// that type.
        /// </summary>
        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            var collector = new List<Provider>();
            try
            {
                foreach (var type in GetAssemblyExportedTypes(fileName))
                {
                    // Abstract types are skipped; interfaces carry the Abstract flag too, so they
                    // are skipped as well.
                    if ((type.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract)
                    {
                        try
                        {
                            // Only direct subclasses of Provider pass; a class deriving from
                            // another Provider subclass is skipped.
                            if (type.BaseType != typeof(Provider))
                            {
                                continue;
                            }

                            // Constructor failures fall into the catch below, which logs them and
                            // drops that type.
                            var provider = Activator.CreateInstance(type) as IXVEVO.TouchpointAnalyticsClient.Commons.Provider;

                            if (provider != null)
                            {
                                StringBuilder strBuilder;
                                var dataCollector = new ProviderDataCollector(provider.Name, new DataClassKey(provider.DataClassKey));
                                // The same consent and availability check as the scheduled loader,
                                // run before the testing lists.
                                var getProviderAllowedToCollectData = ProviderFilterFuncUtils.GetProviderAllowedToCollectData(dataCollector, LoadProvidersAvailFlags.Value, DeployerConsent, DeviceEnrolledLazyInit.Value, NonTechpulseDisableDCKey.Value, ShouldCollect.Value, Deployers.Value, out strBuilder);
                                LOG.Debug(Convert.ToString(strBuilder));
                                LOG.Debug(string.Format("Load [{0}] Data Collection..?? :: [{1}]", provider.Name, getProviderAllowedToCollectData));

                                if (!getProviderAllowedToCollectData)
                                {
                                    LOG.Debug("Skip [" + provider.Name + "]....!!");
                                    continue;
                                }

                                string tmpDataClassKey = provider.DataClassKey;
                                // The blacklist wins over the whitelist, matching DataClassKey
                                // with case-sensitive equality.
                                if (Blacklist != null && Blacklist.Count > 0 && Blacklist.Contains(tmpDataClassKey))
                                {
                                    continue;
                                }

                                // A non-empty whitelist keeps only listed keys; with an empty one
                                // every provider that passed the checks above is kept.
                                if (Whitelist != null && Whitelist.Count > 0)
                                {
                                    if (Whitelist.Contains(tmpDataClassKey))
                                    {
                                        provider.ResourceId = ProviderExtension.GetProviderResourceId(provider);
                                        collector.Add(provider);
                                    }
                                }
                                else
                                {
                                    provider.ResourceId = ProviderExtension.GetProviderResourceId(provider);
                                    collector.Add(provider);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LOG.Error(string.Format("Failed loading provider {0} from file {1}: {2}", type.FullName, fileName, e));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while listing types gives an empty list for this file and an event-log
                // error.
                var logString = string.Format("Failed loading types from file {0}: {1}", fileName, e.ToString());
                LOG.ErrorFormat(logString);
                _logManager.LogWindowsEventError(logString, WindowsEventCodes.TYPES_LOADING_FAILED);
            }
            return collector;
        }

        /// <summary>
        /// Returns the base result unchanged, using an empty list when the base returns null.
        /// </summary>
        protected override List<Provider> InternalLoadAssembly()
        {
            return base.InternalLoadAssembly() ?? new List<Provider>();
        }
    }
}
