/*
 * Coordinates an on-job analytics service. Collected data is written to disk and queued for upload
 * over the configured channel or IoT. Cloud jobs stored as IoT job rows are run through plugin
 * executers and answered with status responses. Upload notifications are first archived as
 * archive_*.dat files, and a retry timer later replays each archive through RaiseEvents into
 * UploadDataToKinesis or UploadDataToIoT. A second timer sends CANCELED responses for NEW rows via
 * DispatchJobNotification and then runs IoTJobNotification, which executes pending jobs on per-job
 * threads with a timeout. The single instance shares the lazily loaded, refreshable _config;
 * RegisterEvents hooks it up and starts both timers when collection is allowed, and Notified
 * starts or stops them after configuration changes.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseJobServices;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.OnChangeTrigger;
using HPExtAppFrameworkLibrary.Code.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnJobService
{
    /// <summary>
    /// Singleton reached through Instance. It hands its handlers to the job event source through
    /// explicit interface Action properties. Each getter builds a fresh delegate that catches its
    /// own exceptions and reports failure as false or null instead of throwing.
    /// </summary>
    public sealed class OnJobCoordinateExecuter : ISubscriber<ProviderConfigResolverPublisher>, ITechpulseData, IAnalyticsConsentHelper, IOnRequestDataCollection, IDataUploadAction, IDataCollectionAction, IFileInfoRaiseEvents, IProcessJobResponseAction, IDataUploadActionV2, ICloudOperationAction, IPluginCommandRegisterAction
    {
        #region Variables required for Singleton

        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnJobCoordinateExecuter));
        /// <summary>
        /// Guards creation of the instance, registration, unregistration, configuration refresh in
        /// Notified and the archive retry pass in InvokeTimerThread, so these do not overlap one
        /// another.
        /// </summary>
        private static readonly object _opsMutex = new object();
        /// <summary>
        /// Held for a whole IoTJobNotification pass, so the job timer and the action registered
        /// with the one-time job handler cannot execute pending jobs at the same time.
        /// </summary>
        private static readonly object _jobProcessingMutex = new object();
        private static OnJobCoordinateExecuter _instance = null;
        #endregion

        #region Variables
        /// <summary>
        /// Loaded on first Value access by the lambda set in the static constructor, and replaced
        /// by a refreshed LazyFunc in Notified. Reads go through _config.Value each time, so code
        /// running after a refresh sees the new values.
        /// </summary>
        private static LazyFunc<OnJobServiceConfig> _config = null;
        // Job responses and job data always go over IoT, whatever channel _config names.
        private static readonly OnJobServiceConfig _ioTChannelConfig = new OnJobServiceConfig { ChannelType = DataUploadChannelType.IoT };
        #endregion

        /// <summary>
        /// Collection handler built in the constructor; it receives data-class collect requests and
        /// hands collected objects back through the two upload callbacks given to it.
        /// </summary>
        private OnRequestDataCollectionHandler _hander;

        /// <summary>
        /// Drives InvokeTimerThread, which rescans ArchiveDir and retries queued uploads.
        /// </summary>
        private readonly TimerActionUtils _retryFileUploadTimer;
        /// <summary>
        /// Drives InvokeJobExecutionTimerThread, which cancels NEW job rows and runs pending jobs.
        /// </summary>
        private readonly TimerActionUtils _retryJobExecutionTimer;

        #region Static Constructors

        /// <summary>
        /// The configuration is not read here. The lambda runs only when _config.Value is first
        /// accessed, which the instance constructor does while reading the timer periods.
        /// </summary>
        static OnJobCoordinateExecuter()
        {
            _config = new LazyFunc<OnJobServiceConfig>(() =>
            {
                return OnJobServiceConfig.RefreshConfiguration();
            });
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Private, so Instance is the only way to create the object. Reading _config.Value here
        /// forces the configuration to load, because the retry periods of both timers come from it.
        /// </summary>
        private OnJobCoordinateExecuter()
        {
            _retryFileUploadTimer = new TimerActionUtils(TimeSpan.FromMinutes(5), _config.Value.RetryUploadFilesTimespan, () => { InvokeTimerThread(); }, null, false);

            _retryJobExecutionTimer = new TimerActionUtils(TimeSpan.FromMinutes(5), _config.Value.RetryJobProcessingTimespan, () => { InvokeJobExecutionTimerThread(); }, null, false);

            // The handler is given CanCollect as its gate and the data classes to collect, read
            // lazily from ServiceDataClasses. It also gets two callbacks: data keyed by a
            // partition key goes to UploadDataToKinesis, and data tied to a job and its service
            // type goes to UploadDataToIoT.
            _hander = new OnRequestDataCollectionHandler(LOG, () => { return CanCollect(); }, new LazyFunc<OnRequestDataClassesToCollect>(() =>
            {
                return new OnRequestDataClassesToCollect(_config.Value.ServiceDataClasses);
            }), (string sender, PartitionKeyEnum pkValue, IEnumerable<JObject> dc) =>
            {
                UploadDataToKinesis(sender, pkValue, dc);
            }, (string sender, string jobId, JobServiceType serviceKeyName, IEnumerable<JObject> dataClasses) =>
            {
                UploadDataToIoT(sender, jobId, serviceKeyName, dataClasses);
            });
        }

        /// <summary>
        /// Job timer callback. Each row in NEW state is first passed to DispatchJobNotification on
        /// the Parallel.ForEach pool, which sends a CANCELED response and deletes its shadow. Then
        /// IoTJobNotification runs for the rows that are still pending.
        /// </summary>
        private void InvokeJobExecutionTimerThread()
        {
            try
            {
                LOG.Debug("Called InvokeJobExecutionTimerThread...");

                if (_retryJobExecutionTimer != null)
                {
                    _retryJobExecutionTimer.Stop();
                }

                // The cache result is copied into a case-insensitive dictionary. A null result
                // becomes an empty dictionary, so the loop below just has nothing to do.
                var newJobs = new Dictionary<string, IoTJobResponseTable>(JobServiceCachingBinManager.Instance.GetIoTJobResponseDataBasedOnStatus(IoTJobResponseStatus.NEW) ?? new Dictionary<string, IoTJobResponseTable>(), StringComparer.OrdinalIgnoreCase);

                LOG.Debug($"Count of jobs to be processed with NEW Status - {newJobs?.Count()}");

                // A failure on one row is logged and does not stop the others; the shadow name and
                // job ID are taken straight from the row.
                Parallel.ForEach(newJobs, item =>
                {
                    try
                    {
                        string shadowName = item.Value?.ShadowName;
                        DispatchJobNotification(shadowName, item.Value?.JobId.ToString());
                    }
                    catch (Exception exobj)
                    {
                        LOG.Error($"Error in performing dispatch action for job ID - " + item.Value?.JobId + " - " + exobj.Message);
                    }
                });

                // Parallel.ForEach returns only after every dispatch has finished, so pending rows
                // are read again after all cancellations are done.
                LOG.Debug($"Calling IoTJobNotification for processing of pending jobs");
                IoTJobNotification();
                //End of processing NEW jobs
            }
            catch (Exception ex)
            {
                LOG.Error($"Error in InvokeJobExecutionTimerThread - " + ex.Message);
            }
            finally
            {
                // Restarting in finally re-arms the timer even when the pass throws.
                if (_retryJobExecutionTimer != null)
                {
                    _retryJobExecutionTimer.Start();
                }
            }
        }

        /// <summary>
        /// Archive retry pass, run under _opsMutex. When collection is not allowed it returns right
        /// after stopping the timer, and the finally block restarts it, so the check repeats on the
        /// next tick.
        /// </summary>
        private void InvokeTimerThread()
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG.Debug("Timer Thread invoked");

                    if (_retryFileUploadTimer != null)
                    {
                        _retryFileUploadTimer.Stop();
                    }

                    if (!CanCollect())
                    {
                        return;
                    }

                    // Only the archive_*.dat files written by OnUploadNotification are picked up.
                    // Each file is refreshed and re-checked, because a RaiseEvents task from an
                    // earlier pass may have deleted it in the meantime.
                    var files = this.ArchiveDir?.GetFiles("archive_*.dat") ?? new FileInfo[] { };
                    foreach (var fileInfo in files ?? Enumerable.Empty<FileInfo>())
                    {
                        try
                        {
                            fileInfo?.Refresh();
                            if (!(fileInfo?.Exists ?? false))
                            {
                                continue;
                            }

                            // RaiseEvents returns at once and does its work on a Task, so neither
                            // this loop nor the lock waits for the upload or the deletion of the
                            // file.
                            RaiseEvents(fileInfo);
                        }
                        catch (Exception exObj)
                        {
                            LOG.Debug(string.Format("Error occurred while raising events for archive file. Exception: {0}", exObj));
                        }
                    }

                    // After the archives are handed off, files already in the upload queue are
                    // retried through the queue built with the current configuration.
                    Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _config.Value).UploadRetry();
                }
                catch (Exception exObj)
                {
                    LOG.Warn("Error in InvokeTimerThread. Exception :: " + exObj.Message);
                }
                finally
                {
                    if (_retryFileUploadTimer != null)
                    {
                        _retryFileUploadTimer.Start();
                    }
                }
            }
        }

        #endregion

        #region Instance

        /// <summary>
        /// Double-checked creation under _opsMutex. The unlocked null check avoids the lock once
        /// the instance exists, and the second check inside the lock stops two first callers from
        /// both constructing it.
        /// </summary>
        public static OnJobCoordinateExecuter Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new OnJobCoordinateExecuter();
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Name

        public string Name
        {
            get
            {
                return "OnJobCoordinateExecuter";
            }
        }

        #endregion

        #region IDataUploadAction Members

        /// <summary>
        /// Legacy upload entry. It passes an empty job ID, unlike the V2 entry, which forwards the
        /// caller's job ID. Both archive the data through OnUploadNotification rather than
        /// uploading it directly.
        /// </summary>
        Delegate IDataUploadAction.Action
        {
            get
            {
                return new Func<string, Dictionary<string, IEnumerable<JObject>>, bool>((s, d) =>
                {
                    try
                    {
                        return OnUploadNotification(s, string.Empty, d); //string.Empty is for JobID
                    }
                    catch (Exception exobj)
                    {
                        LOG.Warn("Error encountered in handling upload notification event. Exception :: " + exobj.Message);
                    }
                    return false;
                });
            }
        }

        #endregion

        #region IDataCollectionAction Members

        /// <summary>
        /// Collect requests are forwarded unchanged to the handler built in the constructor; this
        /// delegate adds no check and no exception handling of its own.
        /// </summary>
        Delegate IDataCollectionAction.Action
        {
            get
            {
                return new Action<string, IEnumerable<string>>((s, v) => _hander.OnCollectNotification(s, v));
            }
        }

        #endregion

        #region ISet members

        public DirectoryInfo ExecuterDataDir
        {
            get
            {
                return TouchpointAnalyticsClientConstants.OnJobServiceDirInfo;
            }
        }

        public OnRequestTypeEnum RequestType
        {
            get
            {
                return OnRequestTypeEnum.ONJOBSERVICE;
            }
        }
        /// <summary>
        /// Each access rebuilds the path under ExecuterDataDir and creates the Archive folder if it
        /// is missing, so callers can write into it without checking first.
        /// </summary>
        public DirectoryInfo ArchiveDir
        {
            get
            {
                var dirInfo = new DirectoryInfo(Path.Combine(ExecuterDataDir.FullName, "Archive"));
                dirInfo?.Refresh();
                if (dirInfo == null || !dirInfo.Exists)
                {
                    dirInfo?.Create();
                }
                return dirInfo;
            }
        }
        #endregion
        #region IProcessJobResponseAction Members

        /// <summary>
        /// Name, job ID, state and result go to SendResponseToServer; any exception is swallowed
        /// and reported as false.
        /// </summary>
        Delegate IProcessJobResponseAction.Action
        {
            get
            {
                return new Func<string, string, string, string, bool>((name, id, state, result) =>
                {
                    try
                    {
                        return SendResponseToServer(name, id, state, result);

                    }
                    catch (Exception)
                    { }
                    return false;
                });
            }
        }

        #endregion

        #region IPluginCommandRegisterAction Members

        /// <summary>
        /// Returns ExecutePluginCommand's object result. An exception here is logged and turned
        /// into null, whereas rejections inside ExecutePluginCommand come back as a boxed false.
        /// </summary>
        Delegate IPluginCommandRegisterAction.Action
        {
            get
            {
                return new Func<string, string, string, string, object>((callerName, executerName, command, parameters) =>
                {
                    try
                    {
                        LOG.Debug("PluginCommand::Call to execute IPluginCommandExecuterAction.Action. Executer - " + executerName + ". Command - " + command + ". Parameters - " + parameters);
                        var executionResult = ExecutePluginCommand(callerName, executerName, command, parameters);
                        LOG.Debug($"Execution result - {executionResult}");
                        return executionResult;
                    }
                    catch (Exception exObj)
                    {
                        LOG.Error($"PluginCommand::{exObj.GetType()} executing action for plugin command executer - {exObj.Message}");
                        return null;
                    }
                });
            }
        }

        #endregion

        #region Notified
        /// <summary>
        /// Called by ProviderConfigResolverPublisher when provider configuration changes. Under
        /// _opsMutex it refreshes the configuration. If collection is no longer allowed it stops
        /// both timers; otherwise it starts them and updates the handler's on-change trigger set.
        /// </summary>
        public void Notified(IPublisher<ProviderConfigResolverPublisher> publisher)
        {
            lock (_opsMutex)
            {
                IPublisherV2<ProviderConfigResolverPublisher> publisherV2 = null;
                try
                {
                    publisherV2 = publisher as IPublisherV2<ProviderConfigResolverPublisher>;

                    // The refresh is applied only when the configuration was already loaded. The
                    // discard below then forces a load either way, so CanCollect and the timers
                    // see current values.
                    if (_config.IsValueCreated)
                    {
                        // Refresh if required
                        _config = _config.Refresh();
                    }
                    _ = _config.Value;

                    // On this path the publisher's OnCompleted is not called; the method returns
                    // after stopping both timers.
                    if (!CanCollect())
                    {
                        if (_retryFileUploadTimer != null)
                        {
                            _retryFileUploadTimer.Stop();
                        }

                        if (_retryJobExecutionTimer != null)
                        {
                            _retryJobExecutionTimer.Stop();
                        }

                        return;
                    }

                    if (_retryFileUploadTimer != null)
                    {
                        _retryFileUploadTimer.Start();
                    }

                    if (_retryJobExecutionTimer != null)
                    {
                        _retryJobExecutionTimer.Start();
                    }

                    _hander.UpdateOnChangeTriggerDataCollectionSet();

                    // OnCompleted is reached only when every step above succeeded. A failure goes
                    // to the catch, which reports it only to publishers that also implement
                    // IPublisherV2.
                    if (publisher != null)
                    {
                        publisher.OnCompleted(this);
                    }
                }
                catch (Exception exobj)
                {
                    if (publisherV2 != null)
                    {
                        publisherV2.OnError(this, exobj);
                    }
                }
            }
        }
        #endregion

        #region CanCollect

        /// <summary>
        /// Gate used by the upload, response, cloud operation and job paths. All three conditions
        /// must hold: the analytics consent check, a TPM deployer, and the configuration's own
        /// CanCollect for the current tenant ID. A null tenant ID is passed as an empty string, and
        /// any exception counts as not allowed.
        /// </summary>
        public bool CanCollect()
        {
            try
            {
                if ((!AnalyticsShouldHelper.ShouldCollect(this, LOG)))
                {
                    LOG.Info("Has no valid consent");
                    return false;
                }

                if ((!this.CheckDeployerIsTPM(LOG)))
                {
                    LOG?.Info("Deployer is not TPM");
                    return false;
                }

                if (!_config.Value.CanCollect(this.GetTenantID(LOG, null) ?? string.Empty, LOG))
                {
                    return false;
                }
                LOG.Debug("Has valid consent.");
                return true;
            }
            catch (Exception exObj)
            {
                LOG.Warn(string.Format("Error in CanCollect. Exception :: {0}", exObj));
            }
            return false;
        }
        #endregion

        #region RegisterEvents
        /// <summary>
        /// Hooks the instance into EventOnJobServiceJob and the one-time job handler. The hooks are
        /// attached even when collection is not allowed; only the first upload retry and the timers
        /// depend on CanCollect. Returns true only when everything was attached and collection is
        /// allowed.
        /// </summary>
        public bool RegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    EventOnJobServiceJob.Instance.AttachOnUploadFunc(this);
                    EventOnJobServiceJob.Instance.AttachOnCollectFunc(this);
                    EventOnJobServiceJob.Instance.AttachJobResponseFunc(this);
                    EventOnJobServiceJob.Instance.AttachOnCloudOperationFunc(this);
                    EventOnJobServiceJob.Instance.AttachPluginCommandRegisterFunc(this);

                    //Register action for IoTNotification
                    OnJobServiceFactory.Instance.OneTimeJobHandler.RegisterIoTJobNotificationAction(new Action(() =>
                    {
                        IoTJobNotification();
                    }));

                    // The dispatch action receives a shadow name and a job ID, the same pair that
                    // InvokeJobExecutionTimerThread passes for NEW rows.
                    OnJobServiceFactory.Instance.OneTimeJobHandler.RegisterDispatchJobNotificationAction(new Action<string, string>((shadowName, jobId) =>
                    {
                        DispatchJobNotification(shadowName, jobId);
                    }));

                    if (!CanCollect())
                    {
                        return false;
                    }

                    // The first upload retry runs on a Task so registration does not wait for it;
                    // its errors are only logged.
                    Task.Run(() =>
                    {
                        try
                        {
                            LOG.Debug("Start uploading retry file(s).");
                            Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _config.Value).UploadRetry();
                        }
                        catch (Exception exObj)
                        {
                            LOG.Warn("Error while invoking UploadRetry. Exception :: " + exObj.Message);
                        }
                    });

                    if (_retryFileUploadTimer != null)
                    {
                        _retryFileUploadTimer.Start();
                    }

                    if (_retryJobExecutionTimer != null)
                    {
                        _retryJobExecutionTimer.Start();
                    }

                    return true;
                }
                catch (Exception exobj)
                {
                    LOG.Warn("Error encountered while registering events. Exception " + exobj.Message);
                }
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Subscribes to configuration changes so that Notified runs; a failure is logged and not
        /// rethrown.
        /// </summary>
        public void AttachToProviderConfigResolverPublisher()
        {
            try
            {
                ProviderConfigResolverPublisher.Instance.AttachSubscriberRunBeforeNotify(this);
                LOG.Debug("Successfully able to Attach " + this.Name + " ProviderConfigResolverPublisher");
            }
            catch (Exception exObj)
            {
                LOG.Warn("Error in AttachToProviderConfigResolverPublisher. Exception :: " + exObj.Message);
            }
        }

        #region ExecutePluginCommand
        /// <summary>
        /// Checks that callerName belongs to a configured job service type allowed to invoke
        /// executerName, and that the executer is registered, then runs the command there.
        /// Rejections and exceptions return a boxed false; otherwise the executer's own result is
        /// returned. Example: if the entry whose ExecuterName is "A" lists only "B" as allowed, a
        /// call from "A" for "B" proceeds and one for "C" returns false.
        /// </summary>
        public object ExecutePluginCommand(string callerName, string executerName, string command, string parameters)
        {
            try
            {
                LOG.Debug($"PluginCommand::ExecutePluginCommand - callerName - {callerName} - executername - {executerName}. Command - {command}");

                // Only these three are required; parameters is not checked and may be null or
                // empty.
                if (string.IsNullOrWhiteSpace(callerName) || string.IsNullOrWhiteSpace(executerName) || string.IsNullOrWhiteSpace(command))
                {
                    LOG.Error("PluginCommand::Either of required parameters are null. Cannot proceed");
                    return false;
                }

                LOG.Debug($"PluginCommand::Checking if caller - {callerName} has access to call plugin execute for executer - {executerName}");

                // callerName is matched against each entry's ExecuterName with ordinal,
                // case-sensitive equality, not against the dictionary key. The null-conditional
                // chain makes the result a nullable pair. It is null when the configuration or its
                // map is missing, and a default pair with a null Value when no entry matches. The
                // next check treats both as unknown.
                var serviceKeyPair =
                    _config?.Value?.JobServiceType
                                        ?.FirstOrDefault(x => x.Value?.ExecuterName?.Equals(callerName) ?? false);

                if (serviceKeyPair == null || (serviceKeyPair?.Value == null))
                {
                    LOG.Error($"PluginCommand::{callerName} does not exist in config");
                    return false;
                }

                if (serviceKeyPair.HasValue)
                {

                    var jobServiceType = serviceKeyPair.HasValue ? serviceKeyPair.Value.Value : null;

                    LOG.Debug($"PluginCommand::Checking for allowed executers for caller - {callerName}.");

                    // A missing or empty allow-list rejects every executer for this caller.
                    if (jobServiceType.AllowedPluginCommandExecuters == null || (jobServiceType.AllowedPluginCommandExecuters.Count() == 0))
                    {
                        LOG.Error($"PluginCommand::No allowed executers found for caller - {callerName}");
                        return false;
                    }

                    if (!jobServiceType.AllowedPluginCommandExecuters.Contains(executerName))
                    {
                        LOG.Error($"PluginCommand::{executerName} is not allowed to be invoked for {callerName}");
                        return false;
                    }
                }
                else
                {
                    LOG.Error($"PluginCommand::{callerName} object not found in config");
                }

                LOG.Debug($"PluginCommand::{executerName} is allowed to exeucute for {callerName}");

                LOG.Debug($"PluginCommand::Checking if executer name - {executerName} exists in list of plugin command executers");

                // Even a permitted executer must be registered with EventOnJobServiceJob; an
                // unknown name returns false without running anything.
                bool executerExists = EventOnJobServiceJob.Instance.ContainsPluginCommandExecuter(executerName);

                LOG.Debug($"PluginCommand::Executer exists ? = {executerExists}");

                if (!executerExists)
                {
                    return false;
                }
                
                return EventOnJobServiceJob.Instance.ExecutePluginCommand(executerName, command, parameters);
            }
            catch (Exception exObj)
            {

                LOG.Error($"PluginCommand::Error in ExecutePluginCommand - {exObj.Message}");
            }
            return false;
        }
        #endregion

        #region DispatchJobNotification
        /// <summary>
        /// Retracts a job. When its row is NEW or INPROCESS, a CANCELED response is sent; once a
        /// row exists the IoT shadow is then deleted. With no row for jobId it returns before
        /// touching the shadow.
        /// </summary>
        private void DispatchJobNotification(string shadowName, string jobId)
        {
            lock (shadowName)
            {
                try
                {
                    LOG.Debug("DispatchJobNotification invoked for '" + shadowName + "', jobId - " + jobId);

                    var iotJobResponseTableEntry = JobServiceCachingBinManager.Instance?.GetIoTJobDesiredPayload(jobId);

                    if (iotJobResponseTableEntry == null)
                    {
                        LOG.Debug("No table data found for id - " + jobId);
                        return;
                    }

                    LOG.Debug("Table data found for id - " + jobId);

                    LOG.Debug($"JobStatus - {iotJobResponseTableEntry.JobStatus}");

                    bool responseStatus = false;

                    if (iotJobResponseTableEntry.JobStatus == IoTJobResponseStatus.NEW
                        || iotJobResponseTableEntry.JobStatus == IoTJobResponseStatus.INPROCESS)
                    {
                        LOG.Debug("Sending response to server for '" + shadowName + "' with ID " + jobId);
                        // SendResponseToServer also rewrites the row's status from the state it
                        // sends, so the row becomes CANCELED once the response file is queued.
                        responseStatus = SendResponseToServer(shadowName, jobId, IoTJobResponseStatus.CANCELED.ToString(), string.Empty);
                        LOG.Debug("Status for send response - " + responseStatus);
                    }

                    LOG.Debug("Deleting shadow from IOT. Shadow name - " + shadowName);

                    // The shadow is deleted even when the response above failed or was skipped;
                    // the result is only logged.
                    var deleteShadowStatus = IoTDeleteShadowManager.Instance.DeleteShadow(shadowName);
                    LOG.Debug("Delete Shadow status - " + deleteShadowStatus.ToString());
                }
                catch (Exception exObj)
                {
                    LOG.Error("Error in DispatchJobNotification - " + exObj.Message);
                }
            }
        }
        #endregion

        #region UnRegisterEvents
        /// <summary>
        /// Detaches the five handlers attached in RegisterEvents. The timers and the two actions
        /// given to the one-time job handler are left as they are.
        /// </summary>
        public bool UnRegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    EventOnJobServiceJob.Instance.DetachOnUploadFunc(this);
                    EventOnJobServiceJob.Instance.DetachOnCollectFunc(this);
                    EventOnJobServiceJob.Instance.DetachJobResponseFunc(this);
                    EventOnJobServiceJob.Instance.DetachOnCloudOperationFunc(this);
                    EventOnJobServiceJob.Instance.DetachPluginCommandRegisterFunc(this);
                    return true;
                }
                catch (Exception exObj)
                {
                    LOG.Warn(string.Format("Error encountered while un-registering events. Exception {0}", exObj));
                }
                return false;
            }
        }
        #endregion

        #region IDataUploadActionV2 Members

        /// <summary>
        /// Same as the legacy upload entry, but forwards the caller's job ID. RaiseEvents later
        /// uses that ID to find the job row and choose the upload channel.
        /// </summary>
        Delegate IDataUploadActionV2.Action
        {
            get
            {
                return new Func<string, string, Dictionary<string, IEnumerable<JObject>>, bool>((s, j, d) =>
                {
                    try
                    {
                        return OnUploadNotification(s, j, d);
                    }
                    catch (Exception exobj)
                    {
                        LOG.Warn("Error encountered in handling upload notification event. Exception :: " + exobj.Message);
                    }
                    return false;
                });
            }
        }

        #endregion

        #region ICloudOperationAction Members

        /// <summary>
        /// Exceptions from PerformCloudOperation are logged and reported as false.
        /// </summary>
        Delegate ICloudOperationAction.Action
        {
            get
            {
                return new Func<string, string, string, bool>((name, jobId, jsonContents) =>
                {
                    try
                    {
                        return PerformCloudOperation(name, jobId, jsonContents);
                    }
                    catch (Exception exobj)
                    {
                        LOG.Error($"Error in PerformCloudOperation for '{name}'. Exception :: {exobj.Message}");
                    }
                    return false;
                });
            }
        }

        #endregion

        #region PerformCloudOperation
        /// <summary>
        /// Runs a cloud operation once several checks pass: collection allowed, a non-empty name
        /// and job ID, a main provider from the orchestrator, and a non-empty auth token. It then
        /// passes the JSON content and token to the provider's ProcessAction. Any failed check
        /// returns false. name and jobId are only checked and logged; the provider never receives
        /// them.
        /// </summary>
        private bool PerformCloudOperation(string name, string jobId, string jsonContent)
        {
            try
            {
                LOG.Debug($"PerformCloudOperation invoked for '{name}', jobId - {jobId} with content - {jsonContent}");

                if ((!CanCollect()))
                {
                    LOG.Debug($"Can collect returned false for cloud operation..");
                    return false;
                }

                if (String.IsNullOrEmpty(name))
                {
                    LOG.Debug($"Empty name obtained for cloud operation..");
                    return false;
                }

                if (String.IsNullOrEmpty(jobId))
                {
                    LOG.Debug($"Empty jobId obtained for cloud operation..");
                    return false;
                }

                LOG.Debug($"Starting execution of cloud operation for '{name}' with ID {jobId}");

                var cloudOpsProvider = CloudOperationsOrchestrator.Instance.GetMainInstance();

                if (cloudOpsProvider == null)
                {
                    LOG.Error($"CloudOperationsProvider not found for '{name}'");
                    return false;
                }

                LOG.Debug($"Getting auth token to be used for cloud operations.");
                // The token is fetched on every call; an empty token stops the operation before
                // the provider is used.
                var authToken = AuthTokenHelper.GetAuthToken();

                if (String.IsNullOrEmpty(authToken))
                {
                    LOG.Debug($"Empty auth token obtained for cloud operation..");
                    return false;
                }

                // Need to perform typecast here in order to satisfy the requirements of the process action
                var cloudOpsManager = cloudOpsProvider as CloudOperationsManager;

                if (cloudOpsManager != null)
                {
                    // The provider's boolean result is returned as is. jsonContent is not checked
                    // here, so empty or null content reaches ProcessAction.
                    var response = cloudOpsManager.ProcessAction(jsonContent, authToken);

                    LOG.Debug($"Cloud operation action status for '{name}' with ID {jobId} - {response}");
                    return response;
                }

                LOG.Error($"CloudOperationsProvider is not of type CloudOperationsManager for '{name}'");
                return false;
            }
            catch (Exception exObj)
            {
                LOG.Error($"Error in PerformCloudOperation for '{name}'. Exception :: {exObj.Message}");
            }
            return false;
        }
        #endregion

        #region SendResponseToServer

        /// <summary>
        /// Reports a state and result for a job row. It builds a GenericAction payload with the
        /// row's service key and job type, writes it to a new JSON file under JsonFile and enqueues
        /// that file on the IoT upload queue. Afterwards it stores the reported state in the row.
        /// Returns true once the file is enqueued, even if the row update fails.
        /// </summary>
        private bool SendResponseToServer(string name, string id, string state, string result)
        {
            try
            {
                LOG.Warn("Send response invoked for job. Name - " + name + ". Id - " + id + ". State - " + state + ". Result - " + result);

                if (!CanCollect())
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(id))
                {
                    LOG.Debug("Empty id obtained for name - " + name);
                    return false;
                }

                // The row supplies the service key and job type for the response; without a row,
                // or with an empty service key, nothing is sent.
                var iotJobResponseTableEntry = JobServiceCachingBinManager.Instance?.GetIoTJobDesiredPayload(id);

                if (iotJobResponseTableEntry == null)
                {
                    LOG.Debug("No table data found for id - " + id);
                    return false;
                }

                var serviceKey = iotJobResponseTableEntry.JobServiceKey;

                if (string.IsNullOrWhiteSpace(serviceKey))
                {
                    LOG.Debug("Empty service key found for id - " + id);
                    return false;
                }

                JobServiceType jobServiceType = null;

                // The job type must map to a configured JobServiceType, whose ShouldCompress is
                // copied into the payload. A missing configuration or map yields null, which ??
                // true turns into a failed lookup, so the method returns false.
                if (!(_config.Value?.JobServiceType?.TryGetValue(iotJobResponseTableEntry.JobType, out jobServiceType)) ?? true)
                {
                    LOG.Debug($"No job service type found for '{name}'");
                    return false;
                }

                var payload = new PayloadGenericData()
                {
                    EventType = RequestType.ToString(),
                    Payload = string.Empty,
                    IoTPayloadType = IoTPayloadType.GenericAction,
                    JobId = id,
                    JobType = iotJobResponseTableEntry.JobType,
                    Result = result,
                    ServiceKey = serviceKey,
                    ShouldCompress = jobServiceType.ShouldCompress,
                    State = state
                };

                // Each response gets its own file named by a new GUID, so concurrent jobs do not
                // write into the same file.
                var uploadFile = new FileInfo(Path.Combine(this.ExecuterDataDir.FullName, "JsonFile", $"{Guid.NewGuid()}.json") ?? "");
                var linesWritten = FileSystemUtils.WriteLine(uploadFile, JsonConvert.SerializeObject(payload), false, true, true);
                if (!linesWritten)
                {
                    LOG.Warn($"Unable to save data in file '{uploadFile}'");
                    return false;
                }

                // Responses always go over IoT. A separate config object carries that channel, so
                // the shared cached config keeps the configured one.
                Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _ioTChannelConfig).Enqueue(uploadFile);

                #region Set data model status to PENDING once uploaded to sqs
                try
                {
                    // The state string is trimmed and parsed case-insensitively into the stored
                    // status. Text that does not parse is stored as ERROR. Example: " finished"
                    // becomes FINISHED, while a null or empty state becomes ERROR.
                    if (!IoTJobResponseStatus.TryParse((state ?? string.Empty).Trim(), true, out IoTJobResponseStatus dbJobStatus))
                    {
                        dbJobStatus = IoTJobResponseStatus.ERROR;
                    }

                    

                    var sqliteTable = typeof(IoTJobResponseTable).GetSqliteDataTableAttribute();

                    IoTJobResponseTable updateEvent = iotJobResponseTableEntry;
                    updateEvent.JobStatus = dbJobStatus;

                    var dataUpdateStatus = sqliteTable.UpdateEvents(updateEvent);

                    LOG.Warn($"Data updated for '{iotJobResponseTableEntry.JobId}' with status: {dataUpdateStatus}");
                }
                catch (Exception e)
                {
                    LOG?.Error(string.Format("A failure occurred while setting the status to {0}. Exception: {1}", "INPROGRESS", e));
                }

                #endregion

                return true;
            }
            catch (Exception exObj)
            {
                LOG.Warn("Error in SendResponseToServer for '" + name + "'. Exception :: " + exObj.Message);
            }
            return false;
        }

        #endregion

        #region OnUploadNotification
        /// <summary>
        /// Archives uploaded data for the retry timer instead of sending it. The sender, the job ID
        /// and the data are serialized into a new archive file in ArchiveDir, which
        /// InvokeTimerThread later passes to RaiseEvents. Returns false for null or empty data and
        /// otherwise the write status.
        /// </summary>
        private bool OnUploadNotification(string sender, string jobId, Dictionary<string, IEnumerable<JObject>> data)
        {
            lock (sender)
            {
                try
                {
                    if ((data?.Count ?? 0) <= 0)
                    {
                        LOG.Debug("No valid data recieved from sender '" + sender + "'.");
                        return false;
                    }

                    // A new GUID per call gives each archive its own file. The archive_ prefix and
                    // .dat extension match the pattern InvokeTimerThread scans for.
                    var archivedFile = new FileInfo(Path.Combine(this.ArchiveDir?.FullName, string.Format("archive_{0}.dat", Guid.NewGuid())));

                    if (!archivedFile.Directory.Exists)
                    {
                        archivedFile.Directory.Create();
                    }

                    // Keys are compared case-insensitively, so data classes that differ only in
                    // case collapse into one entry and the later one wins. For example, "Device"
                    // and "DEVICE" end up as a single key.
                    Dictionary<string, IEnumerable<JObject>> archiveData = new Dictionary<string, IEnumerable<JObject>>(StringComparer.OrdinalIgnoreCase);

                    foreach (var item in data)
                    {
                        try
                        {
                            // Each data class's objects pass through RemoveTokens with event_id,
                            // event_store_dt and event_update_dt. A class whose conversion throws
                            // is dropped from the archive without a log entry.
                            archiveData[item.Key] = item.Value.RemoveTokens("event_id", "event_store_dt", "event_update_dt");
                        }
                        catch(Exception)
                        { }
                    }

                    var archiveDataModel = new ArchiveDataModel
                    {
                        Sender = sender,
                        JobId = jobId,
                        Data = archiveData
                    };

                    var seializedData = JsonConvert.SerializeObject(archiveDataModel);
                    if (string.IsNullOrWhiteSpace(seializedData))
                    {
                        LOG.Debug("No valid serialized data found from sender '" + sender + "'.");
                        return false;
                    }

                    var writeLineStatus = FileSystemUtils.WriteLine(archivedFile, seializedData, false, true, this, false, true);

                    LOG.Debug(string.Format("Archived data model '{0}' saved successfully: {1}", archiveDataModel, writeLineStatus));

                    return writeLineStatus;
                }
                catch (Exception exObj)
                {
                    LOG.Warn(string.Format("Error in OnUploadNotification, sender '{0}'. Exception :: {1}", sender, exObj));
                }
                return false;
            }
        }
        #endregion

        #region IoT Notification

        /// <summary>
        /// Executes pending jobs. Each row in CANCELED, INPROCESS or NEW state that has a stored
        /// JobResponse is parsed for its job type and checked against the configuration and the
        /// registered external executers. It is then marked INPROCESS and run on its own background
        /// thread. A job that fails a check is logged and skipped, and the others continue.
        /// </summary>
        private void IoTJobNotification()
        {
            lock (_jobProcessingMutex)
            {
                try
                {
                    LOG.Debug("IoTJobNotification called...");

                    if (!CanCollect())
                    {
                        LOG.Debug("No Consent found..");
                        return;
                    }
                    //Process pending iot jobs
                    var dicjobs = new Dictionary<string, IoTJobResponseTable>(JobServiceCachingBinManager.Instance.GetIoTJobResponseDataBasedOnStatus(IoTJobResponseStatus.CANCELED,
                        IoTJobResponseStatus.INPROCESS, IoTJobResponseStatus.NEW) ?? new Dictionary<string, IoTJobResponseTable>(), StringComparer.OrdinalIgnoreCase);

                    LOG.Debug($"Count of jobs to be processed - {dicjobs?.Count()}");

                    Parallel.ForEach(dicjobs, (item) =>
                    {
                        try
                        {
                            // Rows without a stored job response are skipped without a log entry
                            // and keep their current state.
                            String jobServiceResponse = item.Value?.JobResponse;

                            if (string.IsNullOrWhiteSpace(jobServiceResponse))
                            {
                                return;
                            }

                            // The job type comes from the stored response JSON, not from the row's
                            // JobType column; an empty type is an error for this job only.
                            string jobTypeKey = JsonConvert.DeserializeObject<Desired>(jobServiceResponse)?.JobType;

                            if (string.IsNullOrWhiteSpace(jobTypeKey))
                            {
                                throw new Exception("service-key cannot be empty/null");
                            }

                            LOG.Debug($"Attempting to execute job '{jobTypeKey}' with ID {item.Value.JobId}");

                            // Jobs of one type run one after another, while jobs of different
                            // types can run in parallel under Parallel.ForEach. The job type is
                            // interned, so every payload of a type locks the same instance.
                            lock (string.Intern(jobTypeKey)) //This allows to have sequential execution of jobs of same type
                            {
                                LOG.Debug($"Starting execution of job '{jobTypeKey}' (ID: {item.Value.JobId})");

                                JobServiceType jobServiceType = null;

                                if (!(_config.Value?.JobServiceType?.TryGetValue(jobTypeKey, out jobServiceType) ?? false))
                                {
                                    throw new KeyNotFoundException(jobTypeKey + " JobServiceType not found in Config");
                                }

                                var executername = jobServiceType.ExecuterName;

                                // Before throwing for an unregistered executer, an ERROR response
                                // is sent only when consent is missing. When consent is present
                                // the job is only logged as failed, and its row keeps its state
                                // for a later pass.
                                if (!(EventOnJobServiceJob.Instance.ContainsExternalDLLSet(executername)))
                                {
                                    if (!AnalyticsShouldHelper.ShouldCollect(this, LOG))
                                    {
                                        LOG.Debug("Sending no consent response to IoT");
                                        SendResponseToServer(item.Value.ShadowName, item.Value.JobId.ToString(), IoTJobResponseStatus.ERROR.ToString(), "Consent not found for execution.");
                                    }

                                    throw new KeyNotFoundException(executername + " is not found in OnJobService external DLL(s)");
                                }

                                #region Set data model status to INPROCESS
                                // The row is marked INPROCESS before the executer starts; a
                                // failure here is logged at debug level and the job still runs.
                                try
                                {
                                    var sqliteTable = typeof(IoTJobResponseTable).GetSqliteDataTableAttribute();

                                    IoTJobResponseTable updateEvent = item.Value;
                                    updateEvent.JobStatus = IoTJobResponseStatus.INPROCESS;

                                    var dataUpdateStatus = sqliteTable.UpdateEvents(updateEvent);

                                    LOG.Debug($"Data updated for '{item.Key}' with status: {dataUpdateStatus}");
                                }
                                catch (Exception e)
                                {
                                    LOG?.Debug(string.Format("A failure occurred while setting the status to {0}. Exception: {1}", "INPROGRESS", e));
                                }

                                #endregion

                                // The executer receives the raw job response JSON. Its boolean
                                // result is only logged; this thread sends no response of its own.
                                var runningThread = new Thread(delegate ()
                                {
                                    try
                                    {
                                        bool status = (EventOnJobServiceJob.Instance.Process(executername, jobServiceResponse));

                                        LOG.Debug(string.Format("[{0}] Processing job-id '{1}' - Status: {2}", executername, item.Key, status));
                                    }
                                    catch (ThreadAbortException threadEx)
                                    {
                                        LOG.Warn("Thread aborted for job ID " + item.Key + ". Exception: " + threadEx.Message);
                                    }
                                });

                                runningThread.IsBackground = true;
                                // The thread is named after the row's EventId, and as a background
                                // thread it does not keep the process alive.
                                runningThread.Name = item.Value.EventId;
                                runningThread.Start();

                                // Join waits at most jobServiceType.Timeout. If the plugin has not
                                // returned by then, the thread is aborted and the job reported as
                                // an ERROR. This wait happens inside the lock on jobTypeKey, so the
                                // next job of the same type starts only after this one ends or is
                                // aborted.
                                if (!(runningThread.Join(jobServiceType.Timeout)))
                                {
                                    runningThread.Abort();
                                    SendResponseToServer(item.Value.ShadowName, item.Value.JobId, IoTJobResponseStatus.ERROR.ToString(), "Timed out");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LOG.Warn("Error occured while running thread for job ID " + item.Key + ". Exception: " + ex.Message);
                        }
                    });
                }
                catch (Exception exobj)
                {
                    LOG.Warn("An error occurred in IoTJobNotification. Exception: " + exobj.Message);
                }
            }
        }


        #endregion

        #region UploadData
        /// <summary>
        /// Queues data gathered for a partition key. The objects are written as one JSON array
        /// under data, and CreatePayload turns that file into upload files for the configured
        /// channel. Each created file gets its partition key recorded and is enqueued, and then the
        /// files CreatePayload lists for cleanup are deleted. Does nothing when collection is not
        /// allowed or there is no data.
        /// </summary>
        private void UploadDataToKinesis(string sender, PartitionKeyEnum pkValue, IEnumerable<JObject> dc)
        {
            try
            {
                if (!CanCollect())
                {
                    return;
                }

                // A null or empty sequence returns before any file is written.
                if ((dc?.Count() ?? 0) <= 0)
                {
                    return;
                }

                var dcDestFile = new FileInfo(Path.Combine(this.ExecuterDataDir.FullName, "data", $"{Guid.NewGuid()}.json") ?? "");
                var linesWritten = FileSystemUtils.WriteLine(dcDestFile, Newtonsoft.Json.JsonConvert.SerializeObject(dc), false, true, false);
                if (!linesWritten)
                {
                    LOG.Debug(string.Format("Unable to save data in file '{0}'", dcDestFile));
                    return; //Unable to write data
                }

                // The channel passed on is the service-wide _config.Value.ChannelType, not the job
                // type's channel that RaiseEvents used when it chose this method.
                if (!this.CreatePayload(new FileInfo[] { dcDestFile }.ToList(), _config.Value.ChannelType,
                    LOG, out List<FileInfo> dataFilesCreated, out List<FileInfo> dataFilesToBeClean))
                {
                    LOG.Debug("Unable to create payload fot '" + sender + "'");
                    return;
                }

                // For each created file the partition key is recorded first and the file is then
                // enqueued, both on the queue instance for the current configuration.
                foreach (var item in dataFilesCreated)
                {
                    LOG.Debug(string.Format("sending '{0}' to upload SQS", item));
                    Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _config.Value).UpdatePartitionKeyToBin(_config.Value.ChannelType, pkValue, item);
                    Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _config.Value).Enqueue(item);
                }

                if (dataFilesToBeClean != null)
                {
                    dataFilesToBeClean.DeleteFiles(LOG);
                }
            }
            catch (Exception exObj)
            {
                LOG.Warn("Error in UploadDataToKinesis for '" + sender + "'. Exception :: " + exObj.Message);
            }
        }
        /// <summary>
        /// Converts collected data into IoT payload files and queues them. When a jobId is given,
        /// the payload is wrapped as an incident payload, marked FINISHED with result "Success",
        /// and the table row, when there is one, is set to FINISHED. Without a jobId, only the
        /// generic data upload wrapper is applied.
        /// </summary>
        private void UploadDataToIoT(string sender, string jobId, JobServiceType jobServiceType, IEnumerable<JObject> dc)
        {
            try
            {
                if (!CanCollect())
                {
                    return;
                }

                if ((dc?.Count() ?? 0) <= 0)
                {
                    return;
                }

                // The objects are written as one JSON array under data and converted by
                // CreatePayload for the IoT channel, whatever channel the service configuration
                // names.
                var dcDestFile = new FileInfo(Path.Combine(this.ExecuterDataDir.FullName, "data", $"{Guid.NewGuid()}.json") ?? "");
                var linesWritten = FileSystemUtils.WriteLine(dcDestFile, Newtonsoft.Json.JsonConvert.SerializeObject(dc), false, true, false);
                if (!linesWritten)
                {
                    LOG.Debug(string.Format("Unable to save data in file '{0}'", dcDestFile));
                    return; //Unable to write data
                }

                if (!this.CreatePayload(new FileInfo[] { dcDestFile }.ToList(), DataUploadChannelType.IoT,
                    LOG, out List<FileInfo> dataFilesCreated, out List<FileInfo> dataFilesToBeClean))
                {
                    LOG.Debug("Unable to create payload fot '" + sender + "'");
                    return;
                }


                // A missing row is only logged here. The non-empty jobId branch below then sends
                // the data with an empty service key and has no row to update.
                var iotJobResponseTableEntry = JobServiceCachingBinManager.Instance?.GetIoTJobDesiredPayload(jobId);

                if (iotJobResponseTableEntry == null)
                {
                    LOG.Debug("No table data found for id - " + jobId);
                }

                //In case of NONE (ONJOB_{serviceKey}), assigning empty string 
                var jobType = iotJobResponseTableEntry?.JobType ?? string.Empty;

                foreach (var item in dataFilesCreated)
                {
                    // Wrapper for a plain data upload. It has the fixed service key
                    // onDemandDataUpload_1.0 and the NewDataUpload type. ShouldCompress comes from
                    // jobServiceType when one is given, otherwise from the service configuration.
                    var payload = new PayloadGenericData()
                    {
                        EventType = RequestType.ToString(),
                        Payload = string.Empty,
                        IoTPayloadType = IoTPayloadType.NewDataUpload,
                        JobId = jobId,
                        JobType = jobType,
                        ServiceKey = "onDemandDataUpload_1.0",
                        ShouldCompress = jobServiceType?.ShouldCompress ?? _config.Value.ShouldCompress,
                        State = string.Empty,
                        Result = string.Empty
                    };

                    if (string.IsNullOrEmpty(jobId))
                    {
                        this.UpdateIoTFormatToGenericPayload(item, payload, LOG);
                    }
                    else
                    {
                        // With a job ID the file gets three layers. First the NewDataUpload
                        // wrapper above is applied. Then the file is read back and wrapped by
                        // PrepareIncidentPayload. Finally that result becomes the Payload of a
                        // GenericAction wrapper carrying the row's service key and job type, the
                        // FINISHED state and the result Success.
                        this.UpdateIoTFormatToGenericPayload(item, payload, LOG);

                        var payloadPrep = new PayloadPreparationForIoT();
                        var jsonPayload = FileSystemUtils.ReadLineWithPermission(item, true, true);
                        var outerPayload = payloadPrep.PrepareIncidentPayload(jsonPayload);
                        var writeStatus = FileSystemUtils.WriteLine(item, outerPayload, false, true, false);
                        LOG.Debug($"Inner payload write status - {writeStatus}");

                        var pkPayloadForIoT = new PayloadGenericData()
                        {
                            EventType = RequestType.ToString(),
                            Payload = outerPayload,
                            IoTPayloadType = IoTPayloadType.GenericAction,
                            JobId = jobId,
                            JobType = iotJobResponseTableEntry?.JobType ?? string.Empty,
                            ServiceKey = iotJobResponseTableEntry?.JobServiceKey ?? string.Empty,
                            ShouldCompress = jobServiceType.ShouldCompress,
                            State = IoTJobResponseStatus.FINISHED.ToString(),
                            Result = "Success"
                        };

                        this.UpdateIoTFormatToGenericPayload(item, pkPayloadForIoT, LOG);

                        LOG.Debug("Update job status to FINISHED in IoTJobResponseTable");
                        #region Set job data model status to FINISHED after uploaded to sqs in case of pull data
                        // The row is marked FINISHED as soon as the file is prepared, before it is
                        // enqueued below; without a row this step is skipped.
                        var sqliteTable = typeof(IoTJobResponseTable).GetSqliteDataTableAttribute();

                        IoTJobResponseTable updateEvent = iotJobResponseTableEntry;
                        if (updateEvent != null)
                        {
                            updateEvent.JobStatus = IoTJobResponseStatus.FINISHED;

                            var dataUpdateStatus = sqliteTable.UpdateEvents(updateEvent);

                            LOG.Debug($"Data updated for '{iotJobResponseTableEntry.JobId}' with status: {dataUpdateStatus}");
                        }

                        #endregion
                    }

                    LOG.Debug(string.Format("sending '{0}' to upload SQS", item));
                    // The IoT payload goes to the IoT queue, whatever channel the service is configured with.
                    Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _ioTChannelConfig).Enqueue(item);

                }

                // Cleanup runs after every created file has been enqueued; an exception earlier in
                // the loop skips it.
                if (dataFilesToBeClean != null)
                {
                    dataFilesToBeClean.DeleteFiles(LOG);
                }
            }
            catch (Exception exObj)
            {
                LOG.Warn("Error in UploadDataToIoT for '" + sender + "'. Exception :: " + exObj.Message);
            }
        }

        #endregion

        #region IFileInfoRaiseEvents Members

        /// <summary>
        /// Replays one archive file on a background Task. It reads and deserializes the file and
        /// converts each data class with a usable key into JObjects. It picks the channel from the
        /// job type of the archived job ID, hands the objects to UploadDataToKinesis or
        /// UploadDataToIoT, and deletes the file. An exception is logged and leaves the file in
        /// place for the next timer pass.
        /// </summary>
        public void RaiseEvents(FileInfo fileInfo)
        {
            Task.Run(() =>
            {
                try
                {
                    fileInfo?.Refresh();
                    if (!(fileInfo?.Exists ?? false))
                    {
                        return;
                    }

                    // An empty or unreadable file, or one that deserializes to null, returns here
                    // without being deleted.
                    string line = FileSystemUtils.ReadLineWithPermission(fileInfo, true, true);
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        return;
                    }

                    var archivedData = JsonConvert.DeserializeObject<ArchiveDataModel>(line);
                    if (archivedData == null)
                    {
                        return;
                    }

                    var sender = archivedData.Sender;
                    var data = archivedData.Data;
                    var dataJobjectList = new List<JObject>();

                    foreach (var dataClassEntry in data ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<JObject>>>())
                    {
                        try
                        {
                            string possibleDataClassKey = dataClassEntry.Key;

                            // A key that is not a valid data class key is mapped through the
                            // retention configuration. If the mapped key is still invalid, that
                            // class is not uploaded, and the file is still deleted below.
                            if (!(dataClassEntry.Key.IsValidDataClassKey()))
                            {
                                DataTablesRetentionConfigManager.Instance.TryGetDataClassKey(dataClassEntry.Key, ref possibleDataClassKey);

                                if ((!(possibleDataClassKey.IsValidDataClassKey())))
                                {
                                    continue;
                                }
                            }

                            // A new serializer per data class drops null values and uses the given
                            // contract resolver for the conversion below, which keys the objects
                            // by the possibly remapped data class key.
                            var jsonSerializer = new JsonSerializer
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                ContractResolver = new DatabasePorpsJsonPropertySerializedResolver()
                            };

                            var jObjectDc = dataClassEntry.Value.ConvertToJobjectsWithDataClassAsKey(possibleDataClassKey, jsonSerializer);

                            if ((jObjectDc?.Count() ?? 0) <= 0)
                            {
                                continue;
                            }

                            dataJobjectList.AddRange(jObjectDc);

                        }
                        catch (Exception exObject)
                        {
                            LOG.Warn(string.Format("Error occurred while processing file '{0}'. Exception: {1}", fileInfo, exObject.Message));
                        }
                    }

                    // The archived job ID selects the job row; the row's JobType then selects the
                    // JobServiceType whose channel decides where the data goes.
                    var iotJobResponseTableEntry = JobServiceCachingBinManager.Instance?.GetIoTJobDesiredPayload(archivedData.JobId);

                    //In case of NONE (ONJOB_{serviceKey}), assigning empty string 
                    var jobType = iotJobResponseTableEntry?.JobType ?? string.Empty;

                    JobServiceType jobServiceType = null;

                    // Example: an archive from the legacy upload entry has an empty job ID; when
                    // that yields no configured type, jobType is empty, the lookup fails and the
                    // service-wide channel decides.
                    if (!(_config.Value?.JobServiceType?.TryGetValue(jobType, out jobServiceType) ?? false))
                    {
                        LOG.Debug("No job service type found for '" + jobType + "'");
                        //To avoid null reference exception, assigning it to empty since Capacity will be using only ChannelType in that Case.  
                        jobServiceType = new JobServiceType()
                        {
                            ChannelType = _config.Value.ChannelType,
                            ShouldCompress = _config.Value.ShouldCompress
                        };
                    }

                    // Kinesis data is sent with the fingerprintId partition key and without the
                    // job ID; IoT data keeps the job ID so UploadDataToIoT can report the job as
                    // FINISHED.
                    if (jobServiceType.ChannelType == DataUploadChannelType.Kinesis)
                    {
                        UploadDataToKinesis(sender, PartitionKeyEnum.fingerprintId, dataJobjectList);
                    }
                    else if (jobServiceType.ChannelType == DataUploadChannelType.IoT)
                    {
                        UploadDataToIoT(sender, archivedData.JobId, jobServiceType, dataJobjectList);
                    }
                    else
                    {
                        // An unsupported channel throws into the catch below, so the file is not
                        // deleted and is tried again on the next pass.
                        throw new NotSupportedException($"{jobServiceType.ChannelType} is not Implemented");
                    }

                    // The file is deleted once the upload method returns. Both upload methods
                    // catch their own errors and return early when collection is not allowed, so
                    // the archive is removed in those cases too.
                    fileInfo?.DeleteFile();
                }
                catch (Exception exObj)
                {
                    LOG.Warn(string.Format("Error occurred while raising events for file '{0}'. Exception: {1}", fileInfo, exObj.Message));
                }
            });
        }

        #endregion

    }


}
