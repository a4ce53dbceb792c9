/*
 * Holds test-run switches and overrides that are loaded once per process from a JSON file.
 * Instance loads on first access, so later edits to the file are not seen. Properties that the
 * JSON omits keep their initializers: false or null, except the two provider switches, which stay
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Settings for test runs, read from TestingProperties.json in the data folder; without the file every
    /// setting keeps its production default.
    /// </summary>
    public class TestingProperties
    {
        /// <summary>
        /// The file is read only when Instance is first used.
        /// </summary>
        private static readonly Lazy<TestingProperties> _instance = new Lazy<TestingProperties>(Load);

        public static TestingProperties Instance => _instance.Value;

        /// <summary>
        /// Recomputed from the common data folder on every access.
        /// </summary>
        public static string FilePath => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TestingProperties.json");

        public bool TestMode { get; set; }
        public bool TestEnableCoreCriticalCrash { get; set; }
        public bool TestEnableServiceCriticalCrash { get; set; }
        public bool TestEnableMonitorTesting { get; set; }
        public bool TestInternalAppCommunicationserverTestEnable { get; set; }
        /// <summary>
        /// Nullable, so a file that omits these leaves them null rather than zero.
        /// </summary>
        public int? MaxJsonSize { get; set; }
        public bool JsonRetention { get; set; }
        public int? MaxConcurrentThreads { get; set; }
        public List<string> ProviderWhitelist { get; set; }
        public List<string> ProviderBlacklist { get; set; }
        /// <summary>
        /// Default true, so with no file at all provider refresh and frequency filtering stay on.
        /// </summary>
        public bool ProviderRefreshEnabled { get; set; } = true;
        public bool ProviderFrequencyFilteringEnabled { get; set; } = true;

        private static TestingProperties Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file containing just "null" deserializes to null, which is replaced by a
                    // default object.
                    return JsonConvert.DeserializeObject<TestingProperties>(File.ReadAllText(FilePath)) ?? new TestingProperties();
                }
            }
            catch (Exception)
            {
                // An unreadable file leaves the production defaults.
            }
            // Reached when the file is absent or when reading or parsing threw.
            return new TestingProperties();
        }
    }
}
