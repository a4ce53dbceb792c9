using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Uploads the client's data to the cloud: each data file (or payload) becomes one record of the Kinesis
    /// stream of the given configuration, with the configuration's partition key or else the client id.
    /// Files that could not be uploaded wait in the retry folder (<see cref="FolderManager.FOLDER_RETRY_LATER"/>)
    /// for the next upload. Nothing is uploaded once the transmissions were disabled.
    /// </summary>
    public class CloudUploaderHandler : IHttpInterface, IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudUploaderHandler));
        private readonly Dictionary<string, KinesisRecordSender> _senders = new Dictionary<string, KinesisRecordSender>();

        public static DirectoryInfo RetryFolder =>
            new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, FolderManager.FOLDER_RETRY_LATER));

        public static DirectoryInfo RetryMonitorFolder =>
            new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, FolderManager.FOLDER_RETRY_MONITOR_LATER));

        public static DirectoryInfo DataFilesFolder =>
            new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files"));

        /// <summary>When set, <see cref="Process(ICloudConfig, List{FileInfo}, bool)"/> uploads nothing.</summary>
        public bool SkipUpload { get; set; }

        /// <summary>
        /// Asks the cloud's authentication service (the address at "cloud.authenticationUrl") what the client
        /// is to do. When the service cannot be reached the client goes on as usual.
        /// </summary>
        public ControlInterventionLevel Authenticate()
        {
            string url = TaConfigurationFile.Instance.ReadString("cloud.authenticationUrl");
            if (string.IsNullOrWhiteSpace(url))
            {
                LOG.Warn("No authentication address in the configuration");
                return ControlInterventionLevel.NONE;
            }
            try
            {
                string response;
                using (var client = new WebClient())
                {
                    client.QueryString["clientId"] = Unit.CreateDefault().ClientId;
                    response = client.DownloadString(url);
                }
                string level = JObject.Parse(response).Value<string>("controlInterventionLevel");
                var result = string.IsNullOrWhiteSpace(level)
                    ? ControlInterventionLevel.NONE
                    : (ControlInterventionLevel)Enum.Parse(typeof(ControlInterventionLevel), level, true);
                LOG.Info($"Authenticated at {url}: {result}");
                return result;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to authenticate at {url} :: {ex.Message}");
                return ControlInterventionLevel.NONE;
            }
        }

        /// <summary>
        /// Uploads the files. Unless they are retries themselves (<paramref name="isRetry"/>), the files that
        /// fail are copied to the retry folder, and the files waiting there are sent after them. True when
        /// every file was uploaded.
        /// </summary>
        public bool Process(ICloudConfig config, List<FileInfo> files, bool isRetry = false)
        {
            if (SkipUpload)
            {
                LOG.Info("Upload skipped");
                return true;
            }
            if (!TransmissionsEnabled()) return false;

            bool allSent = true;
            foreach (var file in files ?? new List<FileInfo>())
            {
                if (Upload(config, file)) continue;
                allSent = false;
                if (!isRetry) KeepForRetry(file);
            }
            if (!isRetry) UploadRetryFiles(config);
            return allSent;
        }

        public bool Process(List<FileInfo> files, bool isRetry)
        {
            return Process(AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig(), files, isRetry);
        }

        /// <summary>Uploads one payload; true when it was put in the stream.</summary>
        public bool Process(ICloudConfig config, string payload)
        {
            if (!TransmissionsEnabled()) return false;
            return Put(config, payload, "payload");
        }

        /// <summary>
        /// Keeps a payload as a data file to be uploaded later: a farewell payload among the data files
        /// (where the farewell upload takes it), any other (the events of a monitor) encrypted as
        /// { "events": [...] } in the monitor retry folder (<see cref="FolderManager.FOLDER_RETRY_MONITOR_LATER"/>),
        /// which the service merges and uploads every hour. The file name starts with <paramref name="dataClassName"/>.
        /// </summary>
        public bool SaveToDisk(string payload, string dataClassName, bool isFarewellPayload)
        {
            try
            {
                var folder = isFarewellPayload ? DataFilesFolder : RetryMonitorFolder;
                folder.Create();
                string path = Path.Combine(folder.FullName, $"{dataClassName}_{TimeUtils.FormatDateTime(DateTime.UtcNow)}_{Guid.NewGuid():N}.json");
                if (!isFarewellPayload)
                {
                    JToken events = JToken.Parse(payload);
                    payload = CryptoUtils.EncryptString((events as JObject ?? new JObject { ["events"] = events }).ToString(Newtonsoft.Json.Formatting.None));
                }
                File.WriteAllText(path, payload);
                LOG.Info($"Payload {dataClassName} saved to {path}");
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to save the payload {dataClassName} :: {ex.Message}");
                return false;
            }
        }

        /// <summary>Uploads the farewell file; true when it was put in the stream.</summary>
        public bool FarewellUpload(ICloudConfig config, FileInfo file)
        {
            if (!TransmissionsEnabled()) return false;
            return Upload(config, file);
        }

        /// <summary>Uploads the files waiting in the retry folder.</summary>
        public void WebWorker()
        {
            if (!TransmissionsEnabled()) return;
            UploadRetryFiles(AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig());
        }

        public void Dispose()
        {
            lock (_senders)
            {
                foreach (var sender in _senders.Values) sender.Dispose();
                _senders.Clear();
            }
        }

        private static bool TransmissionsEnabled()
        {
            if (BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled) return true;
            LOG.Warn("Transmissions are disabled, nothing is uploaded");
            return false;
        }

        private void UploadRetryFiles(ICloudConfig config)
        {
            var folder = RetryFolder;
            if (!folder.Exists) return;
            foreach (var file in folder.GetFiles("*.json").OrderBy(f => f.Name))
            {
                if (!Upload(config, file)) break;
                file.Delete();
            }
        }

        private bool Upload(ICloudConfig config, FileInfo file)
        {
            try
            {
                return Put(config, FileSystemUtils.ReadLineWithPermission(file, true, true), file.Name);
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read {file?.FullName} :: {ex.Message}");
                return false;
            }
        }

        private bool Put(ICloudConfig config, string data, string what)
        {
            if (!(config is AbsAwsKinesisCloudConfig kinesis))
            {
                LOG.Warn($"No Kinesis configuration to upload {what}");
                return false;
            }
            try
            {
                string partitionKey = string.IsNullOrWhiteSpace(kinesis.PartitionKey) ? Unit.CreateDefault().ClientId : kinesis.PartitionKey;
                Sender(kinesis).Put(data, partitionKey);
                LOG.Info($"{what} uploaded to {kinesis}");
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to upload {what} to {kinesis} :: {ex.Message}");
                return false;
            }
        }

        private KinesisRecordSender Sender(AbsAwsKinesisCloudConfig config)
        {
            string key = config.ServiceUrl + "|" + config.Region + "|" + config.StreamName;
            lock (_senders)
            {
                if (!_senders.TryGetValue(key, out var sender))
                {
                    sender = new KinesisRecordSender(config);
                    _senders[key] = sender;
                }
                return sender;
            }
        }

        private static void KeepForRetry(FileInfo file)
        {
            try
            {
                var folder = RetryFolder;
                folder.Create();
                file.CopyTo(Path.Combine(folder.FullName, file.Name), true);
                LOG.Info($"{file.Name} kept for a later upload");
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to keep {file?.Name} for a later upload :: {ex.Message}");
            }
        }
    }
}
