using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// What the scheduler keeps between service starts, in an encrypted JSON file: the client version that
    /// was installed when it was last saved and the time of the last scheduled Core run. A version other than
    /// the installed one means the client was upgraded (0.0 when nothing was saved yet: a first install).
    /// </summary>
    public class ForcefullyStartCore
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ForcefullyStartCore));

        [JsonIgnore]
        private string _filePath;

        [JsonProperty("installedVersion")]
        private string _savedVersion;

        [JsonProperty("previousScheduleDatetime")]
        public DateTime? PreviousScheduleDatetime { get; set; }

        [JsonIgnore]
        public Version PreviousInstalledVersion => Version.TryParse(_savedVersion, out Version version) ? version : new Version();

        [JsonIgnore]
        public Version InstalledVersion => TouchpointAnalyticsClientConstants.ApplicationVersion;

        [JsonIgnore]
        public bool ClientUpgraded => PreviousInstalledVersion != InstalledVersion;

        /// <summary>
        /// Reads the file; a missing or unreadable file gives a record with nothing saved.
        /// </summary>
        public static ForcefullyStartCore DeserializeObject(string filePath)
        {
            ForcefullyStartCore record = null;
            try
            {
                string content = FileSystemUtils.ReadLineWithPermission(filePath, false, true);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    record = JsonConvert.DeserializeObject<ForcefullyStartCore>(content);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read {filePath} :: {ex.Message}");
            }
            record = record ?? new ForcefullyStartCore();
            record._filePath = filePath;
            return record;
        }

        /// <summary>
        /// Saves the record with the installed version, so the upgrade is handled only once.
        /// </summary>
        public bool Save()
        {
            _savedVersion = InstalledVersion?.ToString();
            return FileSystemUtils.WriteLine(_filePath, JsonConvert.SerializeObject(this), false, false, true);
        }
    }
}
