using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// Loads, from the given provider libraries, the core providers of the data classes the parser names, and
    /// saves what they collected: one data file per data class in the parser's directory, marked as collected
    /// in the core providers' enrollment cache so that it is uploaded and not collected again.
    /// </summary>
    public class OnEnrollmentProviderLoader : DynamicTypeLoader<Provider>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentProviderLoader));
        private readonly OnEnrollmentProviderLoaderParser _parser;
        private readonly List<string> _dllNames;

        public OnEnrollmentProviderLoader(OnEnrollmentProviderLoaderParser parser, IEnumerable<string> dllNames)
        {
            _parser = parser;
            _dllNames = (dllNames ?? Enumerable.Empty<string>()).ToList();
        }

        public override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            return new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        protected override List<Provider> InternalLoadAssembly()
        {
            var providers = new List<Provider>();
            foreach (string dllName in _dllNames)
            {
                providers.AddRange(LoadAssembliesFromDll(dllName) ?? new List<Provider>());
            }
            LOG.Info($"{providers.Count} provider(s) loaded for enrollment");
            return providers;
        }

        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            var providers = new List<Provider>();
            try
            {
                foreach (Type type in GetAssemblyExportedTypes(fileName)?.Where(_parser.IsProviderOfDataClasses) ?? Enumerable.Empty<Type>())
                {
                    try
                    {
                        providers.Add((Provider)Activator.CreateInstance(type));
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug($"Unable to create '{type.FullName}' :: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Failed loading types from file {fileName} :: {ex.Message}");
            }
            return providers;
        }

        /// <summary>
        /// Writes the records of the data class to its data file and marks the data class collected in the core
        /// providers' cache; false when nothing was written.
        /// </summary>
        public bool SaveCollectedDataPerDataClassKey(string dataClassKey, ConcurrentDictionary<string, List<JToken>> collectedData)
        {
            try
            {
                var records = collectedData != null && collectedData.TryGetValue(dataClassKey, out var values) ? values : null;
                var dataFile = OnEnrollmentDataFile.Write(_parser.OutputDirectory, dataClassKey, records);
                if (dataFile == null)
                {
                    LOG.Debug($"No data file written for '{dataClassKey}'");
                    return false;
                }

                bool critical = _parser.Config?.CoreProviders?.DataClassesInfo?
                    .FirstOrDefault(dc => string.Equals(dc?.DataClassKey, dataClassKey, StringComparison.OrdinalIgnoreCase))?.Critical ?? false;
                var caching = new OnEnrollmentCoreProviderCaching();
                lock (caching.OpsMutex)
                {
                    caching.LoadOrRefresh();
                    caching.Update(dataClassKey, new OnEnrollmentCachingModel { Status = true, Critical = critical, DataFile = dataFile });
                    caching.Save();
                }
                LOG.Info($"'{dataClassKey}' collected in '{dataFile.FullName}'");
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to save the data of '{dataClassKey}' :: {ex.Message}");
                return false;
            }
        }
    }
}
