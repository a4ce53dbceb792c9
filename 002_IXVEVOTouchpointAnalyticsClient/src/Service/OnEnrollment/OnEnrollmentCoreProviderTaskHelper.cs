/*
 * Builds and queues the on-enrollment task that runs core data-class providers, turns what they
 * collect into JSON and stores it. CreateTasks keeps only the configured data classes that the
 * caching object lets run, then adds one non-critical task. When that task runs, it builds loader
 * arguments, loads the matching providers and collects each provider's data classes. It saves the
 * collection JSON through the loader and, depending on per-class settings, writes rows and an
 * execution record to SQLite. Errors are logged and swallowed at each level, so a failing provider
 * does not stop the ones after it.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.DataClassModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnEnrollment
{
    public class OnEnrollmentCoreProviderTaskHelper : IOnEnrollmentProviderTask
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentCoreProviderTaskHelper));
        /// <summary>
        /// Shared with callers through Caching. It is loaded in the constructor, so CreateTasks can
        /// consult CanRunProvider straight away.
        /// </summary>
        private readonly AbsOnEnrollmentCaching _caching;

        /// <summary>
        /// Initializes the onrequest core provider helper and will try to run the cached file of previous run.
        /// </summary>
        public OnEnrollmentCoreProviderTaskHelper(AbsOnEnrollmentCaching caching)
        {
            _caching = caching;
            // Runs before any CreateTasks call can reach the cache, so the run filter below works
            // on loaded state.
            _caching.LoadOrRefresh();
        }

        public AbsOnEnrollmentCaching Caching => _caching;

        /// <summary>
        /// Adds at most one task, and only to nonCriticalTasks; criticalTasks never gains entries
        /// here. A null list is replaced with a new one, and the caller sees the new list through
        /// ref.
        /// </summary>
        public void CreateTasks(
            OnEnrollmentConfig config
            , DirectoryInfo outputDataDir
            , ref List<CustomTask<OnEnrollmentCachingModel>> criticalTasks
            , ref List<CustomTask<OnEnrollmentCachingModel>> nonCriticalTasks
        )
        {
            nonCriticalTasks = nonCriticalTasks ?? new List<CustomTask<OnEnrollmentCachingModel>>();
            criticalTasks = criticalTasks ?? new List<CustomTask<OnEnrollmentCachingModel>>();
            try
            {
                var dcIds = new List<string>();
                // A null CoreProviders or DataClassesInfo becomes an empty list, which leads to
                // the early return and no task.
                var allDataclass = config.CoreProviders?.DataClassesInfo?.ToList() ?? new List<DataclassConfig>();
                if (!allDataclass.Any())
                {
                    LOG.Debug("No data class info available. Exiting CreateTasks method.");
                    return;
                }

                // Registers the configured providers with the cache before the per-class filtering
                // below.
                _caching.AppendNewProvider(config.CoreProviders.DataClassesInfo);

                // Ensure output directory exists
                if (!outputDataDir?.Exists ?? false)
                {
                    outputDataDir?.Create();
                }

                // Collect data class IDs from the data class info
                foreach (var providerInfo in allDataclass ??
                                            Enumerable.Empty<DataclassConfig>())

                {
                    // Null entries and entries with a blank key are never passed to the cache or
                    // queued.
                    if (providerInfo == null || string.IsNullOrWhiteSpace(providerInfo.DataClassKey))
                    {
                        LOG.Debug($"Skipping data class info: {providerInfo?.DataClassKey}");
                        continue;
                    }

                    // The cache decides per key whether the provider may run in this pass.
                    if (!Caching.CanRunProvider(providerInfo.DataClassKey))
                    {
                        LOG.Debug($"Provider '{providerInfo.DataClassKey}' cannot be run. Skipping.");
                        continue;
                    }

                    dcIds.Add(providerInfo.DataClassKey);
                }

                // When every class was skipped or refused, no task is queued at all.
                if ((dcIds?.Count ?? 0) <= 0)
                {
                    LOG.Debug("No data class IDs found. Exiting CreateTasks method.");
                    return;
                }

                //This is noncritical right now as here we are parsing the dataclass collected which will not have any implications
                nonCriticalTasks.Add(new CustomTask<OnEnrollmentCachingModel>(

                    () =>
                    {
                        try
                        {
                            // Mimics a command line that SplitArgs turns into a dictionary. For
                            // keys "a" and "b" and directory C:\out, the result is --dataClasses
                            // mapped to a, b and --directory mapped to C:\out, with the added
                            // quotes stripped.
                            string[] args = new string[]
                            {
                                "--dataClasses", $"\"{string.Join(", ", dcIds)}\"",
                                "--directory", $"\"{outputDataDir.FullName}\""
                            };

                            Dictionary<string, string> argumentDictionary = new Dictionary<string, string>(SplitArgs(args), StringComparer.OrdinalIgnoreCase);
                            // Configuration is read again when the task runs. dcIds and
                            // outputDataDir, however, were captured when CreateTasks was called.
                            OnEnrollmentConfig currentConfig = OnEnrollmentConfig.GetConfig();
                            OnEnrollmentProviderLoaderParser onEnrollmentProviderLoaderParser = new(currentConfig, argumentDictionary);
                            // The parser narrows the provider DLLs to the requested IDs; a null
                            // result is treated as none.
                            var providerLoader = new OnEnrollmentProviderLoader(onEnrollmentProviderLoaderParser, onEnrollmentProviderLoaderParser.GetRunnableDllNamesWithIdFiltering() ?? Enumerable.Empty<string>());
                            var providers = providerLoader.LoadProviders();
                            // A case-insensitive key lookup that later decides whether this class
                            // has any database settings.
                            var dictToLookLater = ConvertToDataClassConfigSet(currentConfig.CoreProviders.DataClassesInfo);
                            // These names are left out of the collection JSON only; the database
                            // objects keep every property.
                            var propertiesToSkip = new string[] { "event_id", "event_store_dt", "event_update_dt" };

                            OnRequestDataClassCollector dataClassCollector = null;

                            // Iterate through the providers
                            foreach (var provider in providers ?? Enumerable.Empty<Provider>())
                            {
                                try
                                {
                                    // A fresh collector per provider keeps one provider's values
                                    // from leaking into the next.
                                    dataClassCollector = new OnRequestDataClassCollector();
                                    // The provider's state file is ProviderStateFolder/<Name>.dat.
                                    provider.CollectNewDataClasses(new ProviderStateFile(new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, provider.Name + ".dat")), false), dataClassCollector);

                                    // Only values stored under the provider's own key are
                                    // processed; a provider that yields nothing is skipped.
                                    var currentDCValues = dataClassCollector[provider.DataClassKey];
                                    if (currentDCValues == null || !currentDCValues.Any())
                                    {
                                        continue;
                                    }
                                    // Produces two shapes of the same values: full JObjects for
                                    // the database and filtered tokens grouped by key for the
                                    // collection output.
                                    TransformFromDataClassCollection(provider, currentDCValues, out var jsonRepresentationForDatabase, out var jsonRepresentationForDataClassCollectionOnly, propertiesToSkip);

                                    if ((jsonRepresentationForDataClassCollectionOnly?.Count ?? 0) > 0)
                                    {
                                        // Collection JSON is saved whether or not the key appears
                                        // in the current configuration.
                                        providerLoader.SaveCollectedDataPerDataClassKey(provider.DataClassKey, jsonRepresentationForDataClassCollectionOnly);
                                    }
                                    // Database writes happen only for keys present in the current
                                    // configuration.
                                    if (dictToLookLater.TryGetValue(provider.DataClassKey, out var dcInputConfig))
                                    {
                                        if ((jsonRepresentationForDatabase?.Count ?? 0) > 0)
                                        {
                                            SaveToSQLite(dcInputConfig, provider.DataClassKey, jsonRepresentationForDatabase);
                                        }
                                        // The execution record is attempted even when no rows were
                                        // collected for the database.
                                        SaveExecutionResultInDB(dcInputConfig, provider);
                                    }
                                }
                                catch (Exception providerEx)
                                {
                                    // Logs and moves on to the next provider, so one failure does
                                    // not end the loop.
                                    LOG.Error($"Error processing provider '{provider?.DataClassKey}': {providerEx.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LOG.Error($"Error executing task: {ex.Message}");
                        }
                        // The task result is always null.
                        return null;
                    },
                    "Core-Provider", "", null, false));
            }
            catch (Exception ex)
            {
                LOG.Error($"Error in CreateTasks method: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes converted rows to the SQLite table mapped to the key. It stops quietly when
        /// saving is switched off, the result is empty or no table name resolves. The finally block
        /// pauses 50 ms after every call, including each early return.
        /// </summary>
        private void SaveToSQLite(DataclassConfig dcInfo, string dataclassKey, IEnumerable<JObject> result)
        {
            try
            {
                if (dcInfo is null || !dcInfo.SaveToSqlite)
                {
                    LOG.Warn($"Data class '{dcInfo?.DataClassKey ?? "Unknown"}' is either null or configured not to be saved to SQLite. Skipping database insertion.");
                    return;
                }

                if (!result.Any())
                {
                    LOG.Debug($"Result for '{dataclassKey}' is empty. Skipping.");
                    return;
                }

                // The boolean result is ignored; the blank-name check below covers a failed
                // lookup.
                DataTablesRetentionConfigManager.Instance.TryGetTableName(dataclassKey, out var tableName);
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    LOG.Warn($"Table name for '{dataclassKey}' is null or empty. Skipping.");
                    return;
                }

                // A failed insert is only reported in the log message below; the caller is not
                // told.
                bool dbOperationSucceeded = new SQLiteDataTable(tableName).AddEvents(result);

                LOG.Info($"Data for Core Provider with data class key '{dcInfo.DataClassKey}' successfully processed and saved to the database. Status: {(dbOperationSucceeded ? "Success" : "Failed")}");
            }
            catch (Exception ex)
            {
                LOG.Error($"Error processing file '{dcInfo.DataClassKey}.json': {ex.Message}");
            }
            finally
            {
                // Sleep for 50 milliseconds
                Thread.Sleep(TimeSpan.FromMilliseconds(50));
            }
        }

        /// <summary>
        /// Builds a case-insensitive map keyed by data class key. Null configs and blank keys are
        /// dropped, and a later duplicate key overwrites an earlier one. If iteration throws, the
        /// map built so far is returned.
        /// </summary>
        private ConcurrentDictionary<string, DataclassConfig> ConvertToDataClassConfigSet(IEnumerable<DataclassConfig> dataclassConfigs)
        {
            ConcurrentDictionary<string, DataclassConfig> set = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var config in dataclassConfigs ?? Enumerable.Empty<DataclassConfig>())
                {
                    if (config != null && !string.IsNullOrWhiteSpace(config.DataClassKey))
                    {
                        set[config.DataClassKey] = config;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error converting data class config set: {ex.Message}");
            }
            return set;
        }

        /// <summary>
        /// Transform dataclass to json representation
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="dcValues"></param>
        /// <param name="dcForDB"></param>
        /// <param name="collectedDataClassSet"></param>
        private void TransformFromDataClassCollection(
            Provider provider,
            IEnumerable<DataClass> dcValues,
            out List<JObject> dcForDB,
            out ConcurrentDictionary<string, List<JToken>> collectedDataClassSet,
            params string[] propertyToIgnore)
        {
            // Both outputs start empty, so callers get empty collections rather than null when
            // dcValues is null or every value fails.
            dcForDB = new List<JObject>();
            collectedDataClassSet = new ConcurrentDictionary<string, List<JToken>>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in
                dcValues ??
                         Enumerable.Empty<DataClass>()
                )
            {
                try
                {
                    // Separate try blocks mean a failure in one conversion does not stop the other
                    // for the same value.
                    dcForDB.Add(JObject.FromObject(value));
                }
                catch (Exception ex)
                {
                    LOG.Error($"Error while transforming DataClass to JObject for database: {ex.Message}");
                }

                try
                {
                    var jToken = DataClassUtils.GetJsonRepresentationFromDataClass(value, DataUploadChannelType.OnEnroll, propertyToIgnore);
                    // Tokens with no values are not added to the collection set.
                    if (jToken.HasValues)
                    {
                        // Uses a get-or-create list under the single provider key. For example,
                        // three values with content end up as one entry holding a list of three
                        // tokens.
                        if (!collectedDataClassSet.TryGetValue(provider.DataClassKey, out var currentValues))
                        {
                            currentValues = new List<JToken>();
                        }

                        currentValues.Add(jToken);
                        collectedDataClassSet[provider.DataClassKey] = currentValues;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error($"Error while collecting data class JSON representation: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Turns "--flag value" pairs into a case-insensitive dictionary. Tokens that do not start
        /// with "--" and are not read as values are ignored. Null or empty input gives an empty
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> SplitArgs(string[] args)
        {
            var mappedInputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if ((args?.Length ?? 0) <= 0)
                {
                    return mappedInputs;
                }

                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].StartsWith("--"))
                    {
                        // A flag at the end of the array gets an empty value.
                        var currentValue = args?.ElementAtOrDefault(i + 1) ?? string.Empty;
                        // The value has surrounding double quotes and then whitespace trimmed; if
                        // the next token is itself a flag, the value is the empty string.
                        mappedInputs[args[i]] = currentValue.StartsWith("--") ? string.Empty : currentValue.Trim('\"').Trim();
                        // Moves past the token that was read as this flag's value.
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while splitting arguments: {ex.Message}");
            }

            return mappedInputs;
        }

        /// <summary>
        /// Stores one execution record for a provider when the class config allows it. The
        /// provider's table name is resolved only as a precondition and is stored in the record's
        /// TableName field.
        /// </summary>
        private void SaveExecutionResultInDB(DataclassConfig dcInputConfig, Provider provider)
        {
            try
            {
                // A null config counts as not allowed.
                bool allowed = dcInputConfig?.SaveExecutionDetails ?? false;
                LOG.Debug($"{dcInputConfig.DataClassKey} :: allowed to save execution details in SQLite => {allowed}");
                if (!allowed)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(provider.DataClassKey))
                {
                    LOG.Debug($"Data class key for '{provider?.Name}' is null or empty. Skipping.");
                    return;
                }

                DataTablesRetentionConfigManager.Instance.TryGetTableName(provider.DataClassKey, out string provTableName);
                if (string.IsNullOrWhiteSpace(provTableName))
                {
                    LOG.Warn($"Table name for '{provider.DataClassKey}' is null or empty. Skipping.");
                    return;
                }

                var dataTable = new SQLiteDataTable(provTableName);
                // Local time is used, and the reason is fixed to "OnEnroll" for this path.
                var dataClassExecution = new DataClassExecution
                {
                    DataClassKey = dcInputConfig.DataClassKey,
                    ExecutionTime = DateTime.Now,
                    ExecutionReason = "OnEnroll",
                    Name = provider?.Name,
                    TableName = dataTable.TableName
                };

                // The record goes to the table obtained for the DataClassExecution type, not to
                // provTableName.
                var targetDataTable = typeof(DataClassExecution).GetSqliteDataTableAttribute();
                // A null target table makes isAdded false rather than throwing.
                bool isAdded = targetDataTable?.AddEvents(new IAbsDataModel[] { dataClassExecution }) == true;
                LOG.Debug($"{dcInputConfig?.SaveExecutionDetails} :: SQLite execution data saved {(isAdded ? "successfully" : "unsuccesfully")}");
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error in SaveExecutionResultInDB for '{dcInputConfig?.DataClassKey}'. Exception :: {ex.Message}");
            }
        }
    }
}
