using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    /// <summary>
    /// This class only contains the monitors that are start to be monitored and aggregated (according with the properties parameterized and at the current
    /// installed commercial offering) and only contains the current running state monitors (only ontains monitors that are running)
    /// the monitors that are stopped are removed from the list.
    /// </summary>
    public class MonitorKeeper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorKeeper));

        /// <summary>
        /// Created once, under <see cref="_instanceLock"/>, by the first caller of the getter.
        /// </summary>
        private static MonitorKeeper _instance;
        private static readonly object _instanceLock = new object();

        private readonly List<Monitor> _monitors;

        private readonly MonitorsGroupV1Loader loader;

        /// <summary>
        /// Gets the current supported monitor group(with running or not monitors)
        /// </summary>
        private MonitorKeeper()
        {
            loader = new MonitorsGroupV1Loader();
            _monitors = loader.LoadMonitors();
        }

        public static MonitorKeeper Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new MonitorKeeper();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Return total number of monitors running
        /// </summary>
        public int RunningMonitors
        {
            // Counts every loaded monitor, since this list holds only monitors that are running.
            get { return _monitors.Count; }
        }

        /// <summary>
        /// To be used to edit appropiately the CMonitBase component.
        /// For each provider: available or not.
        /// </summary>
        public ConcurrentDictionary<string, bool> AllowedProviders
        {
            get { return loader.GetProvidersAvailableValue(); }
        }

        /// <summary>
        /// Gets the according to the configured group monitors.
        /// </summary>
        public Monitor[] Monitors
        {
            // Returns a copy, so callers cannot change the internal list.
            get { return _monitors.ToArray(); }
        }

        /// <summary>
        /// Gets the specified monitor item index.
        /// </summary>
        /// <value>
        /// The <see cref="Monitor"/>.
        /// </value>
        /// <param name="name">The name.</param>
        public Monitor this[string name]
        {
            // Case-sensitive match on the provider name; the first match wins and null means no
            // monitor. A monitor whose Provider is null throws here, which Save catches.
            get { return _monitors.FirstOrDefault(m => m.Provider.Name.Equals(name)); }
        }

        /// <summary>
        /// Persisted the specified monitor's content.
        /// </summary>
        /// <param name="monitor">The monitor.</param>
        /// <returns>True if succeed to serialize and persist monitor's content. Otherwise it returns false.</returns>
        public bool Save(string monitor)
        {
            Monitor item;
            try
            {
                item = this[monitor];
                if (item == null)
                {
                    LOG.Debug("Not content to save for monitor [" + monitor + "]");
                    return false;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to retrieve monitor [" + monitor + "] content. Reason: " + e.Message);
                return false;
            }
            var content = string.Empty;
            try
            {
                content = JsonConvert.SerializeObject(item);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to serialize monitor [" + monitor + "] content. Reason: " + e.Message);
                return false;
            }

            if (string.IsNullOrEmpty(content))
            {
                LOG.Debug("Monitor [" + monitor + "] produced an empty content. Nothing to save.");
                return true;
            }

            // Each save writes a new file named by a GUID in a folder per monitor, so earlier
            // saves are never overwritten.
            string path = TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + monitor + "\\";
            string file = Guid.NewGuid().ToString() + TouchpointAnalyticsClientConstants.AGGREGATIONS_EXTENSION;
            LOG.Debug("Attempt to save monitor [" + monitor + "] content to disk at [" + path + file + "]");
            return IOHandler.PersistText(path, file, content, false);
        }

        /// <summary>
        /// Reads the content of the monitor json file.
        /// </summary>
        /// <param name="aggFilePathToParse">The aggregate path to parse.</param>
        /// <returns>deserizlized monitor object</returns>
        public static object ReadMonitor(string aggFilePathToParse)
        {
            if (!File.Exists(aggFilePathToParse))
            {
                LOG.Info("Requested  [" + aggFilePathToParse + "] aggregation path was not found.");
                return null;
            }

            // Files are read decrypted: PersistText encrypts the plain JSON that Save passes.
            var aggContent = IOHandler.ReadEncryptedContent(aggFilePathToParse);

            if (string.IsNullOrEmpty(aggContent))
            {
                LOG.Info("No content to be processed from  [" + aggFilePathToParse + "] afile.");
                return null;
            }
            object aggObject = null;
            try
            {
                // Deserializes with no target type, so the result is a generic JSON object tree
                // rather than a Monitor.
                aggObject = JsonConvert.DeserializeObject(aggContent);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to deserialize [" + aggFilePathToParse + "] content. Reason: " + e.Message);
                // A file that cannot be parsed is deleted so it is not retried, and null is
                // returned.
                IOHandler.DeleteFile(aggFilePathToParse);
            }
            return aggObject;
        }
    }
}
