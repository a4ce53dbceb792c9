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
    /// A JSON document the client downloads from the address the configuration names at
    /// <see cref="UrlSetting"/>; the last one downloaded is kept encrypted in the configuration folder and
    /// is the local document until the next download. Subscribers are notified with <see cref="Document"/>.
    /// </summary>
    public abstract class AbsCloudDocumentDownloader<T> : Publisher<T>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AbsCloudDocumentDownloader<T>));

        /// <summary>The dotted path of the document's address in the client configuration.</summary>
        protected abstract string UrlSetting { get; }

        /// <summary>The name of the kept copy in the configuration folder.</summary>
        protected abstract string LocalFileName { get; }

        public string LocalFilePath => Path.Combine(TouchpointAnalyticsClientConstants.ConfigurationFolder, LocalFileName);

        public JObject Document { get; protected set; }

        /// <summary>Takes the copy downloaded before, if any.</summary>
        public void ProcessLocalConfig()
        {
            try
            {
                if (File.Exists(LocalFilePath))
                {
                    Document = JObject.Parse(CryptoUtils.DecryptString(File.ReadAllText(LocalFilePath)));
                    LOG.Debug($"Using the {LocalFileName} downloaded before");
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"{LocalFilePath} is unreadable :: {ex.Message}");
            }
        }

        /// <summary>Downloads the document and keeps it; false when it could not be had.</summary>
        protected bool Download()
        {
            string url = TaConfigurationFile.Instance.ReadString(UrlSetting);
            if (string.IsNullOrWhiteSpace(url))
            {
                LOG.Warn($"No address at {UrlSetting}, keeping the local {LocalFileName}");
                return false;
            }
            try
            {
                string content;
                using (WebClient client = new WebClient())
                {
                    content = client.DownloadString(url);
                }
                JObject document = JObject.Parse(content);
                Directory.CreateDirectory(Path.GetDirectoryName(LocalFilePath));
                File.WriteAllText(LocalFilePath, CryptoUtils.EncryptString(document.ToString()));
                Document = document;
                LOG.Info($"{LocalFileName} downloaded from {url}");
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to download {LocalFileName} from {url} :: {ex.Message}");
                return false;
            }
        }
    }
}
