/*
 * Holds the current configuration document and notifies its subscribers each time it is replaced.
 * ProcessLocalConfig fills it at start-up from the encrypted downloaded copy or, failing that,
 * from the bundled plain JSON. ProcessCloudConfig reads the download address from that document,
 * so it does nothing until a local configuration has been loaded. A successful download is written
 * encrypted before it replaces Configuration, which makes it the local choice on the next start.
 * The delete watcher goes back to the bundled file as soon as that copy disappears.
 */
using System;
using System.IO;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// Finds the configuration document and hands it to its subscribers: the local one is the copy last
    /// downloaded (kept encrypted in the data folder) or else the file bundled beside the programs; the cloud
    /// one is downloaded from the address the configuration names at "cloud.configurationUrl".
    /// </summary>
    public class TaConfigDownloader : Publisher<TaConfigDownloader>
    {
        public const string BUNDLED_FILE_NAME = "TouchpointAnalyticsClient.config.json";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaConfigDownloader));
        private static readonly Lazy<TaConfigDownloader> _instance = new Lazy<TaConfigDownloader>(() => new TaConfigDownloader());
        /// <summary>
        /// A one-way switch: once DisableConfigDownloader sets it, every later ProcessCloudConfig
        /// returns at once, and nothing here clears it.
        /// </summary>
        private bool _downloadDisabled;
        /// <summary>
        /// Kept in a field so the watcher stays referenced and can be disposed when it is
        /// registered again.
        /// </summary>
        private FileSystemWatcher _deleteWatcher;

        public static TaConfigDownloader Instance => _instance.Value;

        public static string BundledFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BUNDLED_FILE_NAME);

        public static string DownloadedFilePath => Path.Combine(TouchpointAnalyticsClientConstants.ConfigurationFolder, "TouchpointAnalyticsClient.config.dat");

        public JObject Configuration { get; private set; }

        public void ProcessLocalConfig()
        {
            JObject configuration = null;
            try
            {
                if (File.Exists(DownloadedFilePath))
                {
                    configuration = JObject.Parse(CryptoUtils.DecryptString(File.ReadAllText(DownloadedFilePath)));
                    LOG.Debug("Using the configuration downloaded before");
                }
            }
            catch (Exception ex)
            {
                // A corrupt or undecryptable download is only logged; configuration stays null, so
                // the bundled file is used below.
                LOG.Warn($"The downloaded configuration is unreadable, using the bundled one :: {ex.Message}");
            }
            try
            {
                // The bundled file is plain JSON and is read only when no downloaded copy was
                // usable.
                configuration = configuration ?? JObject.Parse(File.ReadAllText(BundledFilePath));
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to read the bundled configuration {BundledFilePath} :: {ex.Message}");
                // When neither source is readable, Configuration keeps its previous value and
                // subscribers are not notified.
                return;
            }
            Configuration = configuration;
            Notify();
        }

        /// <summary>
        /// Downloads the configuration once, keeps it for the next local start and notifies.
        /// </summary>
        public void ProcessCloudConfig()
        {
            if (_downloadDisabled)
            {
                LOG.Debug("Configuration download disabled");
                return;
            }
            // The address comes from the configuration currently held, so a downloaded document
            // can point the next download somewhere else.
            string url = Configuration?.SelectToken("cloud.configurationUrl")?.ToString();
            if (string.IsNullOrWhiteSpace(url))
            {
                LOG.Warn("No configuration address, keeping the local configuration");
                return;
            }
            try
            {
                string content;
                using (WebClient client = new WebClient())
                {
                    content = client.DownloadString(url);
                }
                // Parsing before writing means a response that is not JSON is rejected without
                // touching the kept copy or the current Configuration.
                JObject configuration = JObject.Parse(content);
                Directory.CreateDirectory(Path.GetDirectoryName(DownloadedFilePath));
                // The copy is saved before Configuration is replaced; if the write fails, the
                // catch leaves both the old file and the old Configuration in place.
                File.WriteAllText(DownloadedFilePath, CryptoUtils.EncryptString(configuration.ToString()));
                LOG.Info($"Configuration downloaded from {url}");
                Configuration = configuration;
                Notify();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to download the configuration from {url} :: {ex.Message}");
            }
        }

        public void DisableConfigDownloader()
        {
            _downloadDisabled = true;
        }

        /// <summary>
        /// When the downloaded copy is deleted, the bundled configuration is taken again.
        /// </summary>
        public void ProcessRegisterEventOnConfigDelete()
        {
            // FileSystemWatcher needs an existing directory, so the directory is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(DownloadedFilePath));
            // Calling this again replaces the watcher instead of adding a second handler.
            _deleteWatcher?.Dispose();
            _deleteWatcher = new FileSystemWatcher(Path.GetDirectoryName(DownloadedFilePath), Path.GetFileName(DownloadedFilePath));
            _deleteWatcher.Deleted += (sender, args) =>
            {
                LOG.Info("Downloaded configuration deleted, reloading the local configuration");
                // FileSystemWatcher raises this on a thread-pool thread, so subscribers are
                // notified from that thread. With the copy gone, ProcessLocalConfig falls back to
                // the bundled file.
                ProcessLocalConfig();
            };
            _deleteWatcher.EnableRaisingEvents = true;
        }
    }
}
