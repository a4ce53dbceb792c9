/*
 * Supplies the smart-support manifest in order of preference: a fresh download first, then the
 * copy kept from an earlier download, then the plain JSON file shipped beside the programs.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport
{
    /// <summary>
    /// Downloads the smart-support manifest from the address at "cloud.smartSupportManifestUrl"; when it
    /// cannot be downloaded and none was kept, the manifest bundled beside the programs is taken.
    /// </summary>
    public class SmartSupportConfigDownloader : AbsCloudDocumentDownloader<SmartSupportConfigDownloader>
    {
        public const string BUNDLED_FILE_NAME = "SmartSupportManifest.json";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartSupportConfigDownloader));
        private static readonly Lazy<SmartSupportConfigDownloader> _instance = new Lazy<SmartSupportConfigDownloader>(() => new SmartSupportConfigDownloader());

        public static SmartSupportConfigDownloader Instance => _instance.Value;

        protected override string UrlSetting => "cloud.smartSupportManifestUrl";

        protected override string LocalFileName => "SmartSupportManifest.dat";

        public void DownloadOrCopyConfig()
        {
            // Download is tried first. When it fails, a Document already loaded by
            // ProcessLocalConfig is kept, so the bundled file is only a last resort and never
            // overrides a kept copy.
            if (Download() || Document != null) return;
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BUNDLED_FILE_NAME);
            try
            {
                if (File.Exists(bundled))
                {
                    // The bundled manifest is unencrypted JSON and this method does not write it
                    // to the kept copy, so the next successful download replaces it.
                    Document = JObject.Parse(File.ReadAllText(bundled));
                    LOG.Info($"Using the bundled smart-support manifest {bundled}");
                }
            }
            catch (Exception ex)
            {
                // If the bundled file is missing or unreadable, Document stays null.
                LOG.Warn($"Unable to read {bundled} :: {ex.Message}");
            }
        }
    }
}
