using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// A string-to-string map (keys compared without case) kept as JSON in a file, so it outlives the
    /// process. All access holds the lock object given at construction.
    /// </summary>
    public class CachingBinManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CachingBinManager));
        private readonly FileInfo _file;
        private readonly object _syncObject;
        private Dictionary<string, string> _set = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CachingBinManager(FileInfo file, object syncObject)
        {
            _file = file;
            _syncObject = syncObject ?? new object();
        }

        /// <summary>
        /// Replaces the map with the file's content; an absent or unreadable file gives an empty map.
        /// </summary>
        public void LoadOrRefresh()
        {
            lock (_syncObject)
            {
                var set = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string content = FileSystemUtils.ReadLineWithPermission(_file, true, false);
                    var saved = string.IsNullOrWhiteSpace(content) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                    foreach (var item in saved ?? new Dictionary<string, string>())
                    {
                        set[item.Key] = item.Value;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to load {_file?.FullName} :: {ex.Message}");
                }
                _set = set;
            }
        }

        public void AddOrUpdate(string key, string value)
        {
            lock (_syncObject) _set[key] = value;
        }

        public bool TryGetValue(string key, out string value)
        {
            lock (_syncObject)
            {
                value = null;
                return key != null && _set.TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// Removes the key and saves the map when it was there.
        /// </summary>
        public bool TryRemove(string key, out string value)
        {
            lock (_syncObject)
            {
                value = null;
                if (key == null || !_set.TryGetValue(key, out value)) return false;
                _set.Remove(key);
                Save();
                return true;
            }
        }

        public bool Save()
        {
            lock (_syncObject)
            {
                return FileSystemUtils.WriteLine(_file, JsonConvert.SerializeObject(_set), false, true, false);
            }
        }
    }
}
