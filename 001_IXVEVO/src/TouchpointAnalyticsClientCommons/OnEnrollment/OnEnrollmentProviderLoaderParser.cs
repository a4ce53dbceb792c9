using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The arguments of an enrollment collection of core providers: "--dataClasses" (keys separated by commas)
    /// and "--directory" (where the collected data files go), with the enrollment configuration.
    /// </summary>
    public class OnEnrollmentProviderLoaderParser
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentProviderLoaderParser));

        public OnEnrollmentProviderLoaderParser(OnEnrollmentConfig config, Dictionary<string, string> args)
        {
            Config = config;
            var arguments = new Dictionary<string, string>(args ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            arguments.TryGetValue("--dataClasses", out string dataClasses);
            arguments.TryGetValue("--directory", out string directory);
            DataClasses = new HashSet<string>((dataClasses ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(key => key.Trim())
                .Where(key => key.Length > 0), StringComparer.OrdinalIgnoreCase);
            OutputDirectory = string.IsNullOrWhiteSpace(directory) ? null : new DirectoryInfo(directory);
        }

        public OnEnrollmentConfig Config { get; }

        public HashSet<string> DataClasses { get; }

        public DirectoryInfo OutputDirectory { get; }

        /// <summary>The folder of the provider libraries.</summary>
        public string PluginFolder => Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "Providers");

        /// <summary>
        /// The provider libraries that hold a provider of one of the data classes.
        /// </summary>
        public IEnumerable<string> GetRunnableDllNamesWithIdFiltering()
        {
            var dllNames = new List<string>();
            if (DataClasses.Count == 0 || !Directory.Exists(PluginFolder))
            {
                return dllNames;
            }
            foreach (string file in Directory.GetFiles(PluginFolder, "*.dll"))
            {
                try
                {
                    if (Assembly.LoadFrom(file).GetExportedTypes().Any(type => IsProviderOfDataClasses(type)))
                    {
                        dllNames.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug($"Skipping '{file}' :: {ex.Message}");
                }
            }
            LOG.Info($"Provider libraries for [{string.Join(", ", DataClasses)}] :: [{string.Join(", ", dllNames.Select(Path.GetFileName))}]");
            return dllNames;
        }

        /// <summary>
        /// True for a concrete provider type whose data class (its [DataClassKey] attribute) is one of the data classes.
        /// </summary>
        public bool IsProviderOfDataClasses(Type type)
        {
            if (!typeof(Provider).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                return false;
            }
            string dataClassKey = type.GetCustomAttribute<DataClassKey>(true)?.value;
            return dataClassKey != null && DataClasses.Contains(dataClassKey);
        }
    }
}
