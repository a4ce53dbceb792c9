using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Finds the plug-in types in the libraries (*.dll) of the Plugins folder beside the programs.
    /// </summary>
    public static class PluginUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PluginUtils));

        public static string PluginFolder => Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "Plugins");

        /// <summary>The public classes of the plug-in libraries; a library that cannot be loaded is logged and left out.</summary>
        public static List<Type> ExportedTypes()
        {
            var types = new List<Type>();
            if (!Directory.Exists(PluginFolder)) return types;
            foreach (string file in Directory.GetFiles(PluginFolder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    types.AddRange(Assembly.LoadFrom(file).GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract));
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to load the plug-in library {file} :: {ex.Message}");
                }
            }
            return types;
        }

        /// <summary>An instance of each plug-in class that implements <typeparamref name="T"/>.</summary>
        public static List<T> CreateInstances<T>() where T : class
        {
            var instances = new List<T>();
            foreach (var type in ExportedTypes().Where(t => typeof(T).IsAssignableFrom(t)))
            {
                try
                {
                    instances.Add((T)Activator.CreateInstance(type));
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to create the plug-in {type.FullName} :: {ex.Message}");
                }
            }
            return instances;
        }
    }
}
