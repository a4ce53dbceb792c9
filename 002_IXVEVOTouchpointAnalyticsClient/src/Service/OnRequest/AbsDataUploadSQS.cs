/*
 * Keeps a durable queue of file paths per request type and drains it in the background, sending
 * each file to the cloud over IoT or Kinesis. GetInstance builds and caches one subclass instance
 * per request type and channel. Before handing the instance out, it restores the queue from its
 * JSON bin file and loads the partition-key cache. Enqueue adds an existing file, writes the bin
 * file and starts an asynchronous drain. StartUploadFiles turns each file into a payload and
 * uploads it, moves successes into an uploaded folder and puts failures back on the queue. Locks
 * are interned strings built from the request type, so every instance with the same request type
 * shares them.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.RealTime;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnRequest
{
    /// <summary>
    /// Subclasses supply the channel, the collection and the bin file path. The base constructor
    /// only stores the log and config, so BinFilePath and DataCollectionType must be set in the
    /// subclass constructor before GetInstance calls LoadQueueFromBin.
    /// </summary>
    public abstract class AbsDataUploadSQS
    {
        /// <summary>
        /// Guards GetInstance and is also handed to the partition-key CachingBinManager, so
        /// instance creation and that manager share one lock object across all subclasses.
        /// </summary>
        private static readonly object _opsMutex = new object();

        /// <summary>
        /// Cache of instances keyed by '{RequestType}_{ChannelType}', ignoring case; only instances
        /// that finished every setup step are stored.
        /// </summary>
        protected static readonly Dictionary<string, AbsDataUploadSQS> _instanceSet
            = new Dictionary<string, AbsDataUploadSQS>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full paths of files waiting for upload, in FIFO order; SaveFileToBin writes it to
        /// BinFilePath after each change.
        /// </summary>
        private readonly ConcurrentQueue<string> _fileQueue = new ConcurrentQueue<string>();

        private readonly ILog _log;

        // default backlog size of folder in MB
        private const float DEFAULT_BACKLOG_SIZE = 50;

        /// <summary>
        /// Request type only, without the channel; it prefixes the interned lock names and appears
        /// in logs. It stays empty until GetInstance sets it.
        /// </summary>
        private string _key = string.Empty;
        private IOnRequestConfig _config;
        /// <summary>
        /// Set once in GetInstance and holds only the partition-key manager; after a successful
        /// upload, RemoveFromCachingBinManagers clears the file's entry from it.
        /// </summary>
        private IEnumerable<CachingBinManager> _cachingBinManagers;

        /// <summary>
        /// Maps a file's full path to the Kinesis partition key chosen for it by
        /// UpdatePartitionKeyToBin. It is created for IoT instances too, with its data kept in
        /// ExecuterDataDir\partition_key_cache.bin.
        /// </summary>
        public CachingBinManager KinesisPartitionKeyBinManager { get; private set; }

        protected abstract DataUploadChannelType ChannelType { get; }
        public abstract IOnRequestDataCollection DataCollectionType { get; protected set; }
        /// <summary>
        /// Location of the JSON array of queued paths; LoadQueueFromBin reads it and SaveFileToBin
        /// writes it.
        /// </summary>
        public abstract FileInfo BinFilePath { get; protected set; }

        protected AbsDataUploadSQS(ILog log, IOnRequestConfig config)
        {
            _log = log;
            _config = config;
        }

        /// <summary>
        /// Returns the cached instance for this request type and channel, or builds one. The setup
        /// order matters: _key must be set before LoadQueueFromBin, whose lock name uses it, and
        /// the queue is restored before the bin managers load. Any exception during setup is logged
        /// and null is returned without caching, so the next call tries again. A channel other than
        /// IoT or Kinesis leaves instance null, the _key assignment then throws, and null is
        /// returned.
        /// </summary>
        public static AbsDataUploadSQS GetInstance(IOnRequestDataCollection requestTypeInstance, IOnRequestConfig config)
        {
            lock (_opsMutex)
            {
                AbsDataUploadSQS instance = null;
                try
                {
                    // For example, request type Foo over Kinesis gives the key 'Foo_Kinesis'.
                    var key = string.Format("{0}_{1}", requestTypeInstance.RequestType, config.ChannelType);
                    if (_instanceSet.TryGetValue(key, out var cachedInstance))
                    {
                        instance = cachedInstance;

                    }
                    else
                    {
                        if (config.ChannelType == DataUploadChannelType.IoT)
                        {
                            instance = new OnRequestIoTSQS(requestTypeInstance, config);
                        }
                        else if (config.ChannelType == DataUploadChannelType.Kinesis)
                        {
                            instance = new OnRequestKinesisSQS(requestTypeInstance, config);
                        }

                        instance._key = string.Format("{0}", requestTypeInstance.RequestType);

                        instance.LoadQueueFromBin();

                        // Runs while _opsMutex is still held, so LoadOrRefresh on each manager
                        // happens inside the same lock.
                        instance._cachingBinManagers = (instance.GetCachingBinManagers(instance));
                        foreach (CachingBinManager manager in (instance._cachingBinManagers) ?? Enumerable.Empty<CachingBinManager>())
                        {
                            manager.LoadOrRefresh();
                        }

                        // Cached only after every loading step above has succeeded.
                        _instanceSet[key] = instance;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(typeof(AbsDataUploadSQS)).Warn($"Error in GetInstance for '{config?.ChannelType}'. Exception :: {ex.Message}");
                }
                return instance;
            }
        }

        /// <summary>
        /// Appends the paths saved in BinFilePath to the in-memory queue, keeping their saved
        /// order. The queue is not cleared first, so entries already in it stay ahead of the loaded
        /// ones. A blank file is deleted and nothing is loaded, and unreadable JSON is logged as a
        /// warning, leaving the queue unchanged. It shares the '_BinFile' lock with SaveFileToBin,
        /// so a read never overlaps a write for this request type.
        /// </summary>
        public void LoadQueueFromBin()
        {
            // string.Intern returns one shared instance per distinct text, so every lock on this
            // name uses the same object, whichever instance with this _key takes it.
            var keyResource = string.Intern(_key + "_BinFile");
            _log?.Debug("Accquiring mutex name :: " + keyResource);
            lock (keyResource)
            {
                try
                {
                    _log?.Debug("Entered mutex: " + keyResource);
                    _log?.Debug("Reading data from bin file - " + BinFilePath.FullName);
                    BinFilePath?.Refresh();
                    var binData =
                    FileSystemUtils.ReadLineWithPermission(BinFilePath, true, false);
                    _log?.Debug($"For bin file - {BinFilePath.FullName}. Data - {binData}");
                    if (string.IsNullOrWhiteSpace(binData))
                    {
                        _log?.Debug($"Empty data found for file - {BinFilePath.FullName}");
                        if (BinFilePath?.Exists ?? false)
                        {
                            _log?.Debug($"Deleting file - {BinFilePath.FullName}");
                            FileSystemUtils.DeleteFile(BinFilePath);
                        }
                        return;
                    }

                    _log?.Debug("Deserializing data from bin file - " + BinFilePath.FullName);
                    // A JSON null yields a fresh empty queue, so the loop below does nothing.
                    var savedQueue = JsonConvert.DeserializeObject<ConcurrentQueue<string>>(binData) ?? new ConcurrentQueue<string>();
                    _log?.Debug($"Count after deserializing - {savedQueue.Count}");

                    while (!savedQueue.IsEmpty)
                    {
                        if (savedQueue.TryDequeue(out var path))
                        {
                            _fileQueue.Enqueue(path);
                            _log?.Debug($"Enqueue '{path}' in Queue");
                            continue;
                        }
                        _log?.Debug("Error while dequeue for :: " + _key);
                    }
                }
                catch (Exception ex)
                {
                    _log?.Warn($"Error in LoadQueueFromBin. Exception :: {ex.Message}");
                }
            }
            _log?.Debug("Releasing mutex name :: " + keyResource);
        }

        /// <summary>
        /// Adds an existing file to the upload queue, saves the queue and starts a background
        /// drain; a null or missing file is ignored. The drain is fire-and-forget, so Enqueue
        /// returns before any upload happens. StartUploadFiles uses its own lock, so an upload in
        /// progress does not block enqueues.
        /// </summary>
        public void Enqueue(FileInfo fileToBeUpload)
        {
            var keyResource = string.Intern(_key + "_enqueue");
            _log?.Debug("Accquiring mutex name :: " + keyResource);
            lock (keyResource)
            {
                try
                {
                    _log?.Debug("Entered mutex: " + keyResource);
                    // Refresh so Exists reflects the disk now, not the moment the FileInfo was
                    // created.
                    fileToBeUpload?.Refresh();
                    if (fileToBeUpload == null || !fileToBeUpload.Exists) return;

                    _fileQueue.Enqueue(fileToBeUpload.FullName);
                    _log?.Debug($"Enqueue '{fileToBeUpload.FullName}' in Queue");

                    // Saved before the upload starts, so the path survives a restart even if the
                    // drain never runs.
                    SaveFileToBin();

                    StartUploadFilesAsync();
                }
                catch (Exception ex)
                {
                    _log?.Warn($"Error in Enqueue. Exception :: {ex.Message}");
                }
            }
            _log?.Debug("Releasing mutex name :: " + keyResource);
        }

        /// <summary>
        /// Lets callers drain whatever is already queued, such as files left by earlier failures,
        /// without adding a new file.
        /// </summary>
        public void UploadRetry()
        {
            _log?.Debug($"start uploading retry file for :: {_key}");
            StartUploadFilesAsync();
        }

        /// <summary>
        /// Declared async void, so the caller can't await it or see its exceptions; the work runs
        /// on a thread-pool thread.
        /// </summary>
        public async void StartUploadFilesAsync()
        {
            await Task.Run(() => { StartUploadFiles(); });
        }
        /// <summary>
        /// Drains the queue one file at a time under the '_uploadfile' lock, so only one drain per
        /// request type runs at once; other callers wait and then find a shorter or empty queue.
        /// Files that are missing or blank, or that give an empty payload, leave the queue for
        /// good. Failed uploads are collected and re-added at the end, and then the queue is saved.
        /// Each file costs at least two seconds because of the sleeps before and after it.
        /// </summary>
        public void StartUploadFiles()
        {
            // With no connection nothing is dequeued, so the queue and the bin file stay as they
            // are until the next call.
            if (!NetworkUtils.InternetConnectionAvailable)
            {
                _log?.Warn($"No internet connection available. So, returning from {nameof(StartUploadFiles)} for :: {_key}");
                return;
            }
            var keyResource = string.Intern(_key + "_uploadfile");
            _log?.Debug("Accquiring mutex name :: " + keyResource);
            lock (keyResource)
            {
                _log?.Debug("Entered mutex: " + keyResource);
                // Holds failed paths for this pass only; putting them straight back into
                // _fileQueue would keep the while loop retrying them without end.
                ConcurrentQueue<string> failedQueue = new ConcurrentQueue<string>();
                try
                {
                    _log?.Debug($"Start uploading file from file_upload Queue for :: {_key}. Count = {_fileQueue.Count}");
                    while (!_fileQueue.IsEmpty)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        var filepath = string.Empty;
                        var channel = ChannelType.ToString().ToLower();
                        _log?.Debug($"Channel type :: {channel}");
                        try
                        {
                            if (!_fileQueue.TryDequeue(out filepath) || string.IsNullOrWhiteSpace(filepath))
                            {
                                _log?.Debug("Error while dequeue for :: " + _key);
                                continue;
                            }
                            _log?.Debug($"Dequeue file from file_upload Queue for :: {_key}. File path - {filepath}");
                            var fileInfo = new FileInfo(filepath);
                            if (!fileInfo.Exists)
                            {
                                _log?.Debug($"File not found for path - {filepath}");
                                continue;
                            }
                            _log?.Debug($"Reading file content for :: {_key}. File path - {filepath}");
                            var fileData = FileSystemUtils.ReadLineWithPermission(fileInfo, true, true);
                            _log?.Debug($"Read file content for :: {_key}. File path - {filepath}");

                            if (string.IsNullOrWhiteSpace(fileData))
                            {
                                _log?.Debug($"Empty data found for file - {filepath}");
                                continue;
                            }
                            IIncidentPayloadManager payloadPrep = null;
                            IUploadPayloadManager uploader = null;
                            if (ChannelType == DataUploadChannelType.IoT)
                            {
                                _log?.Debug($"IoT :: Preparing payload for file - {fileInfo.FullName}.");

                                payloadPrep = new PayloadPreparationForIoT();
                                uploader = new UploadPayloadViaIoT(eventTopicKey: DataCollectionType.RequestType.ToString().ToLower(), _log);
                            }
                            else if (ChannelType == DataUploadChannelType.Kinesis)
                            {
                                _log?.Debug($"Kinesis :: Preparing payload for file - {fileInfo.FullName}.");

                                payloadPrep = new PayloadPreprationForKinesis();

                                // Partition keys apply only to the Kinesis subclass, so the cloud
                                // config is built only when this instance is one.
                                var onKinesisSQS = this as OnRequestKinesisSQS;
                                if (onKinesisSQS != null)
                                {
                                    string partitionKeys = string.Empty;

                                    // Uses the key stored for this path by
                                    // UpdatePartitionKeyToBin. With no stored key or no manager,
                                    // it falls back to a UniqueId partition key from the latest
                                    // Kinesis config.
                                    if (!(KinesisPartitionKeyBinManager?.TryGetValue(fileInfo.FullName, out partitionKeys) ?? false))
                                    {
                                        partitionKeys = PartitionKeyManagerFactory.CreateFactory(PartitionKeyEnum.UniqueId, AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig(), _log).GetPartitionKey();
                                    }
                                    _log?.Debug($"Partition key for file - {fileInfo.FullName} is - {partitionKeys}");
                                    uploader = new UploadDataViaKinesis(onKinesisSQS.GetCloudConfig(partitionKeys), _log);
                                }
                            }
                            else
                            {
                                _log?.Debug($"'{ChannelType}' not implemented");
                                throw new NotImplementedException($"'{ChannelType}' not implemented");
                            }

                            string payload = payloadPrep.PrepareIncidentPayload(fileData);
                            if (string.IsNullOrWhiteSpace(payload))
                            {
                                _log?.Debug($"Empty payload found for file - {fileInfo.FullName}");
                                continue;
                            }

                            bool status = false;
                            try
                            {
                                _log?.Debug($"Try Uploading data for request-type '{DataCollectionType.RequestType}' via '{ChannelType}'. FIle - {fileInfo.FullName}");
                                status = uploader.UploadPayload(payload);
                                _log?.Debug($"Completed Uploading data for request-type '{DataCollectionType.RequestType}' via '{ChannelType}'. FIle - {fileInfo.FullName}. Status = {status}");
                            }
                            catch (IoTException ioEx)
                            {
                                _log?.Error($"Error in uploading data for request-type '{DataCollectionType.RequestType}' via '{ChannelType}'. Exception :: {ioEx.Message}");
                                _log?.Debug($"Adding file to retry queue - {filepath}");
                                _log?.Debug($"Before move to retry queue count - {failedQueue?.Count}");
                                failedQueue.Enqueue(filepath);
                                _log?.Debug($"After move to retry queue count - {failedQueue?.Count}");
                                break;
                            }
                            catch (Exception ex)
                            {
                                _log?.Error($"Error in uploading data for request-type '{DataCollectionType.RequestType}' via '{ChannelType}'. Exception :: {ex.Message}");
                            }

                            if (status == false)
                            {
                                _log?.Warn($"Unable to upload data for request-type '{DataCollectionType.RequestType}' via '{ChannelType}'");

                                _log?.Debug($"Before move to retry queue count - {failedQueue?.Count}");
                                failedQueue.Enqueue(filepath);
                                _log?.Debug($"After move to retry queue count - {failedQueue?.Count}");

                                continue;
                            }

                            _log?.Debug($"Move file to uploaded folder to upload file {filepath}");

                            var uploadDir = new DirectoryInfo(DataCollectionType.ExecuterDataDir.FullName + @"\uploaded\" + channel);
                            _log?.Debug($"Checking if uploaded folder exists - {uploadDir.FullName}");
                            if (!uploadDir.Exists)
                            {
                                _log?.Debug($"Creating uploaded folder - {uploadDir.FullName}");
                                uploadDir.Create();
                            }

                            try
                            {
                                _log?.Debug($"Trying to make room for file to be uploaded. File name - {fileInfo.FullName}. Dir path - {uploadDir.FullName}");
                                // The backlog limit in MB comes from
                                // 'general.realtimeBacklogSizeMB', or 50 when that is absent. A
                                // failure while making room is only logged, and the move below
                                // still happens.
                                float folderSizeBackLog = TaConfigurationFile.Instance.ReadFloat("general.realtimeBacklogSizeMB") ?? DEFAULT_BACKLOG_SIZE;
                                _log.Debug($"backlog size for upload folder - {folderSizeBackLog}");
                                new FolderSizeManager(uploadDir, folderSizeBackLog).MakeRoomFor(fileInfo);
                                _log.Debug($"Completed action of make room. - {filepath}");
                            }
                            catch (Exception ex)
                            {
                                _log?.Debug($"Error in make room for file - {ex.Message}");
                            }

                            _log?.Debug($"Move file to uploaded folder to upload file {filepath}");
                            var originalPath = fileInfo.FullName;
                            // If the move throws, for example because a file with that name is
                            // already there, the outer catch logs it. The path was already
                            // dequeued and is not re-added.
                            fileInfo.MoveTo(uploadDir + @"\" + fileInfo.Name);

                            // Uses the path captured before MoveTo, because MoveTo changes
                            // fileInfo.FullName to the new location.
                            RemoveFromCachingBinManagers(originalPath);
                        }
                        catch (Exception ex)
                        {
                            _log?.Warn($"Error in uploading file '{filepath}' for ChannelType '{ChannelType}'. Exception :: {ex.Message}");
                        }
                        finally
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(1));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log?.Debug($"Error in Uploading file from file_upload Queue. Exception :: {ex.Message}");
                }
                // Runs even if the loop ended early, so failed files go behind any still-queued
                // ones and the whole queue is written back to the bin file.
                try
                {
                    _log.Debug($"Adding back failed files to main queue for retry. Retry Queue Count - {failedQueue.Count}. FIle Queue count - {_fileQueue.Count}");
                    while (!failedQueue.IsEmpty)
                    {
                        if (failedQueue.TryDequeue(out var path) && !string.IsNullOrWhiteSpace(path))
                        {
                            _log?.Debug($"Enqueue failed file to main queue for retry. File path - {path}");
                            _fileQueue.Enqueue(path);
                            continue;
                        }
                        _log?.Debug("Error while dequeue for retry queue for :: " + _key);
                    }
                    _log?.Debug($"Saved failed files to bin for retry. Retry Queue Count - {failedQueue.Count}. FIle Queue count - {_fileQueue.Count}");
                    SaveFileToBin();
                }
                catch (Exception ex)
                {
                    _log?.Debug($"Error in DeQueue failed files in file_upload Queue. Exception :: {ex.Message}");
                }
            }
            _log?.Debug("Releasing mutex name :: " + keyResource);
        }

        /// <summary>
        /// Records the partition key a file should be sent with, keyed by the file's full path, and
        /// saves the cache at once; StartUploadFiles later looks the path up. Calls for non-Kinesis
        /// channels do nothing. The key is computed now from the latest Kinesis config, not at
        /// upload time.
        /// </summary>
        public void UpdatePartitionKeyToBin(DataUploadChannelType channelType, PartitionKeyEnum pkValue, FileInfo fileInfo)
        {
            var keyResource = string.Intern(_key + "_UpdatePartitionKeyToBin");
            _log?.Debug("Accquiring mutex name :: " + keyResource);
            lock (keyResource)
            {
                _log?.Debug("Entered mutex: " + keyResource);
                try
                {
                    // for kinesis only partition key needed
                    if (channelType != DataUploadChannelType.Kinesis) return;

                    var partitionKey = PartitionKeyManagerFactory.CreateFactory(pkValue, AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig(), _log).GetPartitionKey();
                    KinesisPartitionKeyBinManager.AddOrUpdate(fileInfo.FullName, partitionKey);

                    KinesisPartitionKeyBinManager.Save();
                }
                catch (Exception ex)
                {
                    _log?.Debug($"Error in UpdatePartitionKeyToBin. Exception :: {ex.Message}");
                }
            }
            _log?.Debug("Releasing mutex name :: " + keyResource);
        }

        private bool CompressData(string data, out string outputData)
        {
            outputData = string.Empty;
            try
            {
                using (var rawFileStream = new MemoryStream())
                {
                    using (var writer = new StreamWriter(rawFileStream))
                    {
                        try
                        {
                            writer.Write(data);
                            writer.Flush();
                            rawFileStream.Seek(0, SeekOrigin.Begin);
                            using (var compresstream = new MemoryStream())
                            {
                                CompressionHelper.Compress(rawFileStream, compresstream);
                                outputData = Convert.ToBase64String(compresstream.ToArray());
                                if (!string.IsNullOrEmpty(outputData))
                                {
                                    return true;
                                }
                            }
                        }
                        catch (Exception exZip)
                        {
                            _log?.Warn("Error in compress data - " + exZip.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Warn($"Error in CompressData. Exception :: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Writes the whole queue to BinFilePath as a JSON array of paths. An empty queue
        /// serializes to '[]', which is not blank, so it is still written, and LoadQueueFromBin
        /// later loads nothing from it. It shares the '_BinFile' lock with LoadQueueFromBin.
        /// </summary>
        private void SaveFileToBin()
        {
            var keyResource = string.Intern(_key + "_BinFile");
            _log?.Debug("Accquiring mutex name :: " + keyResource);
            lock (keyResource)
            {
                try
                {
                    _log?.Debug("Entered mutex: " + keyResource);
                    _log?.Debug($"Writing data to bin file - {BinFilePath.FullName}. Count - {_fileQueue?.Count}");
                    var strData = JsonConvert.SerializeObject(_fileQueue);
                    if (string.IsNullOrWhiteSpace(strData))
                    {
                        _log?.Debug($"Empty data found for file - {BinFilePath.FullName}");
                        return;
                    }
                    _log?.Debug("Writing data to bin file - " + BinFilePath.FullName + ". Data - " + strData);
                    FileSystemUtils.WriteLine(BinFilePath, strData, false, true, false);
                }
                catch (Exception ex)
                {
                    _log?.Warn($"Error in SaveFileToBin. Exception :: {ex.Message}");
                }
            }
            _log?.Debug("Releaseing mutex name :: " + keyResource);
        }

        /// <summary>
        /// Removes an uploaded file's original path from every caching manager, so the
        /// partition-key cache drops paths that have moved away.
        /// </summary>
        private void RemoveFromCachingBinManagers(string key)
        {
            string value = default(string);
            try
            {
                foreach (CachingBinManager manager in (_cachingBinManagers) ?? Enumerable.Empty<CachingBinManager>())
                {
                    manager.TryRemove(key, out value);
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Reuses the partition-key manager if one is already set and otherwise creates it in
        /// ExecuterDataDir; the returned array holds exactly that one manager.
        /// </summary>
        private IEnumerable<CachingBinManager> GetCachingBinManagers(AbsDataUploadSQS instance)
        {
            instance.KinesisPartitionKeyBinManager = instance.KinesisPartitionKeyBinManager ?? new CachingBinManager(new FileInfo(
                Path.Combine(instance.DataCollectionType.ExecuterDataDir.FullName, "partition_key_cache.bin")), _opsMutex);

            return new[] { instance.KinesisPartitionKeyBinManager };
        }
    }
}
