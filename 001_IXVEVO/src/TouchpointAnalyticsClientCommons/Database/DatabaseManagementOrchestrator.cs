/*
 * Loads the database-management plug-ins through PluginUtils, keeps them in Providers and executes
 * them one after another. A plug-in that throws is logged as a warning, and the rest still run, so
 * one failing plug-in does not stop the others.
 */
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    /// <summary>
    /// Runs the database-management plug-ins (<see cref="IDatabaseManagementServiceProvider"/>) found in the
    /// Plugins folder, so that their databases exist before the data collection uses them.
    /// </summary>
    public sealed class DatabaseManagementOrchestrator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DatabaseManagementOrchestrator));
        private static readonly Lazy<DatabaseManagementOrchestrator> _instance = new Lazy<DatabaseManagementOrchestrator>(() => new DatabaseManagementOrchestrator());

        public static DatabaseManagementOrchestrator Instance => _instance.Value;

        public List<IDatabaseManagementServiceProvider> Providers { get; private set; } = new List<IDatabaseManagementServiceProvider>();

        public void LoadAndExecute()
        {
            // Each call replaces Providers with the list PluginUtils gives and executes all of it,
            // so a second call runs the plug-ins again.
            Providers = PluginUtils.CreateInstances<IDatabaseManagementServiceProvider>();
            LOG.Info($"{Providers.Count} database-management plug-in(s)");
            foreach (var provider in Providers)
            {
                try
                {
                    provider.Execute();
                }
                catch (Exception ex)
                {
                    // Only the exception's message is logged, not its stack trace, and the
                    // exception goes no further.
                    LOG.Warn($"Database-management plug-in {provider.Name} failed :: {ex.Message}");
                }
            }
        }
    }
}
