/*
 * Turns change notifications into upload-ready payloads: senders hand over data-file paths, which
 * are queued, then read, reshaped into JSON, built into payload bins and handed to
 * AbsDataUploadSQS. OnChangeExecuter is a lazily created singleton, and its operations, singleton
 * creation and the retry timer all serialize on the one static _opsMutex. RegisterEvents must run
 * first: it sets the processing action that ReceiveNotification and Notified invoke, syncs sender
 * registrations with the config, drains the queue once and starts the retry timer. Registration
 * updates, queue processing and timer runs each re-check CanCollect, so changes to config,
 * consent, plan or whitelists apply on the next call.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Service.OnRequest;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnChange
{
    /// <summary>
    /// It is passed as `this` to AnalyticsShouldHelper.ShouldCollect, AbsDataUploadSQS.GetInstance
    /// and helper calls such as CreatePayload, which is why it implements the consent,
    /// data-collection and Techpulse interfaces alongside the notification and subscriber ones.
    /// </summary>
    public sealed class OnChangeExecuter : IOnRequestDataCollection, IOnChangeNotificationReciever, ISubscriber<TaConfigurationFile>, IAnalyticsConsentHelper, ITechpulseData
    {
        /// <summary>
        /// C# lock is re-entrant on the same thread, so a method already holding this lock can call
        /// CanCollect, UpdateAddRemoveEvent or ProcessDataFilesData, which lock it again, without
        /// deadlocking. The same object is also handed to the retry timer.
        /// </summary>
        private static readonly object _opsMutex = new object();
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnChangeExecuter));
        /// <summary>
        /// Holds full paths of data files awaiting processing. A path leaves the queue when it is
        /// dequeued, and only paths that failed at the JSON-write or payload step are put back, at
        /// the end of a pass.
        /// </summary>
        private readonly CachingConcurrentQueue _dataFilesQueue;
        private static OnChangeExecuter _instance = null;
        /// <summary>
        /// Null until RegisterEvents assigns it; Notified invokes it with ?. so a config
        /// notification before registration does nothing here.
        /// </summary>
        private Action _dataFilesQueuePrcessingAction;

        /// <summary>
        /// Its callback, InvokeTimerThread, retries queued files and pending uploads between
        /// notifications.
        /// </summary>
        private readonly TimerActionUtils _retryFileUploadTimer;

        private OnChangeExecuter()
        {
            // The caching file for the queue lives directly in the executer data directory.
            this._dataFilesQueue = new CachingConcurrentQueue(new FileInfo(ExecuterDataDir.FullName + "\\data_files_queue_caching.bin"), LOG);
            // The timer is only created here; RegisterEvents starts it, and each run of
            // InvokeTimerThread stops and restarts it.
            this._retryFileUploadTimer = new TimerActionUtils(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), () =>
            {
                InvokeTimerThread();
            }, _opsMutex, false);
        }

        /// <summary>
        /// OnChange Executer
        /// </summary>
        public static OnChangeExecuter Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each creating an
                // instance.
                if (_instance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new OnChangeExecuter();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Dir Info object for data. 
        /// </summary>
        public DirectoryInfo ExecuterDataDir
        {
            get
            {
                // Both the queue's caching file and the JsonFile subfolder written by
                // ProcessDataFilesData are under this directory.
                return TouchpointAnalyticsClientConstants.OnChangeDirInfo;
            }
        }

        /// <summary>
        /// OnRequest Event Type
        /// </summary>
        public OnRequestTypeEnum RequestType
        {
            get
            {
                return OnRequestTypeEnum.ONCHANGE;
            }
        }
        
        /// <summary>
        /// OnRequest Event Name
        /// </summary>
        public string Name
        {
            get { return "OnChangeExecuter"; }
        }

        /// <summary>
        /// Can Collect ?
        /// </summary>
        /// <returns>True / False</returns>
        public bool CanCollect()
        {
            // Gates run in order and any failure returns false: config enabled, TPM deployer,
            // consent, plan. Passing those still needs a tenant or device whitelist hit. Example:
            // all four pass, tenant not listed, device serial listed, so the result is true.
            lock (_opsMutex)
            {
                try
                {
                    var isOnChangeConfigEnable = OnChangeConfig.Instance?.Enable ?? false;
                    LOG.Debug($"OnChange Enable status :: {isOnChangeConfigEnable}");
                    if (!isOnChangeConfigEnable)
                    {
                        return false;
                    }
                    
                    if (!this.CheckDeployerIsTPM(LOG))
                    {
                        LOG?.Info("Deployer is not TPM");
                        return false;
                    }

                    if (!AnalyticsShouldHelper.ShouldCollect(this, LOG))
                    {
                        LOG.Info("Has no valid consent");
                        return false;
                    }

                    if (!IsPlanAllowed())
                    {
                        LOG.Info("Plan is not allowed for current entitlement");
                        return false;
                    }

                    // The tenant list is checked first; the device list is consulted only when the
                    // tenant does not match.
                    if (IsTenantWhitelisted())
                    {
                        LOG.Info("tenant whitelisted ");
                        return true;
                    }

                    if (IsDeviceWhitelisted())
                    {
                        LOG.Info("device whitelisted ");
                        return true;
                    }

                    LOG.Debug("Has not valid consent.");
                    return false;
                }
                catch (Exception ex)
                {
                    // An exception in any gate is logged and the method falls through to false, so
                    // collection stays off on errors.
                    LOG.Warn("Error in CanCollect. Exception :: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Check Device SN is whitelisted.
        /// </summary>
        /// <returns></returns>
        private bool IsDeviceWhitelisted()
        {
            // A "*" entry allows every device without reading the serial number.
            if (OnChangeConfig.Instance?.WhitelistedSN?.Contains("*") == true)
            {
                return true;
            }

            // The serial number is lowercased before the lookup, so a device reporting "ABC123" is
            // looked up as "abc123".
            var serialNumber = SystemInfoUtils.DeviceSerialNumber.ToLower();
            if (OnChangeConfig.Instance?.WhitelistedSN?.Contains(serialNumber) == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check for whitelisted tenant
        /// </summary>
        /// <returns>true / false</returns>
        private bool IsTenantWhitelisted()
        {
            // A "*" entry allows every tenant without asking for the tenant ID.
            if (OnChangeConfig.Instance?.WhitelistedTenantId.Contains("*") ?? false)
            {
                return true;
            }

            // A null tenant ID becomes an empty string, which matches only if the list holds an
            // empty entry.
            var tenantId = this.GetTenantID(LOG) ?? string.Empty;
            if (OnChangeConfig.Instance?.WhitelistedTenantId.Contains(tenantId) ?? false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check for plan allowed
        /// </summary>
        /// <returns>true / false</returns>
        private bool IsPlanAllowed()
        {
            // A "*" entry allows any plan without reading the JWT.
            if (OnChangeConfig.Instance?.PlanAllowed?.Contains("*") == true)
            {
                return true;
            }

            var jwtHelper = new JwtTokenInformationHelper();
            // The ignore-case set only merges entitlements that differ by case; matching against
            // PlanAllowed uses that collection's own Contains. A null entitlement array gives an
            // empty set and a false result.
            var clientEntitlements = new HashSet<string>(jwtHelper.GetEntitlements() ?? new string[] { }, StringComparer.OrdinalIgnoreCase);
            foreach (var entitlement in clientEntitlements ?? Enumerable.Empty<string>())
            {
                if (OnChangeConfig.Instance?.PlanAllowed?.Contains(entitlement) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Subscribe notification from pub-sub.
        /// </summary>
        /// <param name="publisher">pub</param>
        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            lock (_opsMutex)
            {
                // Only a V2 publisher can receive error reports; for a plain publisher a failure
                // here is swallowed.
                IPublisherV2<TaConfigurationFile> publisherInstance = null;
                try
                {
                    if (publisher is IPublisherV2<TaConfigurationFile> v2Instance)
                    {
                        publisherInstance = v2Instance;
                    }

                    // As per the Verify configuration the topics can be change.                    
                    UpdateAddRemoveEvent();
                    // Queued files are drained after a config change; the action runs on a worker
                    // that waits on _opsMutex until this method returns.
                    this._dataFilesQueuePrcessingAction?.Invoke();
                    return;
                }
                catch (Exception ex)
                {
                    publisherInstance?.OnError(this, ex);
                }
            }
        }

        /// <summary>
        /// Process IOnChange notification from sender
        /// Enqueue OnChangeEventsArgs for further processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventsArgs"></param>
        public void ReceiveNotification(IOnChangeNotificationSender sender, OnChangeEventsArgs eventsArgs)
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG.Debug($"{sender?.Name} sends message.");

                    // Null arguments or a null file list become an empty list, so nothing is
                    // queued and no processing is started.
                    var files = eventsArgs?.Files?.ToList() ?? new List<FileInfo>();
                    if (files.Count <= 0)
                    {
                        LOG.Debug($"No valid file(s) data found from '{sender?.Name}'");
                        return;
                    }

                    foreach (var file in files)
                    {
                        // Only full paths are stored; the file contents are read later in
                        // ProcessDataFilesData.
                        this._dataFilesQueue.Enqueue(file.FullName);
                    }
                    // The action hands processing to a worker, so this method returns once the
                    // paths are queued.
                    this._dataFilesQueuePrcessingAction.Invoke();
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in ReceiveNotification. Exception :: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Register Events.
        /// </summary>
        /// <returns>True / False</returns>
        public bool RegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    // The action is assigned before the CanCollect check so later notifications
                    // can start processing even when this call returns false.
                    this._dataFilesQueuePrcessingAction = new Action(() =>
                    {
                        this.ProcessDataFilesDataAsync();
                    });

                    if (!CanCollect())
                    {
                        return false;
                    }

                    UpdateAddRemoveEvent();

                    //Start EventData upload-file processing Pipeline...
                    this.ProcessDataFilesData();

                    //Start retry timer thread.
                    this._retryFileUploadTimer.Start();

                    // Pending uploads held by the upload queue are retried at startup, not only on
                    // timer runs.
                    AbsDataUploadSQS.GetInstance(this, OnChangeConfig.Instance).UploadRetry();

                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in RegisterEvents. Exception :: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// UnRegister Events.
        /// </summary>
        /// <returns>True / False</returns>
        public bool UnRegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    OnChangeEventRegistration.Instance.UnRegisterAllNotificationSender();
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in UnRegisterEvents. Exception :: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Invoke Timer Thread
        /// This thread is invoked periodically to push 
        ///     -> any retry files or 
        ///     -> any pending file in SQS DIR.
        /// </summary>
        private void InvokeTimerThread()
        {
            lock (_opsMutex)
            {
                try
                {
                    // Stopping here and restarting in the finally block brackets the run, so the
                    // timer resumes on every path, including a failed CanCollect or an exception.
                    this._retryFileUploadTimer.Stop();

                    //Check Client can collect Data.
                    if (!CanCollect())
                    {
                        return;
                    }

                    //Start EventData upload-file processing Pipeline...
                    this.ProcessDataFilesData();


                    AbsDataUploadSQS.GetInstance(this, OnChangeConfig.Instance).UploadRetry();
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in InvokeTimerThread. Exception :: " + ex.Message);
                }
                finally
                {
                    this._retryFileUploadTimer.Start();
                }
            }
        }

        /// <summary>
        /// Update Add / Remove OnChange Events.
        /// </summary>
        private void UpdateAddRemoveEvent()
        {
            lock (_opsMutex)
            {
                try
                {
                    //Check Client can collect Data.
                    if (!CanCollect())
                    {
                        return;
                    }

                    var onChangeRegistry = OnChangeEventRegistration.Instance;
                    // A null handler set is replaced by an empty dictionary, so the loop simply
                    // does nothing.
                    foreach (var item in onChangeRegistry.GetOnChangeEventHandlerSet ?? new ConcurrentDictionary<string, OnChangeEventHandlerModel>())
                    {
                        var sender = item.Value.Sender;
                        // The data-class key comes from the sender's data class type and is
                        // trimmed; a blank key leaves that sender's registration as it is.
                        var dataClassKey = (sender.DataClassType.GetDataClassKeyValue() ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(dataClassKey))
                        {
                            continue;
                        }

                        // Example: if the config has an entry for key "k", that sender is
                        // registered; if "k" was removed from the config, the sender is
                        // unregistered on the next notification.
                        if (OnChangeConfig.Instance[dataClassKey] != null)
                        {
                            onChangeRegistry.RegisterNotificationSender(sender);
                            continue;
                        }

                        onChangeRegistry.UnRegisterNotificationSender(sender);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in RegisterEvents. Exception :: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// async void because the processing action is a plain Action; awaiting inside the try
        /// keeps worker exceptions from escaping unobserved. The caller gets control back at the
        /// await, and the worker then waits for _opsMutex.
        /// </summary>
        private async void ProcessDataFilesDataAsync()
        {
            try
            {
                //Task async wait done as it returns void, as the callback is Action and not Func<Task>
                await Task.Run(() => this.ProcessDataFilesData());
            } catch (Exception ex)
            {
                LOG.Warn("Error in ProcessDataFilesDataAsync. Exception " + ex.Message);
            }
                
        }
        /// <summary>
        /// Process data-file queue data for SQS Upload.
        /// NOTE : MUST BE CALLED FROM A WORKER THREAD AND NOT THE SUBSCRIBER THREAD.
        /// </summary>
        private void ProcessDataFilesData()
        {
            lock (_opsMutex)
            {
                // Failed paths gather here and rejoin the main queue only after the loop, because
                // re-queueing them inside it would keep the queue non-empty and retry the same
                // file without end in one pass.
                var retryFilesQueue = new ConcurrentQueue<string>();
                try
                {
                    //Check Client can collect Data.
                    if (!CanCollect())
                    {
                        return;
                    }

                    // UNIFIEDAGENT is the channel when the config or its channel type is missing.
                    var channelType = OnChangeConfig.Instance?.ChannelType ?? DataUploadChannelType.UNIFIEDAGENT; //default channelType-> UnifiedAgent if not found in config.
                    while (!this._dataFilesQueue.IsEmpty)
                    {
                        try
                        {
                            // A failed dequeue or a blank path is skipped; a path whose file no
                            // longer exists is dropped without retry.
                            if (!this._dataFilesQueue.TryDequeue(out var itemDataFilePath) ||
                                string.IsNullOrWhiteSpace(itemDataFilePath))
                            {
                                continue;
                            }

                            var dataFileInfo = new FileInfo(itemDataFilePath);
                            if (!dataFileInfo.Exists)
                            {
                                continue;
                            }

                            // Source files with empty content, unparsable JSON or no data items
                            // are deleted and never retried.
                            var dataLineFromMonitorFile =
                                dataFileInfo.ReadLineWithPermission(true, true);
                            if (string.IsNullOrWhiteSpace(dataLineFromMonitorFile))
                            {
                                LOG.Debug($"No data found after decrypting file '{dataFileInfo}'");
                                dataFileInfo?.DeleteFile();
                                continue;
                            }

                            SenderMessageDataModel messageData = null;
                            try
                            {
                                // Malformed JSON is swallowed so that it takes the same null path
                                // below.
                                messageData = JsonConvert.DeserializeObject<SenderMessageDataModel>(dataLineFromMonitorFile);
                            }
                            catch (JsonException) { }
                            if (messageData == null)
                            {
                                LOG.Debug($"Unable to DeserializeObject for file '{dataFileInfo}'");
                                dataFileInfo?.DeleteFile();
                                continue;
                            }

                            // A null list counts as empty.
                            if ((messageData.Data?.Count ?? 0) <= 0)
                            {
                                LOG.Debug($"No List of data found in file '{dataFileInfo}'");
                                dataFileInfo?.DeleteFile();
                                continue;
                            }

                            // Each item is wrapped under the data-class key. Example: DataClassKey
                            // "m1" with Data [a, b] becomes [{"m1": a}, {"m1": b}].
                            var monitorName = messageData.DataClassKey;
                            var payloadBinContentList = new List<JObject>();
                            foreach (var item in messageData.Data)
                            {
                                try
                                {
                                    var msg = new JObject { { monitorName, item } };
                                    payloadBinContentList.Add(msg);
                                }
                                catch
                                {
                                    // No-Op
                                }
                            }

                            // If every item failed to wrap, the list is empty and the source file
                            // is deleted.
                            if (payloadBinContentList?.Count <= 0)
                            {
                                dataFileInfo?.DeleteFile();
                                continue;
                            }

                            var payloadBinContentListAsString = JsonConvert.SerializeObject(payloadBinContentList);
                            if (string.IsNullOrWhiteSpace(payloadBinContentListAsString))
                            {
                                dataFileInfo?.DeleteFile();
                                continue;
                            }

                            //--------
                            //Write to JSON file.
                            var jsonFileInfo = new FileInfo(this.ExecuterDataDir.FullName + "\\JsonFile\\" + dataFileInfo.Name);
                            // The JSON goes to JsonFile under the data directory with the source
                            // file's name; if writing fails, the source path is kept for retry.
                            var fileCreated = jsonFileInfo.WriteLine(payloadBinContentListAsString);
                            if (!fileCreated)
                            {
                                retryFilesQueue.Enqueue(itemDataFilePath);
                                continue;
                            }

                            //---------------------
                            //Create payload.
                            //---------------------
                            var payloadJsonFiles = new[] { jsonFileInfo };
                            // CreatePayload turns the JSON file into payload bin files for the
                            // channel and reports intermediate files to clean up afterward.
                            if (!this.CreatePayload(payloadJsonFiles.ToList(), channelType, LOG, out var payloadBinFiles, out var intermediateFilesToBeDeleted))
                            {
                                // Retried from the source file, which is kept until the payload is made.
                                retryFilesQueue.Enqueue(itemDataFilePath);
                                continue;
                            }

                            //Delete original encrypted file...
                            dataFileInfo.DeleteFile();

                            // The partition key comes from the configured data class whose key
                            // equals the message's key, for example an entry "m1" for messages of
                            // "m1", and is PartitionKeyPhysical when there is no such entry.
                            var partitionKeyToBeUploaded = OnChangeConfig.Instance?.DataClasses?.FirstOrDefault(x => x.DataClassKey == monitorName)?.PartitionKey ?? PartitionKeyEnum.PartitionKeyPhysical;
                            //Finally enque the FilesPath in SQS Queue for further upload.
                            foreach (var payloadBinFile in payloadBinFiles)
                            {
                                // The partition key is written into each bin before the bin is
                                // queued for upload.
                                AbsDataUploadSQS.GetInstance(this, OnChangeConfig.Instance).UpdatePartitionKeyToBin(channelType, partitionKeyToBeUploaded, payloadBinFile);
                                AbsDataUploadSQS.GetInstance(this, OnChangeConfig.Instance).Enqueue(payloadBinFile);
                            }

                            //Check intermediate file for delete.
                            if (intermediateFilesToBeDeleted != null)
                            {
                                // Intermediate files are removed only after all bins have been
                                // queued.
                                FileSystemUtils.DeleteFiles(intermediateFilesToBeDeleted.ToList(), LOG);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A per-file exception is logged and the loop moves to the next path;
                            // the failing path was already dequeued and is not put back.
                            LOG.Warn("Error while processing data file queue. Exception :: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error while processing data file. Exception :: " + ex.Message);
                }

                try
                {
                    // Retry paths are returned to the main queue here, so the next timer run or
                    // notification picks them up.
                    while (!retryFilesQueue.IsEmpty)
                    {
                        if (retryFilesQueue.TryDequeue(out var itemRetry))
                        {
                            this._dataFilesQueue.Enqueue(itemRetry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error pushing retry files in data-file queue processing data file. Exception :: " + ex.Message);
                }
            }
        }
    }
}
