using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// Turns collected data into the payload files an on-request executer queues for upload.
    /// </summary>
    public static class OnRequestExtension
    {
        /// <summary>
        /// Each record as a JSON object, as it is stored in the local database.
        /// </summary>
        public static IEnumerable<JObject> ConvertListToJObject(this IEnumerable<DataClass> dataClasses)
        {
            return (dataClasses ?? Enumerable.Empty<DataClass>()).Where(d => d != null).Select(d => JObject.FromObject(d)).ToList();
        }

        /// <summary>
        /// Makes one payload file per data file: <c>{"unit": the device, "events": the file's objects}</c>,
        /// encrypted, under the executer's "payload\&lt;channel&gt;" folder. The data files it converted (and
        /// those with no data) are given back to be deleted. False when no payload file was made.
        /// </summary>
        public static bool CreatePayload(this IOnRequestDataCollection self, List<FileInfo> dataFiles, DataUploadChannelType channelType, ILog log,
            out List<FileInfo> payloadFiles, out List<FileInfo> filesToBeDeleted)
        {
            payloadFiles = new List<FileInfo>();
            filesToBeDeleted = new List<FileInfo>();
            string channel = channelType.ToString().ToLower();
            string payloadDir = Path.Combine(self.ExecuterDataDir.FullName, "payload", channel);
            foreach (FileInfo dataFile in dataFiles ?? new List<FileInfo>())
            {
                try
                {
                    List<JObject> events = TouchpointAnalyticsClientJsonConverter.ParseJObjectList(ReadDataFile(dataFile));
                    if (events.Count == 0)
                    {
                        log?.Debug($"No data in '{dataFile?.FullName}'");
                        filesToBeDeleted.Add(dataFile);
                        continue;
                    }
                    var payload = new JObject
                    {
                        ["unit"] = JObject.FromObject(Unit.CreateDefault()),
                        ["events"] = new JArray(events)
                    };
                    var payloadFile = new FileInfo(Path.Combine(payloadDir, $"{self.RequestType.ToString().ToLower()}_{channel}_{Guid.NewGuid()}.json"));
                    if (!FileSystemUtils.WriteLine(payloadFile, payload.ToString(Formatting.None), false, true, true))
                    {
                        log?.Warn($"Unable to write the payload of '{dataFile.FullName}'");
                        continue;
                    }
                    payloadFiles.Add(payloadFile);
                    filesToBeDeleted.Add(dataFile);
                }
                catch (Exception ex)
                {
                    log?.Warn($"Unable to make the payload of '{dataFile?.FullName}' :: {ex.Message}");
                }
            }
            return payloadFiles.Count > 0;
        }

        /// <summary>
        /// Rewrites the payload file as the generic IoT message <paramref name="payload"/> (encrypted). The
        /// message carries the file's content unless it brings its own payload; it is compressed when the
        /// message says so. False when there is nothing to carry or the file cannot be written.
        /// </summary>
        public static bool UpdateIoTFormatToGenericPayload(this IOnRequestDataCollection self, FileInfo file, PayloadGenericData payload, ILog log)
        {
            try
            {
                string content = string.IsNullOrEmpty(payload?.Payload) ? ReadDataFile(file) : payload.Payload;
                if (string.IsNullOrWhiteSpace(content))
                {
                    log?.Debug($"Nothing to carry in the IoT message of '{file?.FullName}'");
                    return false;
                }
                JObject message = JObject.FromObject(payload);
                message["payload"] = payload.ShouldCompress ? CompressionHelper.CompressToBase64(content) : content;
                return FileSystemUtils.WriteLine(file, message.ToString(Formatting.None), false, true, true);
            }
            catch (Exception ex)
            {
                log?.Warn($"Unable to make the IoT message of '{file?.FullName}' :: {ex.Message}");
                return false;
            }
        }

        // The content of a data or payload file, which is written either plain or encrypted.
        private static string ReadDataFile(FileInfo file)
        {
            string content = FileSystemUtils.ReadLineWithPermission(file, true, false)?.Trim();
            if (string.IsNullOrEmpty(content) || content.StartsWith("{") || content.StartsWith("["))
            {
                return content;
            }
            return CryptoUtils.DecryptString(content);
        }
    }
}
