using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The cache file of one kind of enrollment provider: per data class key, whether its data was collected
    /// and which file holds it. A data class runs until it has been collected once; its collected file is
    /// offered for upload while it exists. All instances of one kind share one lock.
    /// </summary>
    public abstract class AbsOnEnrollmentCaching
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AbsOnEnrollmentCaching));
        private static readonly ConcurrentDictionary<Type, object> Locks = new ConcurrentDictionary<Type, object>();

        private Dictionary<string, OnEnrollmentCachingModel> _cache =
            new Dictionary<string, OnEnrollmentCachingModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cache file, in the enrollment data folder.
        /// </summary>
        protected abstract FileInfo CacheFile { get; }

        public object OpsMutex => Locks.GetOrAdd(GetType(), _ => new object());

        public bool CacheFileExits()
        {
            CacheFile.Refresh();
            return CacheFile.Exists;
        }

        /// <summary>
        /// Reads the cache file again; a missing or unreadable file gives an empty cache.
        /// </summary>
        public void LoadOrRefresh()
        {
            lock (OpsMutex)
            {
                Dictionary<string, OnEnrollmentCachingModel> cache = null;
                try
                {
                    var content = CacheFile.ReadLineWithPermission(true, false);
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        cache = JsonConvert.DeserializeObject<Dictionary<string, OnEnrollmentCachingModel>>(content);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to read '{CacheFile.FullName}' :: {ex.Message}");
                }
                _cache = new Dictionary<string, OnEnrollmentCachingModel>(cache ?? new Dictionary<string, OnEnrollmentCachingModel>(), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Adds the data classes not in the cache yet, as not collected, and saves the cache.
        /// </summary>
        public void AppendNewProvider(IEnumerable<DataclassConfig> dataClasses)
        {
            lock (OpsMutex)
            {
                foreach (var dataClass in dataClasses ?? Enumerable.Empty<DataclassConfig>())
                {
                    if (string.IsNullOrWhiteSpace(dataClass?.DataClassKey) || _cache.ContainsKey(dataClass.DataClassKey))
                    {
                        continue;
                    }
                    _cache[dataClass.DataClassKey] = new OnEnrollmentCachingModel { Status = false, Critical = dataClass.Critical };
                }
                Save();
            }
        }

        /// <summary>
        /// True for a data class in the cache that has not been collected yet.
        /// </summary>
        public bool CanRunProvider(string dataClassKey)
        {
            lock (OpsMutex)
            {
                return dataClassKey != null && _cache.TryGetValue(dataClassKey, out var model) && model != null && !model.Status;
            }
        }

        /// <summary>
        /// The existing data files of the collected data classes that are (or are not) critical.
        /// </summary>
        public IEnumerable<FileInfo> GetCollectedDataFile(bool isCritical)
        {
            lock (OpsMutex)
            {
                return _cache.Values
                    .Where(model => model != null && model.Status && model.Critical == isCritical)
                    .Select(model => model.DataFile)
                    .Where(file => file != null && file.Exists)
                    .ToList();
            }
        }

        public void Update(string dataClassKey, OnEnrollmentCachingModel model)
        {
            lock (OpsMutex)
            {
                if (!string.IsNullOrWhiteSpace(dataClassKey))
                {
                    _cache[dataClassKey] = model;
                }
            }
        }

        public void Save()
        {
            lock (OpsMutex)
            {
                CacheFile.WriteLine(JsonConvert.SerializeObject(_cache), false, true, false);
                CacheFile.Refresh();
            }
        }
    }
}
