using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Loads plug-ins of type <typeparamref name="T"/> from the libraries (*.dll) of the Providers folder
    /// beside the programs: each library is handed to <see cref="LoadAssembliesFromDll"/>. It also gives the
    /// values the rule of which providers may collect needs (availability, consents, enrollment, deployers),
    /// and the defaults of the IProviderLoader settings.
    /// </summary>
    public abstract class DynamicTypeLoader<T> : IAnalyticsConsentHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DynamicTypeLoader<T>));

        /// <summary>The registry key of the device-management agent; "DeviceEnrolled" is "True" on an enrolled device.</summary>
        public const string DEVICE_MANAGEMENT_AGENT_KEY = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";

        protected Lazy<TaConfigurationFile> _taConfig = new Lazy<TaConfigurationFile>(() => TaConfigurationFile.Instance);

        protected DynamicTypeLoader()
        {
            LoadProvidersAvailFlags = new Lazy<ConcurrentDictionary<string, bool>>(GetProvidersAvailableValue);
            DeviceEnrolledLazyInit = new Lazy<bool>(IsDeviceEnrolled);
            NonTechpulseDisableDCKey = new Lazy<HashSet<string>>(() =>
                _taConfig.Value.ReadHashset<string>("providers.generalConfiguration.nonTechpulseDisabledDataClasses") ?? new HashSet<string>());
            ShouldCollect = new Lazy<bool>(() => AnalyticsShouldHelper.ShouldCollect(this, LOG));
            Deployers = new Lazy<string>(() => BaseTouchpointAnalyticsClientPropertiesIni.Deployers);
        }

        public virtual string Name => GetType().Name;

        /// <summary>The folder the plug-in libraries are loaded from.</summary>
        public virtual string PluginFolder => Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "Providers");

        /// <summary>Availability of each plug-in by lower-cased name, from the configuration.</summary>
        protected Lazy<ConcurrentDictionary<string, bool>> LoadProvidersAvailFlags { get; }

        protected Lazy<bool> DeviceEnrolledLazyInit { get; }

        /// <summary>The data classes not collected on devices that are not enrolled in device management.</summary>
        protected Lazy<HashSet<string>> NonTechpulseDisableDCKey { get; }

        protected Lazy<bool> ShouldCollect { get; }

        protected Lazy<string> Deployers { get; }

        protected bool DeployerConsent => NetworkOfficeConsentConfigManager.Instance.DeployerConsent;

        // The defaults of a loader's IProviderLoader settings: data files in "JSON Files" of the data folder,
        // nothing kept (state, history) or appended. Loaders that collect for upload declare their own.
        public DirectoryInfo CollectedDataDir => new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files"));

        public bool CanWriteInStateFile => false;

        public bool ProcessHistoryFile => false;

        public bool AppendServiceProviders => false;

        public DataUploadChannelType DataUploadChannelType => DataUploadChannelType.Uploader;

        public bool ProcessDatFile => false;

        public abstract ConcurrentDictionary<string, bool> GetProvidersAvailableValue();

        /// <summary>The plug-ins one library gives.</summary>
        protected abstract List<T> LoadAssembliesFromDll(string fileName);

        public virtual List<T> LoadProviders()
        {
            return InternalLoadAssembly();
        }

        protected virtual List<T> InternalLoadAssembly()
        {
            var loaded = new List<T>();
            if (!Directory.Exists(PluginFolder))
            {
                LOG.Info($"No plug-in folder {PluginFolder}");
                return loaded;
            }
            foreach (string file in Directory.GetFiles(PluginFolder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                loaded.AddRange(LoadAssembliesFromDll(file) ?? new List<T>());
            }
            LOG.Info($"{loaded.Count} plug-in(s) of {typeof(T).Name} loaded from {PluginFolder}");
            return loaded;
        }

        protected IEnumerable<Type> GetAssemblyExportedTypes(string fileName)
        {
            return Assembly.LoadFrom(fileName).GetExportedTypes();
        }

        internal static bool IsDeviceEnrolled()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(DEVICE_MANAGEMENT_AGENT_KEY))
                {
                    return string.Equals(Convert.ToString(key?.GetValue("DeviceEnrolled")), "True", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LOG.Debug($"Unable to read the enrollment :: {ex.Message}");
                return false;
            }
        }
    }
}
