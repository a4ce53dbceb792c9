/*
 * Loads, filters and refreshes the data-collection providers for a scheduled run, storing results
 * through SQLite. InternalLoadAssembly asks the base loader for providers, refreshes those whose
 * refresh interval has passed, then drops providers by country and platform rules, by a missing
 * config entry, or because their run frequency has not elapsed. LoadAssembliesFromDll builds each
 * concrete Provider type from an assembly and keeps it only if consent checks, the testing
 * black/white lists and the constructor skip list allow it. Refresh and filtering share one
 * LastExecutionUtils instance, and each filtered run bumps a counter kept in the status file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers
{
    /// <summary>
    /// Turns on history-file, dat-file and service-provider processing, and accepts every provider
    /// for SQLite storage.
    /// </summary>
    public sealed class CoreProviderLoader : DynamicTypeLoader<Provider>, IProviderLoader, IProviderSQLiteStorage
    {
        private const string _className = nameof(CoreProviderLoader);
        /// <summary>
        /// DataClassKeys to leave out; compared case-insensitively, and ignored whenever the
        /// testing whitelist is non-empty.
        /// </summary>
        private readonly HashSet<string> _providerToSkip;
        /// <summary>
        /// Last-run records shared by RefreshProviders and FilterProviders; both save through it,
        /// so refreshes and runs end up in the same store.
        /// </summary>
        private readonly LastExecutionUtils _lastExecutions = new LastExecutionUtils();

        public CoreProviderLoader(IEnumerable<string> dcToSkip)
        {
            // A null argument gives an empty set, so the Contains check in LoadAssembliesFromDll
            // needs no null guard.
            _providerToSkip = new HashSet<string>(dcToSkip ?? new string[] { }, StringComparer.OrdinalIgnoreCase);
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(CoreProviderLoader));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(CoreProviderLoader));

        public DirectoryInfo CollectedDataDir
        {
            get
            {
                var topLeveltelemetryDir = new DirectoryInfo(TouchpointAnalyticsClientConstants.CommonDataFolderPath + @"\JSON Files");
                // The folder is created on first use, so callers always get a directory that
                // exists.
                if (!topLeveltelemetryDir.Exists)
                {
                    topLeveltelemetryDir.Create();
                }
                return topLeveltelemetryDir;
            }
        }

        public Boolean CanWriteInStateFile => true;

        /// <summary>
        /// Never null: a missing testing list becomes an empty one, and each access reads
        /// TestingProperties again.
        /// </summary>
        private List<string> Whitelist => TestingProperties.Instance.ProviderWhitelist ?? new List<string>();

        private List<string> Blacklist => TestingProperties.Instance.ProviderBlacklist ?? new List<string>();

        public Boolean ProcessHistoryFile => true;

        public Boolean AppendServiceProviders => true;
        
        public DataUploadChannelType DataUploadChannelType => DataUploadChannelType.SQLITE;
        
        public bool ProcessDatFile => true;

        /// <summary>
        /// Refresh runs before filtering, so a provider can be refreshed even when this run then
        /// filters it out.
        /// </summary>
        protected override List<Provider> InternalLoadAssembly()
        {
            OwnerShipUtils.UpdateBlackListedProviderInfo(default(BlackListedPrivacyProviderHelper));
            var providers = base.InternalLoadAssembly() ?? new List<Provider>();
            if (providers != null && providers.Count > 0)
            {
                // Skipped when the base loader found nothing; the HPApps provider below is still
                // added in that case.
                RefreshProviders(providers);
                FilterProviders(providers);
            }

            // Added after filtering, so this provider passes no frequency, country or platform
            // check and no consent or list check.
            var hpAppProvider = AppendHPAppsProvider();
            if (hpAppProvider != null)
            {
                providers.Add(hpAppProvider);
            }

            return providers;
        }

        /// <summary>
        /// Returns null instead of throwing when the HPAppsProvider constructor fails, so loading
        /// goes on without it.
        /// </summary>
        private HPAppsProvider AppendHPAppsProvider()
        {
            HPAppsProvider HPAppProvider = null;
            try
            {
                HPAppProvider = new HPAppsProvider();
            }
            catch (Exception exception)
            {
                LOG.Warn(string.Format("Error while getting External-APP info.\nException : {0}", exception));
            }
            return HPAppProvider;
        }

        private void RefreshProviders(List<Provider> providers)
        {
            var strBuilder = new StringBuilder();
            try
            {
                // Refreshing is off unless the testing properties turn it on.
                if (TestingProperties.Instance.ProviderRefreshEnabled)
                {
                    foreach (var provider in providers ?? Enumerable.Empty<Provider>())
                    {
                        try
                        {
                            // Providers with no refreshFrequency entry in the configuration are
                            // never refreshed.
                            var refreshFrequency = TaConfigurationFile.Instance.ReadString($"providers.{provider.Name}.refreshFrequency");

                            if (string.IsNullOrEmpty(refreshFrequency))
                            {
                                continue;
                            }

                            // RefreshState is called only once the last refresh is older than the
                            // configured interval.
                            var execute = _lastExecutions.ShouldRefresh(provider.Name, refreshFrequency);

                            if (!execute)
                            {
                                continue;
                            }

                            provider.RefreshState();

                            // Records the refresh only after RefreshState returns; a throwing
                            // refresh leaves no record, so it is tried again next load.
                            _lastExecutions.FinishedProviderRefresh(provider);
                        }
                        catch (Exception ex)
                        {
                            // A failure in one provider is logged and gathered here, and the loop
                            // goes on with the next provider.
                            var message = "Error while Refresh '" + provider?.Name+ "provider'." + "Error : " + ex.Message;

                            strBuilder.Append(message);
                            strBuilder.AppendLine();

                            LOG.Info(message);
                        }
                    }

                    // Writes the records only when at least one provider was refreshed.
                    if (_lastExecutions.NrProvidersImpacted > 0)
                    {
                        _lastExecutions.SaveExecutedProviders();
                    }
                }
            }
            catch (Exception e)
            {
                var logString = "Error while CoreProviderLoader::RefreshProviders." + "Error : " + e.Message;

                if (!string.IsNullOrEmpty(logString))
                {
                    strBuilder.AppendLine();
                    strBuilder.Append(logString);
                }

                // The per-provider messages gathered in the loop reach the event viewer only
                // through this outer catch, together with the outer error.
                LogErrorInEventViewer(Convert.ToString(strBuilder), WindowsEventCodes.PROVIDER_REGISTRY_FLAGS_FAILED);
                LOG.Info(logString);
            }
        }

        private void FilterProviders(List<Provider> providers)
        {
            try
            {
                // Frequency filtering is off unless the testing properties turn it on; otherwise
                // every loaded provider stays.
                if (TestingProperties.Instance.ProviderFrequencyFilteringEnabled)
                {
                    // Also adds one to the stored run counter, even though the value is used here
                    // only for the log line.
                    var executionCount = ReadAndUpdateExecutionCount();

                    LOG.InfoFormat("Execution #{0}, checking which providers to skip...", executionCount);

                    var providerConfigurations = TaConfigurationFile.Instance
                        .ReadString("providers.generalConfiguration.configurationString");

                    var countryCode = GeoHelper.GetCountryCode();

                    // The baseboard product name from WMI serves as the platform code matched by
                    // the platform rules.
                    var platformCode = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BaseBoard", "Product");

                    foreach (var providerToBeRemoved in GetProvidersToBeRemoved(providerConfigurations, countryCode, platformCode) ?? Enumerable.Empty<string>())
                    {
                        if (!string.IsNullOrEmpty(providerToBeRemoved))
                        {
                            // Name matching here is exact and case-sensitive.
                            providers.RemoveAll(provider => provider.Name.Equals(providerToBeRemoved));
                        }
                    }

                    // This predicate also records runs as a side effect: a provider that runs is
                    // stamped now, and a skipped one keeps its earlier timestamp.
                    providers.RemoveAll(
                        provider =>
                        {
                            var maybeFrequency = TaConfigurationFile.Instance.ReadString($"providers.{provider.Name}.frequency");

                            // Providers with no frequency entry are dropped and a warning goes to
                            // the event log.
                            if (string.IsNullOrEmpty(maybeFrequency))
                            {

                                var tmpMsg = $"Provider {provider.Name} not present in the configuration file, skipping...";
                                LOG.Info(tmpMsg);
                                EventLogUtils.WriteEntryInEvents(tmpMsg, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.OTHER_ERROR);

                                return true;
                            }

                            var shouldExecute = _lastExecutions.ShouldExecute(provider.Name, maybeFrequency);

                            if (shouldExecute)
                            {
                                _lastExecutions.FinishedProviderRun(provider);
                            }
                            else
                            {
                                // A skipped provider is stamped again with its old time, so its
                                // record survives the save below.
                                var lastExecution = _lastExecutions.LastExecutionFromProvider(provider.Name);
                                if (lastExecution.HasValue && lastExecution.HasValue)
                                {
                                    _lastExecutions.FinishedProviderRun(provider, lastExecution.Value);
                                }
                            }

                            // True removes the provider, so only providers due to run stay in the
                            // list.
                            return !shouldExecute;
                        });

                    // Unlike RefreshProviders, this saves even when nothing ran.
                    _lastExecutions.SaveExecutedProviders();
                }
            }
            catch (Exception e)
            {
                // Any exception ends filtering; providers already removed stay removed and the
                // rest are kept.
                var message = "Error while CoreProviderLoader::FilterProviders." + "Error : " + e.Message;
                LogErrorInEventViewer(message, WindowsEventCodes.PROVIDER_LOAD_FAILED);
                LOG.Info(message);
            }
        }

        /// <summary>
        /// Reads the run counter from the status file, adds one, writes it back and returns it. For
        /// example, a file holding "41" gives 42, and a missing, empty or unreadable file gives 1.
        /// </summary>
        private int ReadAndUpdateExecutionCount()
        {
            var count = 0;

            var statusFile = new FileInfo(TouchpointAnalyticsClientConstants.StatusFilePath);

            try
            {
                if (statusFile.Exists)
                {
                    var line = FileSystemUtils.ReadLineWithPermission(statusFile);

                    if (!string.IsNullOrEmpty(line) || !string.IsNullOrWhiteSpace(line))
                    {
                        if (int.TryParse(line, out count))
                        {
                            // Negative values and int.MaxValue reset to 0, so the increment below
                            // cannot overflow.
                            if (count >= int.MaxValue || count < 0)
                            {
                                count = 0;
                            }
                        }
                        else
                        {
                            count = 0;
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                
                LOG.Warn("IOException in file '" + statusFile?.FullName + "'.\nException : " + ex.Message);
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception in file '" + statusFile?.FullName + "'.\nException : " + ex.Message);
            }
            finally
            {
                // Runs even after an IO error, so the counter is always written; an exception
                // thrown here goes to the caller's catch.
                FileVersioning.Instance.AppendString(statusFile, Convert.ToString(++count));
            }

            return count;
        }

        private void LogErrorInEventViewer(string message, WindowsEventCodes eventCodes)
        {
            // Entries are written with Information type even for errors.
            EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Information, eventCodes, _className, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
        }

        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            var collector = new List<Provider>();
            try
            {
                // Takes concrete Provider types, subclasses included; a null type list is treated
                // as empty.
                foreach (var type in GetAssemblyExportedTypes(fileName)?.Where(t =>
                    typeof(Provider).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && !t.IsEnum)
                 ?? Enumerable.Empty<Type>())
                {
                    try
                    {
                        // Types without a public parameterless constructor throw; the catch below
                        // logs them and drops that type.
                        Provider provider = (Provider) Activator.CreateInstance(type);

                        StringBuilder strBuilder;
                        var dataCollector = new ProviderDataCollector(provider.Name, new DataClassKey(provider.DataClassKey));
                        // Consent, enrolment, availability flags and deployer settings decide
                        // first; the black/white lists and the skip list come after.
                        var getProviderAllowedToCollectData = ProviderFilterFuncUtils.GetProviderAllowedToCollectData(dataCollector, LoadProvidersAvailFlags.Value, DeployerConsent, DeviceEnrolledLazyInit.Value, NonTechpulseDisableDCKey.Value, ShouldCollect.Value, Deployers.Value, out strBuilder);
                        LOG.Debug(Convert.ToString(strBuilder));
                        LOG.Debug(string.Format("Load [{0}] Data Collection..?? :: [{1}]", provider.Name, getProviderAllowedToCollectData));

                        if (!getProviderAllowedToCollectData)
                        {
                            LOG.Debug("Skip [" + provider.Name + "]....!!");
                            continue;
                        }

                        string tmpDataClassKey = provider.DataClassKey;
                        // The blacklist wins over the whitelist; both match DataClassKey with
                        // case-sensitive equality.
                        if (Blacklist != null && Blacklist.Contains(tmpDataClassKey))
                        {
                            continue;
                        }

                        // A non-empty whitelist keeps only listed keys and turns off the
                        // constructor skip list.
                        if (Whitelist != null && Whitelist.Count > 0)
                        {
                            if (Whitelist.Contains(tmpDataClassKey))
                            {
                                // ResourceId is set just before a provider is accepted, so
                                // rejected providers never get one.
                                provider.ResourceId = ProviderExtension.GetProviderResourceId(provider);
                                collector.Add(provider);
                            }
                        }
                        else
                        {
                            //Based on the _providerToSkip list passed in the Ctor will decide whether to skip the dc or not.

                            if (_providerToSkip?.Contains(tmpDataClassKey) ?? false)
                            {
                                LOG.Debug("["+ provider.Name+"]["+ tmpDataClassKey + "] is skip to collect data");
                                continue;
                            }

                            provider.ResourceId = ProviderExtension.GetProviderResourceId(provider);
                            collector.Add(provider);
                        }
                    }
                    catch (Exception e)
                    {
                        // One bad type is logged and skipped; the other types in the file still
                        // load.
                        LOG.Error(string.Format("Failed loading provider {0} from file {1}: {2}", type.FullName, fileName, e));
                    }
                }
            }
            catch (Exception e)
            {
                // Failing to list the assembly's types gives an empty list for this file and an
                // event-log error.
                var logString = string.Format("Failed loading types from file {0}: {1}", fileName, e.ToString());
                LOG.ErrorFormat(logString);
                _logManager.LogWindowsEventError(logString, WindowsEventCodes.TYPES_LOADING_FAILED);
            }
            return collector;
        }

        public override sealed ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            var providers = new ConcurrentDictionary<string, bool>();
            // Builds a map from lowercased provider name to its "available" flag; an empty map
            // when the "providers" section is missing.
            var taConfigValue = _taConfig.Value.ReadObject("providers");

            if (taConfigValue != null)
            {
                foreach (var provider in JObject.FromObject(taConfigValue))
                {
                    // Names are lowercased, so entries that differ only in case end up in one key
                    // and the last one read wins.
                    var providerName = provider.Key?.ToLower();

                    if (!string.IsNullOrWhiteSpace(providerName))
                    {
                        var jItem = provider.Value;
                        // A null entry counts as unavailable.
                        var available = jItem != null && jItem.SelectJToken<bool>("available");
                        providers[providerName] = available;
                    }
                }
            }

            return providers;
        }

        /// <summary>
        /// A provider is removed when it has country rules and none matches, or platform rules and
        /// none matches; a provider with neither kind of rule is kept. For example, country rules
        /// for US only and countryCode DE remove it.
        /// </summary>
        public List<string> GetProvidersToBeRemoved(string providerConfigurationsJson, string countryCode, string platform)
        {
            var providersToBeRemoved = new List<string>();
            var providerConfigurationParser = new ProviderConfigurationParser();

            foreach (var providerConfiguration in providerConfigurationParser.Parse(providerConfigurationsJson))
            {
                LOG.Debug($"Provider configuration found:\n{providerConfiguration}");

                if (providerConfiguration.Configurations.TryGetValue(ProviderConfiguration.CONFIGURATION_COUNTRY, out var countryConfigs))
                {
                    // Check if the ProviderConfiguration has any rules that match the unit's country
                    if (!countryConfigs.Exists(rule => rule.Matches(countryCode)))
                    {
                        LOG.InfoFormat(
                            "Removing provider {0} due to country rules existing, but there's no rule that matches the unit's country {1}",
                            providerConfiguration.ProviderName, countryCode);
                        providersToBeRemoved.Add(providerConfiguration.ProviderName);
                        // Skips the platform check, so a provider is not added twice for one
                        // configuration.
                        continue;
                    }
                }

                if (providerConfiguration.Configurations.TryGetValue(ProviderConfiguration.CONFIGURATION_PLATFORM, out var platformConfigs))
                {
                    // Check if the ProviderConfiguration has any rules that match the unit's platform
                    if (!platformConfigs.Exists(rule => rule.Matches(platform)))
                    {
                        LOG.InfoFormat(
                            "Removing provider {0} due to platform rules existing, but there's no rule that matches the unit's platform {1}",
                            providerConfiguration.ProviderName, platform);
                        providersToBeRemoved.Add(providerConfiguration.ProviderName);
                    }
                }
            }

            return providersToBeRemoved;
        }

        /// <summary>
        /// Every provider may save to SQLite; the execution-details check below does the same.
        /// </summary>
        public bool CanSaveToSQLite(Provider provider)
        {
            return true;
        }

        public bool CanSaveExecutionDetailsToSQLite(Provider provider)
        {
            return true;
        }
    }
}
