/*
 * Keeps one PacketPersistor per monitor name in a static, lock-guarded dictionary, and folds the
 * cached retry JSON files into one combined file that it then uploads.
 * TransferRetryMonitorFolderFile reads each encrypted file in the retry folder and passes its
 * content to ConvertMonitorRetryDataToDic. That method adds the file's events, grouped by monitor
 * property name, to one dictionary shared across all files. The dictionary is then built into a
 * single event, written to disk, and the source files are deleted before the upload. Errors are
 * logged, not rethrown.
 */
#region

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
#endregion

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence
{
    public class PersistorFactory
    {
        /// <summary>
        /// Keyed by monitor name and touched only inside the lock in GetPacketPersistorForMonitor.
        /// GetContainKeys reads it without locking, so it relies on its caller holding the lock.
        /// </summary>
        private static readonly Dictionary<string, PacketPersistor> _persistors = new Dictionary<string, PacketPersistor>();
        private static readonly object _persistorAccess = new object();
        private static TouchpointAnalyticsClient.Commons.LogWrapper.ILog LOG = TouchpointAnalyticsClient.Commons.LogWrapper.LogManager.GetLogger(typeof(PersistorFactory));

        #region Methods

        /// <summary>
        /// Dictionary.ContainsKey throws on a null key, so monitor must not be null here.
        /// </summary>
        private static bool GetContainKeys(string monitorKey)
        {
            bool GetContainKeys = false;
            if (_persistors != null && _persistors.ContainsKey(monitorKey))
            {
                GetContainKeys = true;
            }
            return GetContainKeys;
        }

        /// <summary>
        /// A normal call returns the cached persistor when one exists. A setup call, or a name not
        /// yet seen, builds a new PacketPersistor and stores it in place of any existing one. So a
        /// setup call always yields a fresh instance, which later normal calls for that name reuse.
        /// </summary>
        public static PacketPersistor GetPacketPersistorForMonitor(string monitor, bool isSetUpCall = false)
        {
            lock (_persistorAccess)
            {
                if (!isSetUpCall)
                {
                    if (GetContainKeys(monitor))
                    {
                        return _persistors[monitor];
                    }
                }
                PacketPersistor packetPersistor = new PacketPersistor(monitor, isSetUpCall);
                // The old entry is removed first because Dictionary.Add throws when the key
                // already exists.
                if (GetContainKeys(monitor))
                {
                    _persistors.Remove(monitor);
                }
                _persistors.Add(monitor, packetPersistor);
                return packetPersistor;
            }
        }


        /// <summary>
        /// Expects an object whose "events" array holds objects keyed by monitor name. The events
        /// part is turned back into a string and parsed again. Results accumulate into the passed
        /// dictionary, which is also returned, so one dictionary collects data across many files.
        /// </summary>
        private static Dictionary<object, List<JObject>> ConvertMonitorRetryDataToDic(string content, Dictionary<object, List<JObject>> dicJsonData)
        {
            JContainer jsonObj = (JContainer)JToken.Parse(content);
            if (jsonObj != null)
            {
                // If "events" is missing, Convert.ToString yields an empty string and the next
                // parse throws; the caller then logs that file and moves on.
                content = Convert.ToString(jsonObj["events"]);
                jsonObj = (JContainer)JToken.Parse(content);
                if (jsonObj != null)
                {
                    foreach (JToken item in jsonObj.Children())
                    {
                        foreach (JProperty objMonitor in item.Children())
                        {
                            var packetKey = objMonitor.Name;
                            var packetValue = objMonitor.Value;
                            // Every entry stores only this property wrapped under the key, so
                            // other monitor properties of the same item are not stored with it.
                            if (dicJsonData.ContainsKey(packetKey))
                            {
                                var packetJsonData = dicJsonData[packetKey];
                                var propData = JObject.FromObject(packetValue);
                                var packetJsonDataCount = dicJsonData[packetKey].Count;
                                propData["I"] = JToken.FromObject(++packetJsonDataCount);
                                packetJsonData.Add(new JObject { { packetKey, propData } });
                                dicJsonData[packetKey] = packetJsonData;
                            }
                            else
                            {
                                List<JObject> packetJsonData = new List<JObject>();
                                packetJsonData.Add(new JObject { { packetKey, packetValue } });
                                dicJsonData.Add(packetKey, packetJsonData);
                            }
                        }
                    }
                }
            }
            return dicJsonData;
        }

        /// <summary>
        /// Runs in this order: read and group every cached file, build one combined event, write it
        /// under a timestamped name, delete the sources, then authenticate and upload. Nothing
        /// happens if the retry folder does not exist.
        /// </summary>
        public static void TransferRetryMonitorFolderFile()
        {
            try
            {
                string content = string.Empty;
                Dictionary<object, List<JObject>> dicExcessMonitorData = new Dictionary<object, List<JObject>>();
                DirectoryInfo di = new DirectoryInfo(Path.Combine(Commons.Properties.TouchpointAnalyticsClientConstants.TransferInterfaceFolder + "\\", TouchpointAnalyticsClient.API.Cloud.Utils.FolderManager.FOLDER_RETRY_MONITOR_LATER));
                JsonMergeSettings jsonMerge = new JsonMergeSettings();
                jsonMerge.MergeArrayHandling = MergeArrayHandling.Union;
                if (di.Exists)
                {
                    LOG.InfoFormat("Migrating cached files...");
                    // Only top-level *.json files are read. The combined files this method writes
                    // match that pattern too, so they are read on later runs.
                    IEnumerable<FileInfo> files = di.EnumerateFiles("*.json") ?? Enumerable.Empty<FileInfo>();
                    List<FileInfo> mergedFiles = new List<FileInfo>();
                    foreach (FileInfo fi in files)
                    {
                        try
                        {
                            content = string.Empty;
                            // Only the first decrypted line is taken as the file's JSON content.
                            if (IOHandler.ReadEncryptedLines(fi.FullName) != null)
                            {
                                content = IOHandler.ReadEncryptedLines(fi.FullName).FirstOrDefault();
                            }

                            // content is reset per file, so a file whose read returns null is
                            // neither merged nor deleted.
                            if (!string.IsNullOrEmpty(content))
                            {
                                dicExcessMonitorData = ConvertMonitorRetryDataToDic(content, dicExcessMonitorData);
                                // The cached file is deleted only once the combined file holding its
                                // content is written; a file that throws stays on disk and is retried
                                // on a later run.
                                mergedFiles.Add(fi);
                            }
                        }
                        catch (Exception ex)
                        {
                            LOG.Error("Unable to migrate cached file " + fi.Name, ex);
                        }
                    }
                    // If no file produced any entries, nothing is written or uploaded.
                    if (dicExcessMonitorData.Count > 0)
                    {
                        DynamicAggregateCreator dynAggCreator = new DynamicAggregateCreator();
                        var eventObj = dynAggCreator.CreateUnitEvent(null);
                        eventObj = dynAggCreator.CreateEventData(eventObj, dicExcessMonitorData);
                        // The name comes from the current UTC timestamp. Any file already at that
                        // path is deleted first, so the write starts from an empty file.
                        FileInfo retryFi = new FileInfo(Path.Combine(di.FullName, "MonitorData_" + TimeUtils.UtcNowTimestamp().ToString() + ".json"));
                        if (retryFi.Exists)
                        {
                            retryFi.Delete();
                        }
                        // Upload happens only when the combined file was written, and removal only
                        // when the upload succeeded; the source files are deleted once it is written,
                        // so their data lives only in the combined file, merged again on a later run.
                        if (IOHandler.PersistText(retryFi.DirectoryName + "\\", retryFi.Name, Convert.ToString(eventObj), false))
                        {
                            mergedFiles.ForEach(merged => merged.Delete());
                            var uploader = new TouchpointAnalyticsClient.API.Cloud.CloudUploaderHandler();
                            uploader.Authenticate();
                            // When the upload fails, the combined file stays in the retry folder.
                            if (uploader.Process(new List<FileInfo>() { retryFi }, true))
                                dynAggCreator.Delete(retryFi.FullName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers errors from the folder enumeration, the write, the
                // deletes and the upload.
                LOG.Error("Error occured While transferring Monitor Data from [Retry-Monitor-Later] Exception : ", ex);
            }
        }

        #endregion
    }
}
