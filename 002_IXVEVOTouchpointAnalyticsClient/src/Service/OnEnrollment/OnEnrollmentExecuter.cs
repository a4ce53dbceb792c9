/*
 * Keeps a single shared instance that, once a device is enrolled and collection is allowed,
 * gathers data from the core, service and DB providers, saves the results to per-provider cache
 * files, packs the collected files into payloads and queues them for upload through
 * AbsDataUploadSQS. The enrolled flag is kept in memory and in a JSON cache file. It changes when
 * OnEnrollmentEventHandler raises enrollment or tenant-change events. RegisterEvents must run
 * first, because it creates the upload action and the retry timer that the event handlers, the
 * timer callback and Notified use. Most state changes are serialized on _opsMutex, while a
 * separate lock keeps upload runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.OnRequest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace IXVEVO.TouchpointAnalyticsClient.Service.OnEnrollment
{
    public sealed class OnEnrollmentExecuter : IOnRequestDataCollection, IAnalyticsConsentHelper, ISubscriber<TaConfigurationFile>, ITechpulseData
    {
        /// <summary>
        /// Guards Notified only, so config notifications are serialized apart from the enrollment
        /// operations.
        /// </summary>
        private static readonly object _notifiedMutex = new object();
        /// <summary>
        /// Shared by singleton creation, the event handlers, FlushDir, CanCollect, register and
        /// unregister, and the retry timer. The lock is re-entrant on one thread, so FlushDir and
        /// CanCollect can be called from code already holding it.
        /// </summary>
        private static readonly object _opsMutex = new object();
        /// <summary>
        /// Held for a whole UploadFiles run, so at most one collection and upload pass runs at a
        /// time, whichever thread starts it.
        /// </summary>
        private static readonly object _uploadFileOpsMutex = new object();
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentExecuter));
        private static OnEnrollmentExecuter _instance = null;
        /// <summary>
        /// Each of the three task helpers owns its caching object. UploadFiles asks the helpers for
        /// tasks, and the upload and flush code reads and reloads their caches.
        /// </summary>
        private readonly OnEnrollmentServiceProviderTaskHelper _serviceProviderTaskHelper = new OnEnrollmentServiceProviderTaskHelper(new OnEnrollmentServiceProviderCaching());
        private readonly OnEnrollmentCoreProviderTaskHelper _coreProviderTaskHelper = new OnEnrollmentCoreProviderTaskHelper(new OnEnrollmentCoreProviderCaching());
        private readonly OnEnrollmentDBProviderTaskHelper _dbProviderTaskHelper = new OnEnrollmentDBProviderTaskHelper(new OnEnrollmentDBProviderCaching());
        private readonly OnEnrollmentEventHandler _eventHandler;
        /// <summary>
        /// The JSON file holding the cached set, including the DeviceEnrolled flag. It sits inside
        /// the directory that FlushDir deletes.
        /// </summary>
        private readonly FileInfo _agentRegFileInfo;

        /// <summary>
        /// Stays null until RegisterEvents builds it, so events and timer ticks that arrive earlier
        /// update state but trigger no upload.
        /// </summary>
        private Action _actionOnConfigNotification;
        /// <summary>
        /// The constructor replaces this initial value with the contents of the cache file. Keys
        /// are matched ignoring case.
        /// </summary>
        private Dictionary<string, object> _cachedSet = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded on first use of Value. Notified swaps in a refreshed instance when a config
        /// change arrives.
        /// </summary>
        private LazyFunc<OnEnrollmentConfig> _config;
        /// <summary>
        /// Created by RegisterEvents and started only when CanCollect passes. It is stopped and
        /// restarted around each tick and on config changes.
        /// </summary>
        private TimerActionUtils _retryFileUploadTimer;
        private OnEnrollmentExecuter()
        {
            _agentRegFileInfo = new FileInfo(Path.Combine(ExecuterDataDir.FullName , "agent_reg.cache"));
            // GetDataFromCache already returns an empty dictionary for a missing, blank or
            // unreadable file, so startup never fails on a bad cache. The copy gives the set
            // case-insensitive keys.
            _cachedSet = new Dictionary<string, object>(GetDataFromCache() ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
            // The config is built from OnEnrollmentConfig.GetConfig only when something first
            // reads _config.Value.
            _config = new LazyFunc<OnEnrollmentConfig>(() =>
            {
                return OnEnrollmentConfig.GetConfig();
            });
            _eventHandler = OnEnrollmentEventHandler.Instance;
            // The handlers are subscribed here, before RegisterEvents. An early enrollment event
            // can therefore still save the flag or flush the directory, even though no upload
            // action exists yet.
            _eventHandler.DeviceEnrollmentEvent +=DeviceEnrollmentEvent;
            _eventHandler.TenantIdChangeEvent += TenantIdChangeEvent;
        }
        public static OnEnrollmentExecuter Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from each building one.
                if (_instance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new OnEnrollmentExecuter();
                        }
                    }
                }

                return _instance;
            }
        }
        public string Name => nameof(OnEnrollmentExecuter);

        public OnRequestTypeEnum RequestType => OnRequestTypeEnum.OnEnrollee;

        public DirectoryInfo ExecuterDataDir => TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo;

        /// <summary>
        /// Returns a case-insensitive dictionary in every case. The file's entries are returned
        /// when it exists and parses, and an empty set otherwise. Every exception, including
        /// malformed JSON, is swallowed and also yields an empty set.
        /// </summary>
        private Dictionary<string, object> GetDataFromCache()
        {
            Dictionary<string, object> cache = null;
            try
            {
                // FileInfo caches its state from when it was created, so Refresh is needed for
                // Exists to reflect the disk now.
                _agentRegFileInfo?.Refresh();
                if (!(_agentRegFileInfo?.Exists ?? false))
                {
                    return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }
                string content = _agentRegFileInfo?.ReadLineWithPermission(true, true);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }
                // Newtonsoft maps JSON booleans to bool when the target type is object, which is
                // what the DeviceEnrolled lookups read back.
                cache = JsonConvert.DeserializeObject<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }
            catch (Exception)
            {
            }
            return new Dictionary<string, object>(cache ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses one of three cases from the new and cached status. New false saves false and
        /// flushes all collected data. New true with cached false saves true, seeds any missing
        /// provider caches and starts an upload. New true with cached true changes nothing, so a
        /// repeated enrollment event is a no-op.
        /// </summary>
        private void DeviceEnrollmentEvent(object sender,DeviceEnrollmentStatusEvent args)
        {
            lock (_opsMutex)
            {
               try
                {
                    // Convert.ToBoolean turns a null value into false, so an event without a value
                    // is handled as an un-enrollment. A value it cannot convert throws and lands
                    // in the catch below.
                    bool currentEnrollmentStatus = Convert.ToBoolean(args?.Value);

                    bool cachedEnrollmentStatus = false;
                    // TryGetValue with a bool out is the Commons.Utils extension over the object
                    // values; when the key is missing the out value is false, so a device with no
                    // cache file counts as not yet enrolled.
                    _cachedSet?.TryGetValue("DeviceEnrolled",out cachedEnrollmentStatus);

                    if(!currentEnrollmentStatus)
                    {
                        UpdateAndSaveCachedEnrollmentStatus(currentEnrollmentStatus);
                        FlushDir();
                    }
                    else if (currentEnrollmentStatus && !cachedEnrollmentStatus)
                    {
                        UpdateAndSaveCachedEnrollmentStatus(currentEnrollmentStatus);
                        var config = _config.Value;

                        // A provider cache is seeded from the config's data classes only when its
                        // cache file is missing, so a cache file that already exists is left as it
                        // is.
                        if (!_coreProviderTaskHelper.Caching.CacheFileExits())
                        {
                            _coreProviderTaskHelper.Caching.AppendNewProvider(config?.CoreProviders?.DataClassesInfo);
                        }

                        if (!_serviceProviderTaskHelper.Caching.CacheFileExits())
                        {
                            _serviceProviderTaskHelper.Caching.AppendNewProvider(config?.ServiceProviders?.DataClassesInfo);
                        }

                        if (!_dbProviderTaskHelper.Caching.CacheFileExits())
                        {
                            _dbProviderTaskHelper.Caching.AppendNewProvider(config?.DBProviders?.DataClassesInfo);
                        }

                        // The action only schedules work on a background task, so this handler
                        // returns while still holding _opsMutex. The background work waits on that
                        // same lock when it calls CanCollect.
                        _actionOnConfigNotification?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in DeviceEnrollmentEvent. Exception :: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A change of tenant discards everything collected so far and reseeds the provider caches,
        /// so nothing gathered before the change is uploaded under the new tenant. The enrolled
        /// flag is not touched here, and the triggered action still uploads only when the cached
        /// flag is true.
        /// </summary>
        private void TenantIdChangeEvent(object sender, TenantIdChangeStatusEvent args)
        {
            lock (_opsMutex)
            {
                try
                {
                var status = args?.Status ?? false;
                LOG.Info($"[TenantIdChangeEvent] Tenant ID: {args?.TenanatId}, Status Changed: {status}");

                // A false or missing Status means the tenant did not actually change, so nothing
                // is flushed.
                if (!status)
                {
                   LOG.Info($"[TenantIdChangeEvent] No change detected for Tenant ID: {args?.TenanatId}. Skipping further processing.");
                   return;
                }

                // The flush runs first so the cache-file checks below see the directory after the
                // deletion.
                FlushDir();
                var config = _config.Value;

                if (!_coreProviderTaskHelper.Caching.CacheFileExits())
                 {
                     _coreProviderTaskHelper.Caching.AppendNewProvider(config?.CoreProviders?.DataClassesInfo);
                 }

                if (!_serviceProviderTaskHelper.Caching.CacheFileExits())
                 {
                     _serviceProviderTaskHelper.Caching.AppendNewProvider(config?.ServiceProviders?.DataClassesInfo);
                 }

                if (!_dbProviderTaskHelper.Caching.CacheFileExits())
                 {
                     _dbProviderTaskHelper.Caching.AppendNewProvider(config?.DBProviders?.DataClassesInfo);
                 }
                
                 _actionOnConfigNotification?.Invoke();
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in DeviceEnrollmentEvent. Exception :: {ex.Message}");
                }
                }
            }

        /// <summary>
        /// The whole cached set is serialized, not just the flag, so other keys loaded from the
        /// file survive the rewrite. A failed write is only logged, which can leave the file behind
        /// the in-memory value.
        /// </summary>
        void UpdateAndSaveCachedEnrollmentStatus(bool enrollmentStatus)
        {
            try
            {
                _cachedSet = _cachedSet ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                _cachedSet["DeviceEnrolled"] = enrollmentStatus;
                string json = JsonConvert.SerializeObject(_cachedSet);

                if(!string.IsNullOrWhiteSpace(json))
                {
                    _agentRegFileInfo?.WriteLine(json,false, true, true);
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"An error occurred in UpdateAndSaveCachedEnrollmentStatus: {ex.Message}");
            }
        }

        /// <summary>
        /// Timer callback. It uses the live enrollment status from the event handler rather than
        /// the cached flag, and it flushes collected data whenever collection has become
        /// disallowed.
        /// </summary>
        void InvokeTimerThread()
        {
            lock (_opsMutex)
            {
                try
                {
                    // The timer is stopped while the pass runs and restarted in the finally block.
                    // The finally also runs on the early returns inside the try, so the timer
                    // keeps ticking even when the device is not enrolled.
                    _retryFileUploadTimer?.Stop();
                    LOG.Debug("Retrieving current enrollment status...");
                    bool deviceEnrollmentStatus = _eventHandler?.GetCurrentEnrollmentStatus() ?? false;
                    LOG.Debug($"Current enrollment status: {deviceEnrollmentStatus}");

                    if (!deviceEnrollmentStatus)
                    {
                        LOG.Debug("Device is not enrolled. Skipping file upload.");
                        return;
                    }
                    if(!CanCollect())
                    {
                        FlushDir();
                        LOG.Debug("Collection After Enrollment is not enabled to collect the data");
                        return;
                    }

                    LOG.Debug($@"Timer thread start, to check any backlog provider(s) available to collect & upload, Invoke action have valid instance :: {_actionOnConfigNotification != null}");
                    _actionOnConfigNotification?.Invoke();
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in InvokeTimerThread. Exception :: {ex.Message}");
                }
                finally
                {

                    _retryFileUploadTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Uploads files left over from earlier failed attempts through the shared upload queue,
        /// created for this executer and the current config.
        /// </summary>
        void UploadFailedFiles()
        {
            try
            {
                AbsDataUploadSQS.GetInstance(this, _config.Value).StartUploadFilesAsync();
            }
            catch (Exception ex)
            {
                LOG.Warn($@"Error in UploadFailedFiles. Exception :: {ex.Message}");
            }
        }

        /// <summary>
        /// One collection pass. Tasks for this hour's data folder are built, then the non-critical
        /// tasks run and their files are queued, then the critical tasks run and their files are
        /// queued. Each stage has its own try, so a failure in the non-critical stage does not
        /// prevent the critical one.
        /// </summary>
        void UploadFiles()
        {
            lock (_uploadFileOpsMutex)
            {
                try
                {
                    var config = _config.Value;

                    // The folder name uses the 24-hour "HH" specifier, so for example 02:00 and
                    // 14:00 on one day map to the folders 2024010102 and 2024010114.
                    DirectoryInfo opsDir = new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo.FullName, "data", $@"{DateTime.Now:yyyyMMddHH}"));
                    List<CustomTask<OnEnrollmentCachingModel>> nCriticalTasks = new List<CustomTask<OnEnrollmentCachingModel>>();
                    List<CustomTask<OnEnrollmentCachingModel>> criticalTasks = new List<CustomTask<OnEnrollmentCachingModel>>();

                    // Each helper appends its tasks to the shared lists by reference, so the lists
                    // end up holding tasks from all three provider kinds.
                    _serviceProviderTaskHelper.CreateTasks(config, opsDir, ref criticalTasks, ref nCriticalTasks);
                    _coreProviderTaskHelper.CreateTasks(config, opsDir, ref criticalTasks, ref nCriticalTasks);
                    _dbProviderTaskHelper.CreateTasks(config, opsDir, ref criticalTasks, ref nCriticalTasks);

                    try
                    {

                        LOG.Info("Executing non-critical tasks.");
                        RunTask(nCriticalTasks?.ToArray());

                        LOG.Info("Adding collected provider data in SQS.");
                        AddCollectedProviderDataInSQS(config, false);

                    }
                    catch (Exception ex)
                    {
                        LOG.Debug($"No non-critical task found to execute. Exception :: {ex}");
                    }

                    try
                    {

                        LOG.Info("Executing critical tasks.");
                        RunTask(criticalTasks?.ToArray());

                        LOG.Info("Adding collected provider data in SQS.");
                        AddCollectedProviderDataInSQS(config, true);

                    }
                    catch (Exception ex)
                    {
                        LOG.Debug($"No non-critical task found to execute. Exception :: {ex}");
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in UploadFiles. Exception :: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Starts every task and blocks on it inside Parallel.ForEach, with at most one body per
        /// processor. After that, Task.WaitAll waits up to 30 minutes. If any task faulted, WaitAll
        /// throws an AggregateException, which the outer catch logs. A timeout only returns false,
        /// which is ignored.
        /// </summary>
        void RunTask(params CustomTask<OnEnrollmentCachingModel>[] tasks)
        {
            try
            {
                // A null array, for example from a null list upstream, is treated as no tasks.
                tasks = tasks ?? new CustomTask<OnEnrollmentCachingModel>[0];
                if (tasks.Length <= 0)
                {
                    LOG.Debug("No Task found to execute");
                    return;
                }

                var options = new ParallelOptions()
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                };

                Parallel.ForEach(tasks, options, task =>
                {
                    try
                    {
                        LOG.Debug($@"Starting task :: {task}");
                        task.Start();
                        OnEnrollmentCachingModel result = task.GetAwaiter().GetResult();

                        // Tasks that do not update caching, or that return no result, leave their
                        // cache file as it was.
                        if (!task.UpdateCaching)
                        {
                            return;
                        }

                        if (result == null)
                        {
                            return;
                        }

                        // Several tasks can share one caching file and run in parallel, so Update
                        // and Save are done under that file's own mutex to stop one save from
                        // overwriting another.
                        lock (task.CachingFile.OpsMutex)
                        {
                            task.CachingFile.Update(task.DataClassKey, result);
                            task.CachingFile.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($@"Error in executing RunTask. Exception :: {ex.Message}");
                    }
                });

                var taskList = tasks.ToArray();
                Task.WaitAll(taskList, TimeSpan.FromMinutes(30));
            }
            catch (Exception ex)
            {
                LOG.Warn($@"Error in RunTask. Exception :: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads the three provider caches from disk to pick up what RunTask saved, gathers the
        /// collected files matching isCritical, builds payload files from them and enqueues each
        /// one. Temporary files made while building payloads are deleted afterwards. On the IoT
        /// channel each payload file is first rewritten into the generic envelope.
        /// </summary>
        void AddCollectedProviderDataInSQS(OnEnrollmentConfig config, bool isCritical)
        {
            try
            {
                _coreProviderTaskHelper.Caching?.LoadOrRefresh();
                _serviceProviderTaskHelper.Caching?.LoadOrRefresh();
                _dbProviderTaskHelper.Caching?.LoadOrRefresh();

                var collectedDataFiles = new List<FileInfo>();
                // AddRange throws ArgumentNullException on a null sequence, so a null caching
                // object here ends the method through the catch.
                collectedDataFiles.AddRange(_coreProviderTaskHelper.Caching?.GetCollectedDataFile(isCritical));
                collectedDataFiles.AddRange(_serviceProviderTaskHelper.Caching?.GetCollectedDataFile(isCritical));
                collectedDataFiles.AddRange(_dbProviderTaskHelper.Caching?.GetCollectedDataFile(isCritical));

                if (collectedDataFiles?.Count <= 0)
                {
                    LOG.Debug("Nothing to upload..!!");
                    return;
                }

                var payloadCreated = this.CreatePayload(collectedDataFiles, config.ChannelType, LOG, out List<FileInfo> payloadFiles, out List<FileInfo> lstOfTempFiles);

                // When no payload could be built, nothing is enqueued and the temporary-file
                // cleanup below is also skipped.
                if (!payloadCreated)
                {
                    return;
                }
                foreach (FileInfo file in payloadFiles)
                {
                    if (_config.Value.ChannelType == DataUploadChannelType.IoT)
                    {
                        var analyticsPayload = new PayloadGenericData()
                        {
                            EventType = RequestType.ToString(),
                            IoTPayloadType = IoTPayloadType.TPARawData,
                            JobId = string.Empty,
                            JobType = string.Empty,
                            ShouldCompress = _config.Value.ShouldCompress,
                            State = string.Empty,
                            Payload = string.Empty,
                            ServiceKey = "onDemandDataUpload_1.0",
                            Result = string.Empty
                        };
                        this.UpdateIoTFormatToGenericPayload(file, analyticsPayload, LOG);
                    }
                    AbsDataUploadSQS.GetInstance(this, config).Enqueue(file);
                }
                // Temporary files are deleted only after the loop has enqueued every payload
                // without throwing.
                if (lstOfTempFiles != null)
                {
                    FileSystemUtils.DeleteFiles(lstOfTempFiles, LOG);
                }
            }
            catch (Exception ex)
            {
                LOG?.Warn($@"Error in AddCriticalProviderInSQS. Exception :: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the whole on-enrollment directory, including collected data, provider caches and
        /// the agent_reg.cache file, then reloads the provider caches so they reflect the emptied
        /// disk. The enrollment check only changes a log line. The deletion happens in both cases.
        /// </summary>
        void FlushDir()
        {
            lock (_opsMutex)
            {
                try
                {
                    bool enrollmentStatus = OnEnrollmentEventHandler.Instance.GetCurrentEnrollmentStatus();
                    if (enrollmentStatus)
                    {
                        LOG.Debug("Device enrollment complete: No need to flush the folder.");
                    }

                    LOG.Debug($"Start deleting '{TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo}'");
                    // Refresh before and after the delete so that Exists in the final log line
                    // reports the directory's state after deletion, not a stale one.
                    TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo?.Refresh();
                    FileSystemUtils.DirectoryDelete(TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo, true, true);
                    TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo?.Refresh();

                    _coreProviderTaskHelper.Caching?.LoadOrRefresh();
                    _serviceProviderTaskHelper.Caching?.LoadOrRefresh();
                    _dbProviderTaskHelper.Caching.LoadOrRefresh();

                    LOG.Debug($"'{TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo}' deleted status :: {TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo?.Exists ?? false}");
                }
                catch (Exception ex)
                {
                    LOG?.Warn($@"Error in FlushDir. Exception :: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Setup, meant to run before events matter. It registers the event handler, creates the
        /// timer without starting it and builds the upload action. If CanCollect fails, it flushes
        /// and returns false with the timer stopped. Otherwise it runs one upload pass at once and
        /// starts the timer. Any exception also returns false.
        /// </summary>
        public bool RegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {

                    _eventHandler.RegisterEvents();

                    _retryFileUploadTimer = new TimerActionUtils(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), () =>
                    {
                        InvokeTimerThread();

                    }, _opsMutex, false);

                    // The action queues work on the thread pool and returns at once. The outer
                    // catch sees only errors from queuing the work. Errors inside the pass are
                    // logged by the inner catch.
                    _actionOnConfigNotification = new Action(() =>
                    {
                        try
                        {
                            Task.Run(() =>
                            {
                                try
                                {
                                    // This uses the cached flag, so a pass starts only after an
                                    // enrollment event or the cache file has recorded true. The
                                    // timer path checks the live status instead.
                                    _cachedSet.TryGetValue("DeviceEnrolled", out bool deviceEnrollmentStatus);
                                    if (!deviceEnrollmentStatus)
                                    {
                                        return;
                                    }

                                    if (!CanCollect())
                                    {
                                        return;
                                    }

                                    LOG.Debug("Attempting to upload failed files...");
                                    // Failed files are retried before the new collection pass, so
                                    // older backlog is queued first.
                                    UploadFailedFiles();
                                    LOG.Debug("Failed files uploaded successfully.");

                                    LOG.Debug("Attempting to upload files...");
                                    UploadFiles();
                                    LOG.Debug("Files uploaded successfully.");
                                }
                                catch (Exception ex)
                                {
                                    LOG.Error("An error occurred while processing enrollment status: " + ex.Message);

                                }
                            });
                        }

                        catch (Exception ex)
                        {
                            LOG.Error("Error in _actionOnConfigNotification -- " + ex.Message); ;
                        }
                    });

                    if (!CanCollect())
                    {
                        FlushDir();
                        LOG.Debug("Collection After Enrollment is not enabled to collect the data");
                        return false;
                    }
                    _actionOnConfigNotification?.Invoke();
                    _retryFileUploadTimer?.Start();

                    LOG.Info("Start uploading retry files");

                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in CollectionAfterEnrollmentExecuter::RegsiterEvents. Exception :: {ex.Message}");
                }

                return false;
            }
        }
        /// <summary>
        /// Stops the event handler and the timer. The action and the cached state stay in place, so
        /// a later RegisterEvents rebuilds the action and timer. Returns false only when one of
        /// these calls throws.
        /// </summary>
        public bool UnRegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    _eventHandler?.UnRegisterEvents();
                    _retryFileUploadTimer?.Stop();

                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in UnRegisterEvents. Exception :: {ex.Message}");
                }
                return false;
            }
        }
        /// <summary>
        /// All gates must pass, in order: config present, Enable set, TPM deployer, consent and
        /// plan. After that, either the tenant or the device must be whitelisted. For example, with
        /// every gate passing but neither whitelist matching, the method logs and returns false.
        /// Any exception also yields false.
        /// </summary>
        public bool CanCollect()
        {
            lock (_opsMutex)
            {
                try
                {
                    var config = _config.Value;

                    if (config == null)
                    {
                        LOG.Info("No valid config found for collection after enrollment");
                        return false;
                    }

                    if (!config.Enable)
                    {
                        LOG.Info("Collection After Enrollment is not enabled to collect the data");
                        return false;
                    }
                    var isTpmDeployer = this.CheckDeployerIsTPM(LOG);
                    if (!isTpmDeployer)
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
                }
                catch (Exception ex)
                {
                    LOG.Warn($@"Error in CanCollect. Exception :: {ex}");
                }
                return false;
            }
        }

        /// <summary>
        /// A "*" entry admits every device. Otherwise the device's serial number, lowercased, must
        /// appear in WhitelistedSN.
        /// </summary>
        bool IsDeviceWhitelisted()
        {
            if (_config.Value.WhitelistedSN.Contains("*")) { return true; } 
            string serialNumber = SystemInfoUtils.DeviceSerialNumber.ToLower();
            if (_config.Value.WhitelistedSN.Contains(serialNumber)) { return true; }
            return false;
        }
        /// <summary>
        /// A "*" entry admits every tenant. A tenant ID that cannot be read is replaced by an empty
        /// string before the lookup.
        /// </summary>
        bool IsTenantWhitelisted()
        {
            if (this._config.Value.WhitelistedTenantId.Contains("*")) { return true; }
            string tenantId = this.GetTenantID(LOG)?? string.Empty;
            if (this._config.Value.WhitelistedTenantId.Contains(tenantId)) { return true; }
            return false;
        }
        /// <summary>
        /// The entitlements from the JWT go into a case-insensitive set, so duplicates that differ
        /// only in case are checked once. For example, "A", "a" and "B" become {A, B}, and the
        /// method returns true as soon as one of them is in PlanAllowed. No entitlements means
        /// false unless "*" is listed.
        /// </summary>
        bool IsPlanAllowed()
        {
            if (_config.Value.PlanAllowed.Contains("*")) { return true; }
            var tokenInfoHelper = new Commons.Security.JwtTokenInformationHelper();
            var tokenEntitlements = new HashSet<string>(tokenInfoHelper.GetEntitlements()?? new string[] { }, StringComparer.OrdinalIgnoreCase);

            foreach (var tokenEntitlement in tokenEntitlements?? Enumerable.Empty<string>())
            {
                if (_config.Value.PlanAllowed.Contains(tokenEntitlement))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Handles config-file notifications. The config is re-read, then CanCollect starts or
        /// stops the retry timer, and the publisher is told that processing completed. Errors are
        /// reported back only when the publisher also implements IPublisherV2. Otherwise they are
        /// dropped. The timer is null before RegisterEvents, so until then only the config refresh
        /// takes effect.
        /// </summary>
        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            lock (_notifiedMutex)
            {
                IPublisherV2<TaConfigurationFile> pub = null;
                try
                {
                    if (publisher is IPublisherV2<TaConfigurationFile> publisher2)
                    {
                        pub = publisher2;
                    }
                    // The config is refreshed only once it has been loaded, because an unloaded
                    // LazyFunc reads the new config on its first Value call anyway.
                    if (_config.IsValueCreated)
                    {
                        this._config = _config.Refresh();
                    }
                    // Reading Value here forces the refreshed config to load inside the try, so a
                    // load failure is reported through OnError.
                    var config = _config.Value;

                    if (!CanCollect())
                    {
                        _retryFileUploadTimer?.Stop();
                    }
                    else
                    {
                        _retryFileUploadTimer?.Start();
                    }

                    publisher.OnCompleted(this);
                }
                catch (Exception ex)
                {
                    pub?.OnError(this, ex);
                }
            }
        }
    }
}
