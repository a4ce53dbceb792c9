using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// The hashes of the files the client writes, kept encrypted in the data folder, so that a file changed
    /// by someone else is found out.
    /// </summary>
    public class HashStore
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HashStore));
        private static readonly Lazy<HashStore> _instance = new Lazy<HashStore>(() => new HashStore());
        private readonly Dictionary<string, string> _hashes;

        public enum HashMatchingResult
        {
            Matches,
            DoesNotExistInHash,
            DoesntMatch
        }

        public static HashStore Instance => _instance.Value;

        /// <summary>
        /// True once a file was found changed behind the client's back; the store is then not saved.
        /// </summary>
        public bool EvilAfoot { get; private set; }

        private HashStore()
        {
            _hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(TouchpointAnalyticsClientConstants.HashStoreFilePath))
                {
                    string json = CryptoUtils.DecryptString(File.ReadAllText(TouchpointAnalyticsClientConstants.HashStoreFilePath));
                    _hashes = new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(json), StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Hash store unreadable, starting a new one :: {ex.Message}");
                EvilAfoot = true;
            }
        }

        public HashMatchingResult Validate(string filePath)
        {
            string fullPath = Path.GetFullPath(filePath);
            lock (_hashes)
            {
                if (!_hashes.TryGetValue(fullPath, out string expected) || !File.Exists(fullPath))
                {
                    return HashMatchingResult.DoesNotExistInHash;
                }
                if (expected != CryptoUtils.HashFile(fullPath))
                {
                    EvilAfoot = true;
                    return HashMatchingResult.DoesntMatch;
                }
                return HashMatchingResult.Matches;
            }
        }

        /// <summary>
        /// Records the current content of a file the client has written.
        /// </summary>
        public void Update(string filePath)
        {
            string fullPath = Path.GetFullPath(filePath);
            lock (_hashes)
            {
                if (File.Exists(fullPath)) _hashes[fullPath] = CryptoUtils.HashFile(fullPath);
                else _hashes.Remove(fullPath);
            }
        }

        // Called by reflection from the Core's exit path. Once the data folder is gone (--uninstall deleted
        // it) there is nothing left to keep hashes of, and the folder is not made again.
        internal void Save()
        {
            lock (_hashes)
            {
                if (!Directory.Exists(Path.GetDirectoryName(TouchpointAnalyticsClientConstants.HashStoreFilePath))) return;
                File.WriteAllText(TouchpointAnalyticsClientConstants.HashStoreFilePath, CryptoUtils.EncryptString(JsonConvert.SerializeObject(_hashes)));
            }
        }
    }
}
