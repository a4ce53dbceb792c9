/*
 * Copies each manifest the downloader publishes to a fixed path as plain JSON, keeps it in
 * Manifest, and then notifies its own subscribers.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport
{
    /// <summary>
    /// Puts each smart-support manifest the downloader has where the smart-support app reads it
    /// (SmartSupport\manifest.json in the data folder), then notifies its own subscribers.
    /// </summary>
    public class SmartSupportConfigWorker : Publisher<SmartSupportConfigWorker>, ISubscriber<SmartSupportConfigDownloader>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartSupportConfigWorker));
        private static readonly Lazy<SmartSupportConfigWorker> _instance = new Lazy<SmartSupportConfigWorker>(() => new SmartSupportConfigWorker());

        public static SmartSupportConfigWorker Instance => _instance.Value;

        public static string ManifestPath => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "SmartSupport", "manifest.json");

        public JObject Manifest { get; private set; }

        public void Notified(IPublisher<SmartSupportConfigDownloader> publisher)
        {
            JObject manifest = (publisher as SmartSupportConfigDownloader)?.Document;
            // A notification without a document leaves the previous Manifest and file in place and
            // notifies no one.
            if (manifest == null) return;
            Manifest = manifest;
            // CreateDirectory does nothing when the folder already exists. Write errors are not
            // caught here, so they reach the notifying publisher and Notify below is skipped.
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath));
            File.WriteAllText(ManifestPath, manifest.ToString());
            LOG.Info($"Smart-support manifest written to {ManifestPath}");
            // Subscribers are told only after the file is on disk, so they can read it at
            // ManifestPath.
            Notify();
        }
    }
}
