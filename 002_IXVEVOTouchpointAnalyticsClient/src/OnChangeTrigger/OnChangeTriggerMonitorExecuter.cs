/*
 * Receives on-change notifications from the data-change jobs and turns them into uploads. Provider
 * data classes are collected, optionally saved to SQLite, converted to JObjects and grouped by
 * partition key, then written to a cache file, packed into payload files and enqueued for upload.
 * Two lazily created singletons exist, one per process type (Service and Core), and each picks its
 * config section, data directory and permission verifier from that type. The two share a static
 * mutex, a static lazy config and static lazy verifiers. Every entry point first passes
 * CanCollect, which checks consent, deployer and tenant config. A data class can be collected only
 * after one of the UpdateOnChangeTriggerDataCollectionSet overloads has mapped its key to a
 * provider, which RegisterEvents, Notified, RunOnChangeTriggerCoreDataClasses and
 * CollectCoreProviderData each do.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.DataClassModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.Service.OnRequest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.OnChangeTrigger
{
    // note:: CE-3210 - If required to refactor this, then confirm Support time later before making changes
    public sealed class OnChangeTriggerMonitorExecuter : IOnRequestDataCollection, ISubscriber<ProviderConfigResolverPublisher>, ITechpulseData, IAnalyticsConsentHelper, ICoreDataCollection, IDataUploadAction, IDataCollectionAction, IDataSaveAction, IOnDataRequestAction, IAppInformationHelper, ICloudOperationAction
    {
        #region Constants, members and cctor

        /// <summary>
        /// Written as the ExecutionReason of every execution row that SaveExecutionDetailsToSQLite
        /// adds, so those rows can be told apart as produced by this on-change path.
        /// </summary>
        private const string ON_CHANGE_EXECUTION_VALUE = "OnChange";

        /// <summary>
        /// Sync lock object
        /// </summary>
        private static readonly object _opsMutex = new object();

        /// <summary>
        /// LOGGER
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnChangeTriggerMonitorExecuter));

        /// <summary>
        /// LogManager
        /// </summary>
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(OnChangeTriggerMonitorLoader));

        // startup section

        /// <summary>
        /// Service instance of <see cref="OnChangeTriggerMonitorExecuter"/>
        /// </summary>
        private static OnChangeTriggerMonitorExecuter _serviceInstance = null;

        /// <summary>
        /// Core instance of <see cref="OnChangeTriggerMonitorExecuter"/>
        /// </summary>
        private static OnChangeTriggerMonitorExecuter _coreInstance = null;

        /// <summary>
        /// Config for <see cref="OnChangeTriggerMonitorExecuter"/>
        /// </summary>
        private static LazyFunc<OnChangeTriggerConfig> _config = null;

        /// <summary>
        /// Retry file upload timer waiting function.
        /// </summary>
        private readonly TimerActionUtils _retryFileUploadTimer;

        /// <summary>
        /// Holds process type
        /// </summary>
        private readonly ProcessType _processType;

        /// <summary>
        /// Data classes collected configured in ONEDM file.
        /// </summary>
        private LazyFunc<AbsOnChangeDataClassesToCollect> _dcToCollect = null;

        /// <summary>
        /// Provider has permission to upload to cloud for service context
        /// </summary>
        private static LazyFunc<HPExtAppFrameworkLibrary.RunPermissionVerifier> _runPermissionVerifierService = null;

        /// <summary>
        /// Provider has permission to upload to cloud for core context
        /// </summary>
        private static LazyFunc<HPExtAppFrameworkLibrary.RunPermissionVerifier> _runPermissionVerifierCore = null;

        /// <summary>
        /// cctor
        /// </summary>
        static OnChangeTriggerMonitorExecuter()
        {
            // config for executer
            _config = new LazyFunc<OnChangeTriggerConfig>(() =>
            {
                // for service objs and api are loaded as part of service ..
                OnChangeTriggerConfig.RefreshConfiguration();
                // RefreshConfiguration is called before Instance is returned each time this
                // factory runs, including each time Notified or RegisterEvents replaces the lazy
                // through Refresh(), so a rebuilt value is taken after a reload rather than from
                // whatever Instance held before.
                return OnChangeTriggerConfig.Instance;
            });

            // Built on first use only, from ServiceDataClasses; reading _config.Value here forces
            // the config to load if it has not yet. No code here refreshes this static lazy, so
            // later config refreshes do not change the permissions it already holds.
            _runPermissionVerifierService = new LazyFunc<HPExtAppFrameworkLibrary.RunPermissionVerifier>(() => {
                // Maps each configured data-class key to its Allowed flag. The new dictionary uses
                // the default case-sensitive string comparer, whatever comparer the config
                // dictionary has.
                var permission = new ConcurrentDictionary<string, bool>(_config.Value.ServiceDataClasses.ToDictionary(x => x.Key, y => y.Value.Allowed));
                return new RunPermissionVerifier(permission);
            });

            // Same construction as the service verifier, but from CoreDataClasses; only
            // OnCollectNotification on the Core instance consults it.
            _runPermissionVerifierCore = new LazyFunc<HPExtAppFrameworkLibrary.RunPermissionVerifier>(() => {
                var permission = new ConcurrentDictionary<string, bool>(_config.Value.CoreDataClasses.ToDictionary(x => x.Key, y => y.Value.Allowed));
                return new RunPermissionVerifier(permission);
            });
        }


        /// <summary>
        /// Holds provider context dataclasskey and IOnChangeTriggerDataCollection datas
        /// </summary>
        private readonly Dictionary<string, IOnChangeTriggerDataCollection> _onChangeTriggerDataCollectionSet = new Dictionary<string, IOnChangeTriggerDataCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private constructor
        /// </summary>
        /// <param name="processType"></param>
        private OnChangeTriggerMonitorExecuter(ProcessType processType)
        {
            // _processType decides the config section (ServiceDataClasses or CoreDataClasses), the
            // data directory, the permission verifier, and whether CollectCoreProviderData does
            // anything.
            _processType = processType;
            // Only the Service instance gets a retry timer. For Core, _retryFileUploadTimer stays
            // null, so every later Start or Stop through ?. does nothing.
            if (processType == ProcessType.Service) {
                // retry file timer starts after 5 * 60 * 1000 .. (5 mins) and repeats every 15 mins
                _retryFileUploadTimer = new TimerActionUtils(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), () => {
                    // InvokeTimerThread takes _opsMutex itself, so retry passes are serialised
                    // with Notified, CanCollect and the provider-map updates.
                    InvokeTimerThread();
                    return;
                }, _opsMutex, false);
            }
            // Lazy, so the config is not read until the collection set is first needed; Notified
            // and RegisterEvents replace it via Refresh() after a config change.
            _dcToCollect = new LazyFunc<AbsOnChangeDataClassesToCollect>(() => {
                // Uses the constructor argument captured by the lambda: Core wraps
                // CoreDataClasses, and any other process type wraps ServiceDataClasses.
                if (processType == ProcessType.Core) {
                    return new CoreOnChangeDataClassesToCollect(_config.Value.CoreDataClasses);
                }
                else {
                    return new ServiceOnChangeDataClassesToCollect(_config.Value.ServiceDataClasses);
                }
            });
        }
        #endregion

        #region Public Methods and Properties

        /// <summary>
        /// Service <see cref="OnChangeTriggerMonitorExecuter"/> instance
        /// </summary>
        public static OnChangeTriggerMonitorExecuter ServiceInstance
        {
            get
            {
                // Double-checked locking: the unlocked null test skips the lock once the instance
                // exists, and the second test inside the lock stops two racing threads from both
                // constructing one.
                if (_serviceInstance == null)
                {
                    // This is the same _opsMutex that guards the retry and refresh work, so the
                    // first access can wait behind such an operation running on another thread.
                    lock (_opsMutex)
                    {
                        if (_serviceInstance == null)
                            _serviceInstance = new OnChangeTriggerMonitorExecuter(ProcessType.Service);
                    }
                }
                return _serviceInstance;
            }
        }

        /// <summary>
        /// Core <see cref="OnChangeTriggerMonitorExecuter"/> instance
        /// </summary>
        public static OnChangeTriggerMonitorExecuter CoreInstance
        {
            get
            {
                // Same double-checked pattern as ServiceInstance; the Core and Service instances
                // are separate objects that share the static config, both verifiers and the mutex.
                if (_coreInstance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_coreInstance == null)
                            _coreInstance = new OnChangeTriggerMonitorExecuter(ProcessType.Core);
                    }
                }
                return _coreInstance;
            }
        }

        /// <summary>
        /// ONEDM file execution dir
        /// </summary>
        public DirectoryInfo ExecuterDataDir
        {
            get
            {
                // Any process type other than Service gets the Core directory. UploadData writes
                // its cache files under a data subfolder of the directory returned here.
                if (_processType == ProcessType.Service)
                {
                    return TouchpointAnalyticsClientConstants.OnChangeTriggerDirInfo;
                }
                return TouchpointAnalyticsClientConstants.OnChangeTriggerDirInfoCore;
            }
        }

        /// <summary>
        /// Request type for executer
        /// </summary>
        public OnRequestTypeEnum RequestType
        {
            get
            {
                // Fixed for this executer; UploadData puts its text form in EventType of the
                // generic payload built for the IM channel.
                return OnRequestTypeEnum.ONDM;
            }
        }

        /// <summary>
        /// Name of executer
        /// </summary>
        public string Name
        {
            get
            {
                // nameof yields the fixed text OnChangeTriggerMonitorExecuter, which appears in
                // log messages such as the one in AttachToProviderConfigResolverPublisher.
                return nameof(OnChangeTriggerMonitorExecuter);
            }
        }

        /// <summary>
        /// Upload retry file(s)..
        /// This method gets called at specific time-interval to collect all pending retry request sent by SQS service.
        /// </summary>
        private void InvokeTimerThread()
        {
            // The whole retry pass holds _opsMutex, so a slow upload makes Notified, CanCollect
            // and the map updates on other threads wait until it ends.
            lock (_opsMutex)
            {
                try
                {
                    // Stopping first keeps the timer from firing again while this pass runs. The
                    // finally block restarts it on every path, including the early return when
                    // collection is not allowed and after an exception.
                    _retryFileUploadTimer?.Stop();
                    if (!CanCollect())
                        return;

                    // GetInstance receives this executer and the current config value each time;
                    // UploadRetry then processes the pending retry files.
                    AbsDataUploadSQS.GetInstance(this, _config.Value).UploadRetry();
                }
                catch (Exception e)
                {
                    // Only the message is logged and the exception is swallowed, so the timer is
                    // still restarted and keeps its schedule.
                    LOG.Warn("Error in InvokeTimerThread. Exception :: " + e.Message);
                }
                finally
                {
                    _retryFileUploadTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Publisher Notification method
        /// </summary>
        /// <param name="publisher"><see cref="IPublisher{T}"/></param>
        public void Notified(IPublisher<ProviderConfigResolverPublisher> publisher)
        {
            // The whole refresh runs under _opsMutex, so it cannot interleave with a retry pass, a
            // map update or a CanCollect check on another thread.
            lock (_opsMutex)
            {
                // Declared outside try so the catch can reach it; the cast happens inside. Only a
                // publisher that also implements IPublisherV2 gets an error callback, and a plain
                // IPublisher gets none.
                IPublisherV2<ProviderConfigResolverPublisher> publisherV2 = default;
                try
                {
                    // When collection is not allowed the method returns before OnCompleted, so the
                    // publisher receives neither a completion nor an error from this subscriber.
                    if (!CanCollect())
                        return;
                    publisherV2 = publisher as IPublisherV2<ProviderConfigResolverPublisher>;

                    //Trigger refresh on WaitForCreated config if already created
                    if (_config.IsValueCreated)
                    {
                        // Only an already-built config is refreshed. A lazy that was never read is
                        // kept, because its factory calls RefreshConfiguration on first read
                        // anyway.
                        _config = _config.Refresh();
                    }

                    // Reading Value forces the possibly new config to load now, while the lock is
                    // held, instead of on the next caller's thread.
                    _ = _config.Value;

                    //Trigger refresh on WaitForCreated data collections if already created
                    if (_dcToCollect.IsValueCreated)
                    {
                        // Rebuilt after the config and not before, because its factory reads
                        // _config.Value; the other order would wrap the old config's data classes.
                        _dcToCollect = _dcToCollect.Refresh();
                    }

                    // Forced inside the lock for the same reason as the config read above.
                    _ = _dcToCollect.Value;

                    //Update data for Collect.
                    UpdateOnChangeTriggerDataCollectionSet();

                    // Reached only when every step succeeded; the null-conditional lets a null
                    // publisher pass without error.
                    publisher?.OnCompleted(this);
                }
                catch (Exception e)
                {
                    // Errors are not logged here; they reach the publisher only through
                    // IPublisherV2, otherwise they are dropped.
                    publisherV2?.OnError(this, e);
                }
            }
        }

        /// <summary>
        /// Verify core/service can upload
        /// </summary>
        public bool CanCollect()
        {
            // Callers that already hold _opsMutex (the timer pass, Notified, both map updates)
            // re-enter this lock, since Monitor locks are reentrant on the same thread.
            lock (_opsMutex)
            {
                try
                {
                    // Reading the config first means a failing config load is caught below and
                    // reported as false instead of escaping.
                    var triggerConfig = _config.Value;

                    // The checks run in order: consent, deployer, then the tenant-based config
                    // check; the first that fails decides the result and the rest are skipped.
                    if (!AnalyticsShouldHelper.ShouldCollect(this, LOG))
                    {
                        LOG.Info("Has no valid consent");
                        return false;
                    }

                    if (!this.CheckDeployerIsTPM(LOG))
                    {
                        LOG?.Info("Deployer is not TPM");
                        return false;
                    }

                    // A null tenant ID becomes the empty string, so the config check always
                    // receives a non-null value.
                    string tenantId = this.GetTenantID(LOG) ?? string.Empty;
                    if (!triggerConfig.CanCollect(tenantId, LOG))
                        return false;

                    LOG.Debug("Has valid consent.");
                    return true;
                }
                catch (Exception e)
                {
                    // Any exception, including one from loading the config, becomes false, so
                    // every caller treats an error as collection not allowed.
                    LOG.Warn(string.Format("Error in CanCollect. Exception :: {0}", e));
                    return false;
                }
            }
        }

        /// <summary>
        /// Method to register events in core/service
        /// </summary>
        public bool RegisterEvents()
        {
            try
            {
                //Trigger refresh on WaitForCreated config if already created
                if (_config.IsValueCreated)
                {
                    // Same refresh-then-read as in Notified, but RegisterEvents takes no lock of
                    // its own; only the CanCollect call inside it is synchronised with _opsMutex.
                    _config = _config?.Refresh();
                }
                _ = _config.Value;
                
                // Started before the permission check, so on the Service instance the timer runs
                // even when this call returns false; each timer pass checks CanCollect on its own.
                _retryFileUploadTimer?.Start();
                if (!CanCollect())
                    return false;

                //Trigger refresh on WaitForCreated data collections if already created
                if (_dcToCollect.IsValueCreated)
                {
                    // Rebuilt after the config because its factory reads _config.Value.
                    _dcToCollect = _dcToCollect.Refresh();
                }

                _ = _dcToCollect.Value;

                //Update data for Collect.
                UpdateOnChangeTriggerDataCollectionSet();

                // The first retry upload runs on a thread-pool task so RegisterEvents returns
                // without waiting. Its errors are only logged inside the task, and true is
                // returned whatever the task does.
                Task.Run(() => {
                    try
                    {
                        LOG.Debug("Start uploading retry file(s).");
                        AbsDataUploadSQS.GetInstance(this, _config.Value).UploadRetry();
                    }
                    catch (Exception e)
                    {
                        LOG.Warn("Error while invoking UploadRetry. Exception :: " + e.Message);
                    }
                });

                return true;
            }
            catch (Exception e)
            {
                LOG.Warn("Error while invoking RegisterEvents. Exception :: " + e.Message);
            }
            // Reached only when an exception escaped one of the steps above.
            return false;
        }

        /// <summary>
        /// Method to un register events in core/service
        /// </summary>
        public bool UnRegisterEvents()
        {
            // Only the cloud-operation callback is detached here. The collect, upload, save and
            // data-request callbacks attached by RegisterNotifier stay attached.
            lock (_opsMutex)
            {
                try
                {
                    //cloud message cache message triggering 
                    EventOnDataChangeJob.DetachOnCloudOperationFunc(this);

                    // Null on the Core instance, so this is a no-op there.
                    _retryFileUploadTimer?.Stop();
                    return true;
                }
                catch (Exception e)
                {
                    LOG.Warn("Error while invoking UnRegisterEvents. Exception :: " + e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// <see cref="IOnDataRequestAction"/> invocated by external-apps
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public object OnDataRequestNotification(string sender, string key)
        {
            // sender is only logged; the answer depends on key alone.
            LOG.Debug($"Data requested by '{sender}'");
            try
            {
                // A null, empty or whitespace key yields null rather than an exception.
                if (string.IsNullOrWhiteSpace(key))
                    return null;

                // Each entry is a function run on demand, so only the requested value is computed.
                // The dictionary ignores case, so CID and cid reach the same entry.
                Dictionary<string, Func<object>> requestReturn = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase) {
                    { "cid", ()=> this.GetTenantId() },
                    { "tz",  ()=> this.GetTimeZone() },
                    { "shouldCollect", ()=> AnalyticsShouldHelper.ShouldCollect(this, LOG) },
                    { "deviceSn", ()=> SystemInfoUtils.DeviceSerialNumber},
                    { "entitlements", ()=> {
                        try
                        {
                            // Any failure while reading entitlements is swallowed and an empty
                            // sequence is returned instead.
                            return new JwtTokenInformationHelper().GetEntitlements();
                        }
                        catch(Exception)
                        {
                        }
                        return Enumerable.Empty<string>();
                    }},
                    { "isRealtimeAllowed", ()=> RealtimeUtilsHelper.Instance.IsRealtimeAllowed}
                };

                // The key is trimmed before lookup, so " tz " finds the tz entry. A key matching
                // no entry falls through to the InvalidOperationException below, which names the
                // key.
                if (requestReturn.TryGetValue(key?.Trim(), out var fn) && fn != null)
                {
                    return fn.Invoke();
                }
                throw new InvalidOperationException($"{key} is not valid");
            }
            catch (InvalidOperationException e)
            {
                // Both catch blocks rethrow, so unlike the other notification handlers this method
                // passes its exceptions on to the caller.
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// <see cref="IDataCollectionAction"/> gets triggered by DataCollector Lib.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="dataClasses"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void OnCollectNotification(string sender, IEnumerable<string> dataClasses)
        {
            // The lock is on the sender string, so calls serialise only when they pass the same
            // string instance, such as an interned literal; equal strings built separately do not
            // block each other.
            lock (sender) // Locking on sender to avoid lock issue due to hp.data provider to which uploads only in its own context.
            {
                // Declared outside the loop and filled by ref through TryGetValue, so each data
                // class overwrites it before it is read.
                OnChangeTriggerDataClassModel triggerModel = default;
                try
                {
                    LOG.Debug("[OnCollect] sender:: " + sender + ", data-class key :: " + string.Join(", ", dataClasses ?? new string[0]));
                    // Checked once for the whole batch; the SQLite saves and UploadData check it
                    // again later.
                    if (!CanCollect())
                    {
                        LOG.Debug("[OnCollect] :: Not allowed to collect data. Returning");
                        return;
                    }

                    // NOTE :: cant throw exception. Exception has to be caught and logged..
                    // CHECK if dataClasses are valid..
                    if ((dataClasses?.Count() ?? 0) <= 0)
                    {
                        // A null or empty list ends the call here, before anything is collected or
                        // uploaded.
                        LOG.Debug($"[OnCollect] ::Data classes count in 0");
                        return;
                    }

                    // Payloads from all data classes are grouped by partition key and uploaded
                    // only after the loop, with one UploadData call for each key.
                    Dictionary<PartitionKeyEnum, List<JObject>> uploadData = new Dictionary<PartitionKeyEnum, List<JObject>>();

                    foreach (string dataClassKey in dataClasses ?? Enumerable.Empty<string>())
                    {
                        try
                        {
                            LOG.Debug($"[OnCollect] :: Processing for data class - {dataClassKey}");
                            // A blank key throws ArgumentNullException, which the per-class catch
                            // logs, so only that entry is skipped and the loop continues.
                            if (string.IsNullOrWhiteSpace(dataClassKey))
                                throw new ArgumentNullException("parameter 'dataClasses' cannot be NULL/Empty");

                            // Locking the key string serialises work on the same string instance
                            // with OnUploadNotification, which locks the key in the same way.
                            lock (dataClassKey)
                            {
                                LOG.Debug($"[OnCollect] :: Lock - {dataClassKey}");

                                // CHECK if the dataclass key is allowed to collect data and the onChangeTriggerDataCollectionSet contains dataclass key.
                                if (_processType == ProcessType.Core)
                                {
                                    // The key is passed as both arguments to
                                    // IsProviderAllowedForRunSHConfig; a refused key is logged at
                                    // Info and skipped.
                                    if (!_runPermissionVerifierCore.Value.IsProviderAllowedForRunSHConfig(dataClassKey, dataClassKey, LOG))
                                    {
                                        string logMsg = string.Format("For key {0}, upload is restricted in smart health config for {1}", dataClassKey, _processType);
                                        LOG?.Info(logMsg);
                                        continue;
                                    }
                                }
                                else
                                {

                                    // restriction to upload from smart health
                                    //DT#10085951657 - CE-5268
                                    if (!_runPermissionVerifierService.Value.IsProviderAllowedForRunSHConfig(dataClassKey, dataClassKey, LOG))
                                    {
                                        // Same check as the Core branch, made against the service
                                        // verifier.
                                        string logMsg = string.Format("For key {0}, upload is restricted in smart health config for {1}", dataClassKey, _processType);
                                        LOG?.Info(logMsg);
                                        continue;
                                    }
                                }

                                // GET configured ONEDM's OnChangeTrigger dataclasses model
                                if (!_dcToCollect.Value.TryGetValue(dataClassKey, ref triggerModel) || triggerModel == null)
                                {
                                    // A key missing from the configured collection set, or mapped
                                    // to a null model, is skipped.
                                    LOG.Debug($"[OnCollect] :: Did not find - {dataClassKey} in collection set");
                                    continue;
                                }
                                // An Allowed value of null or false both skip the key.
                                if (!(triggerModel?.Allowed == true))
                                {
                                    LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Data collection is not allowed");
                                    continue;
                                }

                                // The provider must have been registered by one of the
                                // UpdateOnChangeTriggerDataCollectionSet overloads; until one of
                                // them has run, every key is skipped here.
                                if (!_onChangeTriggerDataCollectionSet.TryGetValue(dataClassKey, out var provider))
                                {
                                    LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Provider not inherited from IOnChangeTriggerDataCollection");
                                    continue;
                                }

                                // The registered object must also be a Provider, because the
                                // collection below calls Provider members on it.
                                if (!(provider is Provider))
                                {
                                    LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Provider not inherited from IOnChangeTriggerDataCollection");
                                    continue;
                                }

                                // STEP 2 :: collect here
                                OnRequestDataClassCollector collector = new OnRequestDataClassCollector();
                                // A new collector per data class; the provider fills it using a
                                // state file it locates itself, together with the model's
                                // StoreInState flag.
                                LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Calling collect data classes");

                                // note:: `provider` cant be used as IProvider - this has to be used as Provider scanned by reflector to perform its operation in its instance context ..
                                (provider as Provider).CollectNewDataClasses(new ProviderStateFile((provider as Provider).FindStateFileForProvider(), triggerModel.StoreInState), collector);
                                // The collector is indexed by data-class key; a null result
                                // becomes an empty array so the count check below skips the class.
                                var data = collector[dataClassKey] ?? Array.Empty<DataClass>();
                                // When nothing was collected, nothing is saved, uploaded or marked
                                // as collected for this class.
                                if (data.Count() <= 0)
                                {
                                    LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Collected data classes count is 0");
                                    continue;
                                }


                                // STEP 3 :: data to db
                                LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Saving to DB");
                                // Each save is gated by its own model flag and re-checks
                                // CanCollect; failures are logged inside and do not stop the
                                // upload steps after them.
                                SaveToSQLite(provider, data, triggerModel);
                                SaveExecutionDetailsToSQLite(provider, dataClassKey, triggerModel);


                                // STEP 4 :: collect them for uploading
                                JsonSerializer serializer = new JsonSerializer
                                {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    ContractResolver = new DatabasePorpsJsonPropertySerializedResolver()
                                };
                                // The serializer drops null properties and uses the
                                // database-property contract resolver.
                                LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Converting to json payload");
                                var jObj = data.ConvertToJobjectsWithDataClassAsKey(dataClassKey, serializer);
                                // An empty conversion skips the class, which is then also left
                                // unmarked.
                                if ((jObj?.Count() ?? 0) <= 0)
                                    continue;

                                LOG.Debug($"[OnCollect] :: FOr {dataClassKey} - Partitionkey being used - {triggerModel.PartitionKey}");
                                // Example: classes A and B both with partition key P append to a
                                // single list under P, so their objects go out in one UploadData
                                // call.
                                if (!uploadData.TryGetValue(triggerModel.PartitionKey, out var lstObj))
                                    lstObj = new List<JObject>();
                                lstObj.AddRange(jObj);
                                uploadData[triggerModel.PartitionKey] = lstObj;

                                // mark the data classes collected.
                                _dcToCollect.Value.MarkedCollectd(provider as Provider);
                            }
                        }
                        catch (ArgumentNullException e)
                        {
                            LOG.Warn($"ArgumentNullException in OnCollectNotification. Exception :: {e.Message}");
                        }
                        catch (Exception e)
                        {
                            LOG.Warn($"Exception in OnCollectNotification for data-class '{dataClassKey}'. Exception :: {e.Message}");
                        }
                        finally
                        {
                            // Runs after every data class, including skipped and failed ones,
                            // while the sender lock is held; N classes hold that lock for at least
                            // N seconds.
                            Thread.Sleep(TimeSpan.FromSeconds(1));
                        }
                    }


                    // Uploading after the loop means each partition key's data goes out once per
                    // call, in the order the dictionary enumerates its keys.
                    if (uploadData != null)
                    {
                        foreach (var dataObj in uploadData ?? Enumerable.Empty<KeyValuePair<PartitionKeyEnum, List<JObject>>>())
                        {
                            LOG.Debug($"[OnCollect] :: Uploading data with partition key - {dataObj.Key}. Count - {dataObj.Value?.Count() ?? 0}");
                            //Data upload
                            UploadData(sender, dataObj.Key, dataObj.Value);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors outside the per-class loop are logged and swallowed; this method does
                    // not throw to its caller.
                    LOG.Warn($"Exception in OnCollectNotification. Exception :: {e.Message}");
                }
            }
        }

        /// <summary>
        /// <see cref="IDataUploadAction"/> gets triggered by any data collector library.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public bool OnUploadNotification(string sender, Dictionary<string, IEnumerable<JObject>> value)
        {
            try
            {
                // Because of operator precedence this is ("[OnUpload] " + sender) ?? "", and the
                // concatenation is never null, so a null sender logs only the prefix.
                LOG.Debug("[OnUpload] " + sender?? "");

                // Apart from the lock inside CanCollect, this method takes no _opsMutex lock.
                if (!CanCollect())
                    return false;

                // A null dictionary uploads nothing and returns true.
                foreach (var dataObj in value ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<JObject>>>())
                {
                    string dataClassKey = dataObj.Key;
                    // A blank key throws; there is no per-entry catch here, so the outer catch
                    // ends the whole call with false and later entries are not processed.
                    if (string.IsNullOrWhiteSpace(dataClassKey))
                        throw new ArgumentNullException("parameter 'dataClassKey' cannot be NULL/Empty");

                    // Locks the key string as OnCollectNotification does, serialising with it on
                    // the same string instance.
                    lock (dataClassKey)
                    {
                         IEnumerable<JObject> data = dataObj.Value;
                        // A null sequence passes this check and an empty one throws, which the
                        // outer catch turns into a false return.
                        if (data != null && data?.Count() <= 0)
                            throw new ArgumentNullException("parameter 'data' cannot be NULL");


                        // restriction to upload from smart health
                        //DT#10085951657 - CE-5268
                        if (!_runPermissionVerifierService.Value.IsProviderAllowedForRunSHConfig(dataClassKey, dataClassKey, LOG))
                        {
                            // Refused keys are skipped and the loop moves on; this always uses the
                            // service verifier, whatever the instance's process type.
                            string logMsg = "For key " + dataClassKey + ", upload is restricted in smart health config ";
                            LOG?.Info(logMsg);
                            continue;
                        }

                        // skip if config is `false` or KEY is not found in config
                        if (!_config.Value.ServiceDataClasses.TryGetValue(dataClassKey, out var triggerModel) || triggerModel == null)
                        {
                            // A key absent from ServiceDataClasses, or with a null model, returns
                            // false at once: entries before it were already uploaded, entries
                            // after it are not processed.
                            LOG.Info(dataClassKey + " is not allowed to upload data");
                            return false;
                        }

                        // Allowed being null or false also ends the whole call with false.
                        if (!(triggerModel?.Allowed == true))
                        {
                            LOG.Info(dataClassKey + " doesn't have trigger model");
                            return false;
                        }

                        // Same serializer settings as in OnCollectNotification, so both paths
                        // produce the same JSON shape.
                        JsonSerializer serializer = new JsonSerializer
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            ContractResolver = new DatabasePorpsJsonPropertySerializedResolver()
                        };
                        var jObj = data.ConvertToJobjectsWithDataClassAsKey(dataClassKey, serializer);
                        // An empty conversion ends the call with false, even if earlier entries
                        // were uploaded.
                        if ((jObj?.Count() ?? 0) <= 0)
                            return false;

                        // Each entry is uploaded separately, with the partition key from its
                        // service config model.
                        UploadData(sender, triggerModel.PartitionKey, jObj);
                    }
                }
                // True means every entry was either uploaded or skipped by the permission check.
                return true;
            }
            catch(Exception e)
            {
                LOG.Debug("Error in OnUploadNotification. Exception :: " + e.Message);
            }
            return false;
        }


        /// <summary>
        /// <see cref="IDataSaveAction"/>
        /// </summary>
        /// <param name="externalAppName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SaveDataInFTNS(string externalAppName, Dictionary<string, IEnumerable<JObject>> data)
        {
            // Writes one JSON file per data class that has at least one usable object, directly
            // into the ExternalAppData folder.
            try
            {
                string folderPath = TouchpointAnalyticsClientConstants.ExternalAppData;

                foreach (var dataClassItem in data ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<JObject>>>())
                {
                    string dataClass = dataClassItem.Key;
                    // A null sequence is treated as empty, so that class is skipped.
                    IEnumerable<JObject> jObjects = dataClassItem.Value ?? Enumerable.Empty<JObject>();

                    if (jObjects.Count() <= 0)
                    {
                        LOG.Debug("No items found for " + dataClass + " to process.");
                        continue;
                    }


                    JArray jArray = new JArray();
                    foreach (JObject dataObject in jObjects)
                    {
                        if (dataObject == null)
                        {
                            LOG.Debug("Null item found for " + dataClass + ". Skipping.");
                            continue;
                        }

                        // Objects with no content are skipped; for example {} is left out.
                        if (!dataObject.HasValues)
                        {
                            LOG.Debug("Item with no values found for " + dataClass + ". Skipping.");
                            continue;
                        }

                        var jObj = new JObject(); ;

                        // Each object is wrapped under its data-class name: for class X and object
                        // {"a":1} the array gets {"X":{"a":1}}.
                        jObj[dataClass] = dataObject;
                        jArray.Add(jObj);
                    }

                    if (jArray.Count <= 0)
                    {
                        LOG.Debug("No valid data found for " + dataClass + " to save.");
                        continue;
                    }

                    // The name joins the app name, the data class and a new GUID, so repeated
                    // saves for the same class write separate files.
                    var filePath = Path.Combine(folderPath
                        , $"{externalAppName}_{dataClass}_{Guid.NewGuid()}.json");

                    // externalAppName and dataClass come from the caller and may contain
                    // separators or '..'; any name whose full path does not end up directly in
                    // folderPath is skipped.
                    if (!IsFileDirectlyInFolder(folderPath, filePath))
                    {
                        LOG.Debug("Invalid file name for " + dataClass + ". Skipping file save.");
                        continue;
                    }

                    //Creating file and saving data
                    string content;

                    // The indented JSON is built in memory before anything is written to disk.
                    using (var stringWriter = new StringWriter())
                    {
                        using (var writer = new JsonTextWriter(stringWriter) { Formatting = Formatting.Indented })
                        {
                            jArray.WriteTo(writer);
                            writer.Flush();
                            content = stringWriter.ToString();
                        }
                    }

                    if (string.IsNullOrWhiteSpace(content))
                    {
                        LOG.Debug("Generated JSON content is null or empty for " + dataClass + ". Skipping file save.");
                        continue;
                    }

                    // A failed write is only logged; the method still returns true, and returns
                    // false only when an exception is thrown.
                    if (FileSystemUtils.WriteLine(new FileInfo(filePath), content))
                    {
                        LOG.Debug("Data saved successfully to " + filePath);
                    }
                    else
                    {
                        LOG.Debug("Failed to save data to " + filePath + ".");
                    }


                }

                return true;
            }
            catch (Exception ex)
            {
                LOG.Debug("Error saving data for " + externalAppName + ": " + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Attach executer to ProviderConfigResolverPublisher
        /// </summary>
        public void AttachToProviderConfigResolverPublisher()
        {
            // Once attached, this executer receives Notified calls from
            // ProviderConfigResolverPublisher; errors while attaching are only logged.
            try
            {
                // subscribe
                ProviderConfigResolverPublisher.Instance.AttachSubscriberRunBeforeNotify(this);
                LOG.Debug("Successfully able to Attach " + Name + " ProviderConfigResolverPublisher");
            }
            catch (Exception e)
            {
                LOG.Warn("Error in AttachToProviderConfigResolverPublisher. Exception :: " + e.Message);
            }
        }

        /// <summary>
        /// Method to attach <see cref="IDataCollectionAction"/> to auditing lib
        /// </summary>
        public void RegisterNotifier()
        {
            // register to data classes..
            try
            {
                // The attach calls run in sequence, so an exception in one leaves the later ones
                // unattached; it is logged and not rethrown.
                EventOnDataChangeJob.AttachOnCollectFunc(this);
                EventOnDataChangeJob.AttachOnUploadFunc(this);
                EventOnDataChangeJob.AttachOnSaveFunc(this);
                EventOnDataChangeJob.AttachOnDataRequestFunc(this);
                EventOnJobServiceJob.AttachOnDataRequestFunc(this);
                DailyDataCollectorJob.AttachOnDataRequestFunc(this);
                EventOnDataChangeJob.AttachOnCloudOperationFunc(this);
            }
            catch (Exception e)
            {
                LOG.Warn("Error in RegisterNotifier. Exception :: " + e.Message);
            }
        }

        /// <summary>
        /// Method called to run data collection of Core data classes the first time executer called by ODM.
        /// </summary>
        public void RunOnChangeTriggerCoreDataClasses()
        {
            // Locks this instance, not _opsMutex, so it is serialised with
            // ProviderSkipToCollectData and CollectCoreProviderData but not with Notified or the
            // timer pass.
            lock (this)
            {
                try
                {
                    if (!CanCollect())
                        return;

                    // register to data classes..
                    EventOnDataChangeJob.AttachOnCollectFunc(this);
                    // Unlike RegisterNotifier, this does not attach to DailyDataCollectorJob or to
                    // the cloud-operation callback.
                    EventOnDataChangeJob.AttachOnUploadFunc(this);
                    EventOnDataChangeJob.AttachOnSaveFunc(this);
                    EventOnDataChangeJob.AttachOnDataRequestFunc(this);
                    EventOnJobServiceJob.AttachOnDataRequestFunc(this);
                    //Update data for Collect.
                    UpdateOnChangeTriggerDataCollectionSet();
                }
                catch (Exception e)
                {
                    LOG.Warn("Error in RegisterNotifier. Exception :: " + e.Message);
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Checks that the file path resolves to a file located directly inside the given folder.
        /// </summary>
        /// <param name="folderPath">Base folder</param>
        /// <param name="filePath">File path</param>
        /// <returns></returns>
        private static bool IsFileDirectlyInFolder(string folderPath, string filePath)
        {
            // Both sides are made absolute and stripped of trailing separators before comparing.
            // Example: folder C:\data with C:\data\a.json matches; C:\data\sub\a.json and
            // C:\data\..\a.json resolve elsewhere and give false.
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // A null or empty folder stands for the current directory.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath).TrimEnd(separators);
            string fileDir = Path.GetDirectoryName(Path.GetFullPath(filePath))?.TrimEnd(separators);
            // Compared ordinally, ignoring case.
            return string.Equals(baseDir, fileDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves to local SQLITE for analytics use.
        /// </summary>
        /// <param name="provider"><see cref="IOnChangeTriggerDataCollection"/> provider object instance</param>
        /// <param name="dc">Data classes</param>
        /// <param name="triggerModel"><see cref="OnChangeTriggerDataClassModel"/></param>
        private void SaveToSQLite(IOnChangeTriggerDataCollection provider, IEnumerable<DataClass> dc, OnChangeTriggerDataClassModel triggerModel)
        {
            try
            {
                // Re-checked here even though the caller has already checked.
                if (!CanCollect())
                    return;

                // A null model or a null SaveToSqlite value means no save.
                bool saveToSQLite = triggerModel?.SaveToSqlite ?? false;
                LOG.Debug($"{provider?.Name} allowed to save data in SQLite => {saveToSQLite}");
                if (!saveToSQLite)
                    return;

                // The data classes are converted to a single payload object before being handed to
                // the SQLite helper.
                var payload = OnRequestExtension.ConvertListToJObject(dc);
                var success = SQLiteDataExtension.SaveOnChangeMonitorTriggerDataToDB(provider, payload, LOG);
                LOG.Debug(provider?.Name + " SQLite data saved " + (success ? "successfully" : "unsuccesfully"));
            }
            catch (Exception e)
            {
                LOG.Warn($"Error in SaveToSQLite for '{provider?.Name}'. Exception :: {e.Message}");
            }
        }

        /// <summary>
        /// Saves execution details to local SQLITE
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="dataClassKey"></param>
        /// <param name="triggerModel"></param>
        private void SaveExecutionDetailsToSQLite(IOnChangeTriggerDataCollection provider, string dataClassKey, OnChangeTriggerDataClassModel triggerModel)
        {
            try
            {
                if (!CanCollect())
                    return;

                // A null model or a null SaveExecutionDetails value means no row is written.
                bool saveExecutionDetails = triggerModel?.SaveExecutionDetails ?? false;
                LOG.Debug($"{provider?.Name} :: {dataClassKey} :: allowed to save execution details in SQLite => {saveExecutionDetails}");
                if (!saveExecutionDetails)
                    return;

                // TableName comes from the provider's data table attribute and is null when the
                // provider, its table or that attribute is null; ExecutionTime is local time.
                var data = new DataClassExecution { DataClassKey = dataClassKey, Name = provider?.Name, ExecutionTime = DateTime.Now, ExecutionReason = ON_CHANGE_EXECUTION_VALUE, TableName = provider?.DataTable?.GetSqliteDataTableAttribute()?.TableName };


                // The row is added through the table attribute declared on DataClassExecution; a
                // missing attribute yields false, which is only logged.
                var success = typeof(DataClassExecution).GetSqliteDataTableAttribute()?.AddEvents(data) ?? false;
                LOG.Debug($"{provider?.Name} :: {dataClassKey} :: SQLite execution data saved " + (success ? "successfully" : "unsuccesfully"));
            }
            catch (Exception e)
            {
                LOG.Warn($"Error in SaveToSQLite for '{provider?.Name}'. Exception :: {e.Message}");
            }
        }

        /// <summary>
        /// Uploads data to eventhub
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="pkValue"></param>
        /// <param name="dc"></param>
        private void UploadData(string sender, PartitionKeyEnum pkValue, IEnumerable<JObject> dc)
        {
            try
            {
                // Permission is tested again at upload time, even though every caller has already
                // checked it.
                if (!CanCollect())
                    return;

                // A null or empty sequence returns before any file is written.
                if ((dc?.Count() ?? 0) <= 0)
                    return;

                // Each call writes its own GUID-named cache file under the data subfolder of
                // ExecuterDataDir, so Service and Core keep separate folders.
                FileInfo dataCachingFile = new FileInfo(Path.Combine(ExecuterDataDir.FullName, "data", $"{Guid.NewGuid()}.json") ?? "");
                // The whole sequence is serialised as one JSON array.
                if (!FileSystemUtils.WriteLine(dataCachingFile, JsonConvert.SerializeObject(dc)))
                {
                    LOG.Debug($"Unable to save data in file '{dataCachingFile}'");
                    return;
                }

                // CreatePayload produces the files to upload and a list of files to remove
                // afterwards; if it fails, nothing is queued.
                if (!this.CreatePayload(new List<FileInfo> { dataCachingFile }, _config.Value.ChannelType, LOG, out List<FileInfo> GZipFormatList, out List<FileInfo> FilesToBeDeleted))
                {
                    LOG.Debug($"Unable to create payload fot '{sender}'");
                    return;
                }

                foreach (var file in GZipFormatList)
                {
                    // Only the IM channel goes through UpdateIoTFormatToGenericPayload; other
                    // channel types skip that step.
                    if (_config.Value.ChannelType == DataUploadChannelType.IM)
                    {
                        // EventType is the RequestType text, ServiceKey is fixed and
                        // ShouldCompress comes from config; the remaining fields are empty
                        // strings.
                        var iotObj = new PayloadGenericData
                        {
                            EventType = RequestType.ToString(),
                            IoTPayloadType = IoTPayloadType.EventHub_Type_GZIP_Format,
                            JobId = string.Empty,
                            JobType = string.Empty,
                            ShouldCompress = _config.Value.ShouldCompress,
                            State = string.Empty,
                            Payload = string.Empty,
                            ServiceKey = "onDemandDataUpload_1.0",
                            Result = string.Empty
                        };

                        this.UpdateIoTFormatToGenericPayload(file, iotObj, LOG);
                    }

                    // SAVING INTO DB
                    LOG.Debug($"sending '{file}' to upload SQS");
                    // The partition key is recorded for the file before it is enqueued;
                    // GetInstance is called for each step with the current config value.
                    AbsDataUploadSQS.GetInstance(this, _config.Value).UpdatePartitionKeyToBin(_config.Value.ChannelType, pkValue, file);
                    AbsDataUploadSQS.GetInstance(this, _config.Value).Enqueue(file);
                }

                // The listed files are deleted only after every produced file has been queued; an
                // exception before this point leaves them in place.
                if (FilesToBeDeleted != null)
                {
                    //Deleting data caching files
                    FileSystemUtils.DeleteFiles(FilesToBeDeleted, LOG);
                }
            }
            catch (Exception e)
            {
                LOG.Warn($"Error in UploadData for '{sender}'. Exception :: {e.Message}");
            }
        }

        /// <summary>
        /// Update ON/DM data for Collect.
        /// </summary>
        public void UpdateOnChangeTriggerDataCollectionSet()
        {
            // This overload only adds entries: keys already in the map are filtered out, so
            // existing entries stay and only the missing keys get providers loaded.
            lock (_opsMutex)
            {
                try
                {
                    if (!CanCollect())
                        return;

                    IEnumerable<string> dataClasses = null;
                    if (_processType == ProcessType.Service)
                        dataClasses = _config?.Value?.ServiceDataClasses?.Select(item => item.Key);
                    else
                        dataClasses = _config?.Value?.CoreDataClasses?.Select(item => item.Key);

                    // Example: config keys A, B and C with A already mapped leaves B and C to
                    // load.
                    dataClasses = dataClasses?.Where(key => !_onChangeTriggerDataCollectionSet.ContainsKey(key)) ?? new string[0];

                    // The loader gets only the missing keys; a null result becomes an empty list.
                    IEnumerable<Provider> providers = new OnChangeTriggerMonitorLoader(dataClasses)?.LoadProviders() ?? new List<Provider>();
                    LOG.Debug($"Provider count for OnChangeTriggerMonitor :: {providers.Count() > 0}");

                    foreach (var provider in providers ?? Enumerable.Empty<Provider>())
                    {
                        try
                        {
                            // Null providers are skipped, and a failure on one provider is logged
                            // without stopping the others.
                            if (provider == null || string.IsNullOrWhiteSpace(provider.GetType().FullName))
                                continue;

                            // Providers that do not implement IOnChangeTriggerDataCollection are
                            // not added, so OnCollectNotification later skips their keys.
                            var onChangeTriggerDataCollection = provider as IOnChangeTriggerDataCollection;
                            if (onChangeTriggerDataCollection == null)
                                continue;

                            // Stored under the provider's own DataClassKey in a case-insensitive
                            // map; a later provider with the same key replaces the earlier one.
                            _onChangeTriggerDataCollectionSet[provider.DataClassKey] = onChangeTriggerDataCollection;
                        }
                        catch (Exception e)
                        {
                            LOG.Warn("Error while UpdateOnChangeTriggerDataCollectionSet for " + (provider?.Name) + ". Exception :: " + e.Message);
                        }
                    }
                    LOG.Debug("UpdateOnChangeTriggerDataCollectionSet done successfully");
                }
                catch (Exception e)
                {
                    LOG.Warn("Error while UpdateOnChangeTriggerDataCollectionSet. Exception :: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Update ON/DM data for Collect.
        /// </summary>
        public void UpdateOnChangeTriggerDataCollectionSet(Dictionary<string, Provider> providerPairs)
        {
            // This overload replaces the map with entries built from the given providers rather
            // than loading new ones.
            lock (_opsMutex)
            {
                try
                {
                    if (!CanCollect())
                        return;

                    // A null or empty input returns before the map is cleared, so the current
                    // entries stay.
                    if ((providerPairs?.Count() ?? 0) <= 0)
                        return;

                    // Cleared before the config is read, so a config with no keys leaves the map
                    // empty on return.
                    _onChangeTriggerDataCollectionSet.Clear();


                    IEnumerable<string> dataClasses = null;
                    if (_processType == ProcessType.Service)
                        dataClasses = _config?.Value?.ServiceDataClasses?.Select(item => item.Key);
                    else
                        dataClasses = _config?.Value?.CoreDataClasses?.Select(item => item.Key);

                    if ((dataClasses?.Count() ?? 0) <= 0)
                        return;

                    foreach (var item in dataClasses)
                    {
                        try
                        {
                            // Only providers whose dictionary key is a configured data class are
                            // taken, and the lookup uses providerPairs' own comparer. The entry is
                            // stored under provider.DataClassKey, which may differ from the lookup
                            // key.
                            if (!providerPairs.TryGetValue(item, out var provider) || provider == null)
                                continue;

                            if (string.IsNullOrWhiteSpace(provider.GetType().FullName))
                                continue;

                            var onChangeTriggerDataCollection = provider as IOnChangeTriggerDataCollection;
                            if (onChangeTriggerDataCollection == null)
                                continue;

                            _onChangeTriggerDataCollectionSet[provider.DataClassKey] = onChangeTriggerDataCollection;
                        }
                        catch (Exception e)
                        {
                            LOG.Warn("Error while UpdateOnChangeTriggerDataCollectionSet for " + item + ". Exception :: " + e.Message);
                        }
                    }

                    LOG.Debug($"Provider count for OnChangeTriggerMonitor :: {_onChangeTriggerDataCollectionSet.Count() > 0}");
                    LOG.Debug("UpdateOnChangeTriggerDataCollectionSet done successfully");
                }
                catch (Exception e)
                {
                    LOG.Warn("Error while UpdateOnChangeTriggerDataCollectionSet. Exception :: " + e.Message);
                }
            }
        }
        #endregion

        #region IOnRequestDataCollection - ISubscriber
        
        /// <summary>
        /// All the data clases which should not collect data any longer when a provider data restriction is applied
        /// </summary>
        //ISSUE-270
        public IEnumerable<string> ProviderSkipToCollectData
        {
            get
            {
                // Reading Value may build the collection set from config on first use; a null
                // result yields an empty case-insensitive set.
                lock (this)
                {
                    // Data classes skipped due to provider context data restriction blocking.
                    return this._dcToCollect.Value?.ProviderSkipToCollectData ?? (new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Override for the method - <see cref="IDataUploadAction.Action"/>, note: <see cref="OnChangeTriggerMonitorExecuter"/> will pass the required `action` which executer can upload data..
        /// </summary>
        public Delegate Action => new Func<string, Dictionary<string, IEnumerable<JObject>>, bool>((s, v)
            =>
        {
            // A new delegate is created on each read of this property; it forwards to
            // OnUploadNotification.
            return OnUploadNotification(s, v);
        });

        /// <summary>
        /// Explicit implementations let one class expose a different Action delegate for each
        /// interface; this one forwards to OnCollectNotification.
        /// </summary>
        Delegate IDataCollectionAction.Action => new Action<string, IEnumerable<string>>((s, v) =>
        {
            OnCollectNotification(s, v);
        });

        /// <summary>
        /// Forwards to SaveDataInFTNS, which writes files rather than uploading.
        /// </summary>
        Delegate IDataSaveAction.Action => new Func<string, Dictionary<string, IEnumerable<JObject>>, bool>((externalAppName, data)
           =>
        {
            return SaveDataInFTNS(externalAppName, data);
        });

        /// <summary>
        /// Forwards to OnDataRequestNotification, so exceptions it throws reach whoever invokes
        /// this delegate.
        /// </summary>
        Delegate IOnDataRequestAction.Action => new Func<string, string, object>((s, k)
            =>
        {
            return OnDataRequestNotification(s, k);
        });

        #endregion

        /// <summary>
        /// Request to cloud
        /// </summary>
        Delegate ICloudOperationAction.Action => new Func<string, string, string, bool>((name, jobId, jsonContents)
            => {          
            // Unlike the other delegates, this one catches exceptions itself and returns false.
            try
            {
                return PerformCloudOperation(name, jobId, jsonContents);
            }
            catch (Exception e)
            {
                LOG.Error($"Error in PerformCloudOperation for '{name}'. Exception :: {e.Message}");
            }
            return false;
            });


        /// <summary>
        /// Returns true only when CanCollect passes, a non-empty name and auth token are present,
        /// and a CloudOperationsManager's ProcessAction returns true.
        /// </summary>
        private bool PerformCloudOperation(string name, string jobId, string jsonContent)
        {
            try
            {
                // The full JSON content is written to the debug log.
                LOG.Debug($"PerformCloudOperation invoked for '{name}', with content - {jsonContent}");
                if (!CanCollect())
                {
                    LOG.Debug("Can collect returned false for cloud operation..");
                    return false;
                }

                if (string.IsNullOrEmpty(name))
                {
                    LOG.Debug("Empty name obtained for cloud operation..");
                    return false;
                }

                LOG.Debug($"Starting execution of cloud operation for '{name}'");

                // GetMainInstance may yield null, which ends the call with false.
                Commons.CloudOperations.ICloudOperationsServiceProvider cloudOperationsProvider = Commons.CloudOperations.CloudOperationsOrchestrator.Instance.GetMainInstance();
                if (cloudOperationsProvider == null)
                {
                    LOG.Error($"CloudOperationsProvider not found for '{name}'");
                    return false;
                }

                LOG.Debug($"Getting auth token to be used for cloud operations.");
                // An empty auth token stops the operation before any action is processed.
                string authToken = Commons.Helper.AuthTokenHelper.GetAuthToken();
                if (string.IsNullOrEmpty(authToken))
                {
                    LOG.Debug("Empty auth token obtained for cloud operation..");
                    return false;
                }

                // Only a CloudOperationsManager can process the action; any other provider type
                // returns false.
                var cloudOperationsManager = cloudOperationsProvider as Commons.CloudOperations.CloudOperationsManager;
                if (cloudOperationsManager != null)
                {
                    // ProcessAction's result becomes the method's result; jobId is not used on
                    // this path.
                    var status = cloudOperationsManager.ProcessAction(jsonContent, authToken);
                    LOG.Debug($"Cloud operation action status for '{name}' - {status}");
                    return status;
                }
                LOG.Error($"CloudOperationsProvider is not of type CloudOperationsManager for '{name}'");
                return false;
            }
            catch (Exception e)
            {
                LOG.Error($"Error in PerformCloudOperation for '{name}'. Exception :: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Collects CORE provider data.
        /// </summary>
        public void CollectCoreProviderData(Dictionary<string, Provider> providerPairs)
        {
            // Locks on this instance, the same lock as RunOnChangeTriggerCoreDataClasses and
            // ProviderSkipToCollectData.
            lock (this)
            {
                try
                {
                    // Only the Core instance collects here; on the Service instance the call does
                    // nothing.
                    if (_processType != ProcessType.Core) { return; }

                    LOG.Debug("Starting CollectCoreProviderData");
                    if ((providerPairs?.Count() ?? 0) <= 0)
                        return;

                    // The map is first rebuilt from providerPairs, so collection covers only
                    // configured classes that have a matching provider.
                    UpdateOnChangeTriggerDataCollectionSet(providerPairs);

                    // For NULL check, removed Contains method check - https://github.com/dotnet/roslyn/pull/71383#issuecomment-1876060171
                    var dataClasses = _onChangeTriggerDataCollectionSet?.Keys?.Where(item => !string.IsNullOrWhiteSpace(item))?.Select(item => item?.Trim()) ?? new string[0];
                    // Keys are trimmed and blank ones dropped; an empty result returns without
                    // calling OnCollectNotification.
                    if (dataClasses?.Count() <= 0)
                    {
                        LOG.Debug("No providers id found to collect data");
                        return;
                    }

                    LOG.Debug("providers found to collect data '" + string.Join(", ", dataClasses) + "'");
                    // The collection set's Name is passed as the sender, so OnCollectNotification
                    // locks on that string; each class is then checked again against permissions
                    // and config.
                    OnCollectNotification(_dcToCollect.Value.Name, dataClasses);

                    dataClasses = null;
                }
                catch (Exception e)
                {
                    LOG.Debug($"Error in CollectCoreProviderData. Exception :: {e}");
                }
            }
        }
    }
}
