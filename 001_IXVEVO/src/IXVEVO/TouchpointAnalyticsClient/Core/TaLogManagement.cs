/*
 * Configures logging from an embedded XML resource, chosen by TestingProperties test mode.
 * LogUtils.AppendLoggerMatchFilters first adds match filters for the "RollingFile" appender. The
 * two public initializers differ only in whether the filter keys are read from the configuration
 * entry "log.matchFilters.v1". ShutdownLog releases the logging system.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Starting and stopping logging system.
    /// </summary>
    internal class TaLogManagement
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaLogManagement));

        /// <summary>
        /// Release all resources
        /// </summary>
        public static void ShutdownLog()
        {
            LOG.Info("Shutting down logging system.");

            LogManager.Shutdown();
        }

        /// <summary>
        /// With uninstall set to true, the admin ACL step on the common data folder is skipped.
        /// </summary>
        public static void InitializeLog(bool uninstall = false)
        {
            InitializeLogInternal(false, uninstall);
        }

        /// <summary>
        /// Starts log system and update it to associate classes key and range
        /// </summary>
        public static void InitializeLogWithFilter()
        {
            InitializeLogInternal(true);
        }

        /// <summary>
        /// An error while reading the filter keys is only logged. Configuration then continues with
        /// no filters.
        /// </summary>
        private static void InitializeLogInternal(bool appendLogFilter, bool uninstall = false)
        {
            HashSet<string> matchFilterKeys = null;
            try
            {
                if (appendLogFilter)
                {
                    matchFilterKeys = TaConfigurationFile.Instance.ReadHashset<string>("log.matchFilters.v1");
                    LOG.Debug("Key to match :: " + ((matchFilterKeys?.Count ?? 0) > 0 ? string.Join(", ", matchFilterKeys) : "No key found"));
                }
            }
            catch (System.Exception ex)
            {
                LOG.Warn($"Error in getting MatchFilters keys :: {ex}");
            }

            // Without the filter flag, or after a read error, the set is still null here. It
            // becomes empty, so AppendLoggerMatchFilters receives an empty array.
            matchFilterKeys = matchFilterKeys ?? new HashSet<string>();

            // Test mode selects log4net_debug.xml; otherwise log4net_release.xml is used. Both go
            // through the same filter step.
            if (TestingProperties.Instance.TestMode)
            {
                // Use a different configuration based on the current build: ReleaseMode and TestMode
                using(Stream xml_config_file = Assembly.GetExecutingAssembly().GetManifestResourceStream("TouchpointAnalyticsClientCore.Resources.log4net_debug.xml"))
                using(Stream stream = LogUtils.AppendLoggerMatchFilters(xml_config_file, "RollingFile", LOG, matchFilterKeys?.ToArray()))
                {
                    XmlConfigurator.Configure(stream);
                }
            }
            else
            {
                using (Stream xml_config_file = Assembly.GetExecutingAssembly().GetManifestResourceStream("TouchpointAnalyticsClientCore.Resources.log4net_release.xml"))
                using(Stream stream = LogUtils.AppendLoggerMatchFilters(xml_config_file, "RollingFile", LOG, matchFilterKeys?.ToArray()))
                {
                    XmlConfigurator.Configure(stream);
                }
            }

            // Runs on every initialization that is not for uninstall, after logging is configured.
            if (!uninstall)
            {
                // Fix permissions
                FileSystemUtils.AddACLtoAdmin(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
            }
        }
    }
}
