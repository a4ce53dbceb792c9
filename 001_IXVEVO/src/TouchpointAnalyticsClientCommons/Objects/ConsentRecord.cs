using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The consent the device last gave: to analytics, of the deployers, and when. Kept encrypted in
    /// ConsentRecord.dat in the data folder.
    /// </summary>
    public class ConsentRecord
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConsentRecord));

        public static string FilePath => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "ConsentRecord.dat");

        public bool AnalyticsConsent { get; set; }

        public bool DeployerConsent { get; set; }

        public string Deployers { get; set; }

        /// <summary>When the consent was given or withdrawn (UTC).</summary>
        public DateTime ConsentDate { get; set; }

        /// <summary>The record last saved; null when there is none.</summary>
        public static ConsentRecord Load()
        {
            try
            {
                string content = FileSystemUtils.ReadLineWithPermission(FilePath, true, true);
                return string.IsNullOrWhiteSpace(content) ? null : JsonConvert.DeserializeObject<ConsentRecord>(content);
            }
            catch (Exception ex)
            {
                LOG.Warn($"Consent record unreadable :: {ex.Message}");
                return null;
            }
        }

        public void Save()
        {
            FileVersioning.Instance.SetString(new FileInfo(FilePath), CryptoUtils.EncryptString(JsonConvert.SerializeObject(this)));
        }
    }
}
