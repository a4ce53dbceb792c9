/*
 * Asks the caller's activator to wrap every exported plug-in type that implements
 * IExternalDataProcessingNotifier, keeps the results that have an object, then calls Execute on
 * each in turn. The single shared instance is made lazily on the first read of Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HPAExternalAppLib.Model.ExternalConnectors;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.PluginCommunication;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.PluginCommunication
{
    /// <summary>
    /// Finds the external data-processing plug-ins (classes implementing <see cref="IExternalDataProcessingNotifier"/>)
    /// in the Plugins folder, has the caller's activator make each one, and runs those made.
    /// </summary>
    public sealed class ExternalDataProcessingPluginLoader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalDataProcessingPluginLoader));
        private static readonly Lazy<ExternalDataProcessingPluginLoader> _instance = new Lazy<ExternalDataProcessingPluginLoader>(() => new ExternalDataProcessingPluginLoader());

        public static ExternalDataProcessingPluginLoader Instance => _instance.Value;

        public List<ExternalDataProcessingActivatorsType> Activators { get; private set; } = new List<ExternalDataProcessingActivatorsType>();

        public void LoadAndExecute(Func<Type, ExternalDataProcessingActivatorsType> activator)
        {
            // Each call replaces Activators; an activator that throws is not caught here, and the
            // list then keeps its earlier value because the assignment happens only after ToList
            // finishes.
            Activators = PluginUtils.ExportedTypes()
                .Where(t => typeof(IExternalDataProcessingNotifier).IsAssignableFrom(t))
                .Select(activator)
                .Where(a => a?.TypeObject != null)
                .ToList();
            LOG.Info($"{Activators.Count} external data-processing plug-in(s)");
            foreach (var plugin in Activators)
            {
                // A failing plug-in is logged and the loop goes on, so one bad plug-in does not
                // stop the rest.
                try
                {
                    plugin.TypeObject.Execute();
                }
                catch (Exception ex)
                {
                    LOG.Warn($"External data-processing plug-in {plugin.Name} failed :: {ex.Message}");
                }
            }
        }
    }
}
