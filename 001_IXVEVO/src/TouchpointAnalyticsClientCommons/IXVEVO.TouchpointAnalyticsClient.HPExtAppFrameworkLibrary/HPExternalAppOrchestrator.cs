/*
 * Load fills the connector list that Start and Stop then walk, so the order of calls is Load, then
 * Start, then Stop. The started flag links the last two: Start sets it once the list is non-empty,
 * and Stop acts only while it is set. A repeated Load rebuilds the list from the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HPAExternalAppLib.Model.ExternalConnectors;
using HPExtAppFrameworkLibrary.Code.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// Runs the external apps with the service: Load finds them (public classes implementing
    /// <see cref="IExternalApp"/> in the DLLs under the ExternalApps data folder), Start starts each one
    /// and Stop stops them. An app that fails is logged and does not keep the others from running.
    /// </summary>
    public class HPExternalAppOrchestrator : IServiceMonitorOrchestrator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HPExternalAppOrchestrator));

        private readonly List<ExternalConnector> _connectors = new List<ExternalConnector>();
        private bool _started;

        public string Name => typeof(HPExternalAppOrchestrator).Name;

        /// <summary>
        /// True when at least one external app was found.
        /// </summary>
        public bool Load()
        {
            // Cleared first so that calling Load again does not add each app twice.
            _connectors.Clear();
            string folder = TouchpointAnalyticsClientConstants.ExternalAppData;
            if (!Directory.Exists(folder))
            {
                LOG.Info($"No external apps folder [{folder}].");
                return false;
            }

            foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
            {
                // The try covers a whole library. An app class that fails to construct skips the
                // rest of that library's types, but the apps already added from it stay.
                try
                {
                    foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes())
                    {
                        // Interfaces count as abstract, so this also skips any exported interface
                        // that derives from IExternalApp.
                        if (type.IsAbstract || !typeof(IExternalApp).IsAssignableFrom(type))
                        {
                            continue;
                        }
                        // Needs a public parameterless constructor; otherwise this throws and the
                        // library's failure is logged below.
                        IExternalApp app = (IExternalApp)Activator.CreateInstance(type);
                        _connectors.Add(new ExternalConnector { Name = app.Name, AssemblyPath = dll, App = app });
                        LOG.Info($"External app [{app.Name}] found in [{dll}].");
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to load external apps from [{dll}] :: {ex.Message}");
                }
            }

            LOG.Info($"Loaded {_connectors.Count} external app(s).");
            // False also when the folder exists but holds no app classes.
            return _connectors.Count > 0;
        }

        public bool Start()
        {
            // Without apps found by Load, the flag stays unset, so a later Stop also returns
            // false.
            if (_connectors.Count == 0)
            {
                return false;
            }
            foreach (ExternalConnector connector in _connectors)
            {
                try
                {
                    // The app's own Start result is only logged. The app counts as started
                    // whatever it returns.
                    LOG.Info($"External app [{connector}] started :: {connector.App.Start()}");
                }
                catch (Exception ex)
                {
                    LOG.Error($"Unable to start external app [{connector}] :: {ex.Message}");
                }
            }
            // Set even when every app threw, so Stop still runs for all of them.
            _started = true;
            return true;
        }

        public bool Stop()
        {
            if (!_started)
            {
                return false;
            }
            // Cleared before stopping, so a second Stop returns false instead of stopping the apps
            // again.
            _started = false;
            foreach (ExternalConnector connector in _connectors)
            {
                try
                {
                    LOG.Info($"External app [{connector}] stopped :: {connector.App.Stop()}");
                }
                catch (Exception ex)
                {
                    LOG.Error($"Unable to stop external app [{connector}] :: {ex.Message}");
                }
            }
            return true;
        }
    }
}
