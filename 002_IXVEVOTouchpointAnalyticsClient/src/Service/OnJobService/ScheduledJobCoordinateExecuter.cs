/*
 * Coordinates scheduled cloud jobs between the cloud operations layer, the job-service plugins and
 * the upload queue. RegisterEvents hands the orchestrator and the event job service delegates for
 * auth tokens, forwarding jobs, sending responses and deleting shadows. An incoming job payload is
 * matched by its job type to an executer named in the config and run on its own thread with a
 * timeout. Plugin responses are written as JSON files and enqueued for upload, and a timer
 * periodically retries uploads. Every path is gated by CanCollect, and the static config is lazily
 * loaded and replaced when the provider config publisher notifies.
 */
using Newtonsoft.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using System;
using System.Threading.Tasks;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseJobServices;
using IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnJobService
{
    /// <summary>
    /// Built only through Instance, because the constructor is private; each interface it
    /// implements is served by members of this class.
    /// </summary>
    public class ScheduledJobCoordinateExecuter : IOnRequestDataCollection, IScheduledJobCloudOpsAction,
                                                    ISubscriber<ProviderConfigResolverPublisher>,
                                                    IScheduledJobPluginAction, ITechpulseData, IAnalyticsConsentHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ScheduledJobCoordinateExecuter));
        /// <summary>
        /// Serializes singleton creation, RegisterEvents, UnRegisterEvents, Notified and the retry
        /// timer callback, so none of them run at the same time.
        /// </summary>
        private static readonly object _opsMutex = new object();
        /// <summary>
        /// Config is built on the first read of Value; Notified swaps in a refreshed LazyFunc, so
        /// any read after that sees the new config.
        /// </summary>
        private static LazyFunc<OnJobServiceConfig> _config = new LazyFunc<OnJobServiceConfig>(() =>
        {
            return OnJobServiceConfig.RefreshConfiguration();
        });
      
        /// <summary>
        /// Created stopped in the constructor; started by RegisterEvents and Notified, and paused
        /// by InvokeTimerThread while a retry runs.
        /// </summary>
        private readonly TimerActionUtils _retryFileUploadTimer;
        /// <summary>
        /// Serializes IoTJobNotification so only one IoT payload at a time is handed to the
        /// scheduler manager.
        /// </summary>
        private static readonly object _jobProcessingMutex = new object();
        
        private static ScheduledJobCoordinateExecuter _instance = null;
        public string Name
        {
            get
            {
                return "ScheduledJobCoordinateExecuter";
            }
        }

        public string ReceiverName
        {
            get
            {
                return "OnJobCoordinateExecuter";
            }
        }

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
               return OnRequestTypeEnum.SCHEDULED_JOBS;
            }
        }

       
        /// <summary>
        /// Double-checked creation: the outer null check skips the lock once the instance exists,
        /// and the inner check stops two threads that both saw null from each building an instance.
        /// </summary>
        public static ScheduledJobCoordinateExecuter Instance
        {

            get
            {
                if (_instance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new ScheduledJobCoordinateExecuter();
                        }
                    }
                }
                return _instance;
            }
        }

        public Delegate GetAuthTokenAction
        {
            get
            {
                // A new delegate is built on each read, and the token is fetched when the delegate
                // is invoked, not when the property is read.
                return new Func<string>(() =>
                {
                    return AuthTokenHelper.GetAuthToken();
                });
            }
        }

        public Delegate ForwardScehduleJobToPluginAction
        {
            get
            {
                // Returns to the invoker at once, because ForwardResponseToPlugin queues the real
                // work on Task.Run.
                return new Action<string>((jobPayload) =>
                {
                    LOG.Warn("ForwardScehduleJobToPluginAction invoked. payload - " + jobPayload);
                    ForwardResponseToPlugin(jobPayload);
                });
            }
        }

        public Delegate SendResponseAction
        {
            get
            {
                // The bool from SendResponseToServer is only logged; whoever invokes this delegate
                // gets no result back.
                return new Action<string>((jobResponse) =>
                {
                    LOG.Warn("SendResponseAction invoked. payload - " + jobResponse);
                    bool status = SendResponseToServer(jobResponse);
                    LOG.Warn(string.Format("Send response status - {0}", status));
                });
            }
        }
        public Delegate SendPluginResponseAction
        {
            get
            {
                // Arguments are passed to GenerateJobResponse in the same order they arrive: name,
                // id, state, result, jobType.
                return new Action<string, string, string, string, string>((name, id, state, result, jobType) =>
                {
                    LOG.Warn("SendPluginResponseAction invoked. Name - " + name + ", Id - " + id + ", State - " + state +
                                ", result - " + result + ", JobType - " + jobType);
                    SendPluginResponse(name, id, state, result, jobType);
                });
            }
        }

        public Delegate DeleteShadowAction
        {
            get
            {
                return new Action<string, string>((jobId, jobType) =>
                {
                    LOG.Warn("DeleteShadowAction invoked. jobId - " + jobId + ". jobType - " + jobType);
                    DeleteScheduledAction(jobId, jobType);
                });
            }
        }

        /// <summary>
        /// Fetches the scheduler manager on each call; if the orchestrator returns null or another
        /// type, the "as" cast yields null and the method logs and returns. Exceptions are logged
        /// and not rethrown.
        /// </summary>
        private void DeleteScheduledAction(string jobId, string jobType)
        {
            try
            {
                // get scehduler manager
                CloudOperationsJobSchedulerManager? schedulerManager = CloudOperationsOrchestrator.Instance.GetInstanceForScheduleJobs() as CloudOperationsJobSchedulerManager;
                if(schedulerManager == null)
                {
                    LOG.Error("Job scehdeler manager object not found");
                    return;
                }
                schedulerManager.DeleteScheduledJob(jobId, jobType);
            }
            catch (Exception ex)
            {
                LOG.Error("Error in DeleteScheduledAction - " + ex.Message);
            }
        }


        /// <summary>
        /// Same lookup and failure handling as DeleteScheduledAction, but asks the scheduler
        /// manager to generate a job response instead.
        /// </summary>
        private void SendPluginResponse(string name, string id, string state, string result, string jobType)
        {
            try
            {
                // get scehduler manager
                CloudOperationsJobSchedulerManager? schedulerManager = CloudOperationsOrchestrator.Instance.GetInstanceForScheduleJobs() as CloudOperationsJobSchedulerManager;
                if(schedulerManager == null)
                {
                    LOG.Error("Job scehdeler manager object not found");
                    return;
                }
                schedulerManager.GenerateJobResponse(name, id, state, result, jobType);
            }
            catch (Exception ex)
            {
                LOG.Error("Error in SendPluginResponse - " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a pool task. It checks consent and the payload, reads the job type as the
        /// service key, and looks up the executer in config. The job then runs on a dedicated
        /// thread while holding a per-type lock. Any failure ends only in a log entry.
        /// </summary>
        private void ForwardResponseToPlugin(string jobPayload)
        {
            Task.Run(() =>
            {
                try
                {
                    LOG.Debug("ForwardResponseToPlugin called...");

                    if (!CanCollect())
                    {
                        LOG.Debug("No Consent found..");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(jobPayload))
                    {
                        LOG.Error("JobPayload is null or empty. Returning");
                        return;
                    }

                    // Parse the JSON string into local model.
                    Desired? desired = JsonConvert.DeserializeObject<Desired>(jobPayload);

                    // A payload of JSON "null" deserializes to a null Desired, which gives a null
                    // key here and returns below.
                    string? ServiceKey = desired?.JobType;
                    if (string.IsNullOrWhiteSpace(ServiceKey))
                    {
                        LOG.Error("service-key cannot be empty/null");
                        return;
                    }

                    LOG.Debug(string.Format("Attempting to execute job '{0}' with ID {1}", ServiceKey, desired.Id));


                    // The key string is interned, so jobs of the same type lock the same object
                    // and run one after another, even though each payload parses its own string.
                    lock (string.Intern(ServiceKey))
                    {
                        LOG.Debug(string.Format("Starting execution of job '{0}' (ID: {1})", ServiceKey, desired.Id));

                        JobServiceType jobServiceType = null;
                        // The "!= true" test returns when the config is null, its JobServiceType
                        // dictionary is null, or the key is absent; e.g. a key "X" missing from
                        // the dictionary makes TryGetValue false and the method returns.
                        if (_config.Value?.JobServiceType?.TryGetValue(ServiceKey, out jobServiceType) != true)
                        {
                            LOG.Debug("No valid executer found for JobType in config - " + ServiceKey);
                            return;
                        }

                        string? executerName = jobServiceType.ExecuterName;
                        // A missing executer is only logged; execution goes on and Process is
                        // still called with that name.
                        if (!EventOnJobServiceJob.Instance.ContainsExternalDLLSet(executerName))
                        {
                            LOG.Error(executerName + " is not found in OnJobService external DLL(s)");
                        }

                        // The job body runs on its own thread so the waiting caller can enforce a
                        // timeout; only ThreadAbortException is caught inside it.
                        Thread jobThread = new Thread(() =>
                        {
                            try
                            {
                                bool status = EventOnJobServiceJob.Instance.Process(executerName, jobPayload);
                                LOG.Debug($"[{executerName}] Processing job-id '{desired.Id}' - Status: {status}");
                            }
                            catch (ThreadAbortException taex)
                            {
                                LOG.Warn($"Thread aborted for job ID {desired.Id}. Exception: {taex.Message}");
                            }
                        });

                        // A background thread does not keep the process alive at shutdown.
                        jobThread.IsBackground = true;
                        // The thread name joins key and id with no separator; e.g. key "Scan" and
                        // Id 42 give "Scan42".
                        jobThread.Name = ServiceKey + desired.Id.ToString();
                        jobThread.Start();

                        // The per-type lock is still held during this wait, so the next job of the
                        // same type starts only after this one finishes or its timeout passes and
                        // Abort is requested.
                        if (!jobThread.Join(jobServiceType.Timeout))
                        {
                            jobThread.Abort();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Nothing observes the Task, so this catch is the only place a failure from
                    // parsing, lookup or thread start is reported.
                    LOG.Warn("An error occurred in IoTJobNotification. Exception: " + ex.Message);
                }
            });
        }

        // Recieved response from plugin...need to send to IMS on AWS
        private bool SendResponseToServer(string responsePayload)
        {
            // Returns true only when the response file is written and handed to the upload queue;
            // false for no consent, a null model, a failed write or any exception.
            try
            {
                LOG.Debug("Send response invoked for job. Payload - " + responsePayload);

                if (!CanCollect())
                {
                    LOG.Error("job service nt supported on device.");
                    return false;
                }

                //Parse data structure from client
                JobResponseModel jobResponseModel = JsonConvert.DeserializeObject<JobResponseModel>(responsePayload)!;
                // The "!" only silences the nullable warning; a payload of JSON "null" still
                // yields null, so this check is needed. Malformed JSON throws and ends in the
                // catch below.
                if (jobResponseModel == null)
                {
                    LOG.Debug("Invalid structure for job response");
                    return false;
                }

                LOG.Debug("Valid job structure found for job id - " + jobResponseModel!.JobId);

                // Create json file
                PayloadGenericData result = new PayloadGenericData()
                {
                    EventType = this.RequestType.ToString(),
                    Payload = jobResponseModel.Payload,
                    IoTPayloadType = IoTPayloadType.SCHEDULED_JOB_RESPONSE,
                    JobId = jobResponseModel.JobId,
                    JobType = jobResponseModel.JobType,
                    Result = jobResponseModel.Result,
                    ServiceKey = jobResponseModel.ServiceKey,
                    ShouldCompress = false,
                    State = jobResponseModel.State
                };

                // The path is ExecuterDataDir/JsonFile/<new GUID>.json; a fresh GUID per response
                // keeps concurrent responses from overwriting each other's files.
                FileInfo fileInfo = new FileInfo($"{System.IO.Path.Combine(this.ExecuterDataDir.FullName, "JsonFile", $"{Guid.NewGuid()}.json")}");
                if (!FileSystemUtils.WriteLine(fileInfo, JsonConvert.SerializeObject(result), false, true, true))
                {
                    LOG.Debug($"Unable to save data in file '{fileInfo}'");
                    return false;
                }

                var config = _config.Value;
                // This writes the channel type onto the shared config object itself, so every
                // later reader of _config.Value sees IoT too.
                config.ChannelType = DataUploadChannelType.IoT;
                // Enqueue's outcome is not checked, so a true result means the file was queued,
                // not that it was uploaded.
                IXVEVO.TouchpointAnalyticsClient.Service.OnRequest.AbsDataUploadSQS.GetInstance(this, config).Enqueue(fileInfo);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception in parsing, writing or enqueueing turns into a false result here.
                LOG.Warn("Error in SendResponseToServer. Exception :: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reading _config.Value here forces the config to load on the first Instance access, and a
        /// failure there propagates out of Instance. The timer is only created; RegisterEvents or
        /// Notified start it.
        /// </summary>
        private ScheduledJobCoordinateExecuter()
        {
            this._retryFileUploadTimer = new TimerActionUtils(TimeSpan.FromMinutes(5), _config.Value.RetryUploadFilesTimespan, () =>
            {
                InvokeTimerThread();
            }
            );
        }
        /// <summary>
        /// Stops the timer while a retry runs so a slow upload cannot overlap the next tick. The
        /// finally block restarts it even when consent fails, so consent is checked again on each
        /// tick.
        /// </summary>
        private void InvokeTimerThread()
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG.Debug("Timer Thread for file upload retry invoked");
                    this._retryFileUploadTimer?.Stop();

                    if (!CanCollect())
                    {
                        LOG.Error("job service nt supported on device.");
                        return;
                    }

                    IXVEVO.TouchpointAnalyticsClient.Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _config.Value).UploadRetry();
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in InvokeTimerThread. Exception :: " + ex.Message);
                }
                finally
                {
                    this._retryFileUploadTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Three checks run in order: consent, deployer, then the config's own rule for the tenant;
        /// the first to fail returns false. A null tenant id is passed as an empty string, and any
        /// exception also gives false.
        /// </summary>
        public bool CanCollect()
        {
            try
            {
                if (!AnalyticsShouldHelper.ShouldCollect(this, LOG))
                {
                    LOG.Info("Has no valid consent");
                    return false;
                }

                if(!TechpulseDataExtension.CheckDeployerIsTPM(this, LOG))
                {
                    LOG?.Info($"Deployer is not TPM");
                    return false;
                }

                if (!_config.Value.CanCollect(TechpulseDataExtension.GetTenantID(this, LOG) ?? string.Empty, LOG))
                {
                    return false;
                }


                LOG.Debug($"Has valid consent.");
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error in CanCollect. Exception :: {ex}");
            }
            return false;

        }
        /// <summary>
        /// Refresh runs only when the config was already loaded. The following Value read forces a
        /// load either way, so a config error lands in the catch and is reported through OnError,
        /// but only when the publisher also implements IPublisherV2. When collection is not
        /// allowed, the timer is stopped and OnCompleted is not called.
        /// </summary>
        public void Notified(IPublisher<ProviderConfigResolverPublisher>? publisher)
        {
            lock (_opsMutex)
            {
                IPublisherV2<ProviderConfigResolverPublisher>? objV2Publisher = null;
                try
                {
                    objV2Publisher = publisher as IPublisherV2<ProviderConfigResolverPublisher>;

                    if (_config.IsValueCreated)
                    {
                        _config = _config.Refresh();
                    }
                    _ = _config.Value;

                    if (!CanCollect())
                    {
                        _retryFileUploadTimer?.Stop();
                        return;
                    }

                    _retryFileUploadTimer?.Start();

                    publisher?.OnCompleted(this);
                }
                catch (Exception ex)
                {
                    objV2Publisher?.OnError(this, ex);
                }
            }
        }

        public void AttachToProviderConfigResolverPublisher()
        {
            try
            {
                // Registers as a subscriber whose notification runs before the publisher's
                // ordinary notify; a failure here is only logged.
                ProviderConfigResolverPublisher.Instance.AttachSubscriberRunBeforeNotify(this);
                LOG.Debug("Successfully able to Attach " + this.Name + " ProviderConfigResolverPublisher");
            }
            catch (Exception ex)
            {
                LOG.Warn("Error in AttachToProviderConfigResolverPublisher. Exception :: " + ex.Message);
            }
        }

        // Register to events to handle schedule jobs
        public bool RegisterEvents()
        {
            // All handlers are attached before the consent check, so they stay attached even when
            // this returns false. With consent, one retry upload starts at once on a pool task and
            // the timer takes over after that. Returns true only in that case.
            lock (_opsMutex)
            {
                try
                {
                    // Attach Cloud ops event
                    CloudOperationsOrchestrator.Instance.CloudOperationsActions.AttachGetAuthTokenAction(this.GetAuthTokenAction);
                    CloudOperationsOrchestrator.Instance.CloudOperationsActions.AttachSendResponseAction(this.SendResponseAction);
                    CloudOperationsOrchestrator.Instance.CloudOperationsActions.AttachForwardScehduleJobToPluginAction(this.ForwardScehduleJobToPluginAction);

                    // Attach Event on job service
                    EventOnJobServiceJob.Instance.AttachScheduleJobDeleteShadowFunc(this);
                    EventOnJobServiceJob.Instance.AttachScheduleJobResponseFunc(this);

                    // attach IoT notification
                    OnJobServiceFactory.Instance.ScheduledJobHandler.RegisterIoTJobNotificationAction(new Action<string>((jobPayload) =>
                    {
                        // Each IoT job notification goes through IoTJobNotification, which
                        // serializes them on _jobProcessingMutex.
                        IoTJobNotification(jobPayload);
                    }));

                    if (!CanCollect())
                    {
                        return false;
                    }

                    Task.Run(() =>
                    {
                        try
                        {
                            LOG.Debug("Start uploading retry file(s).");
                            // Runs off the registering thread, so RegisterEvents returns without
                            // waiting for the retry upload to finish.
                            IXVEVO.TouchpointAnalyticsClient.Service.OnRequest.AbsDataUploadSQS.GetInstance(this, _config.Value).UploadRetry();
                        }
                        catch (Exception ex)
                        {
                            LOG.Warn("Error while invoking UploadRetry. Exception :: " + ex.Message);
                        }
                    }
                    );
                    _retryFileUploadTimer?.Start();

                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error encountered while registering events. Exception " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Detaches the orchestrator actions and both event job service functions; returns false if
        /// any of these throws.
        /// </summary>
        public bool UnRegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    CloudOperationsOrchestrator.Instance.CloudOperationsActions.DetachActions();
                    EventOnJobServiceJob.Instance.DetachScheduleJobDeleteShadowFunc(this);
                    EventOnJobServiceJob.Instance.DetachScheduleJobResponseFunc(this);
                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Warn(string.Format("Error encountered while un-registering events. Exception {0}", ex));
                }
                return false;
            }
        }

        /// <summary>
        /// Hands the raw payload to the scheduler manager's ProcessJob under _jobProcessingMutex,
        /// with the same null-manager handling as the other scheduler-manager calls.
        /// </summary>
        private void IoTJobNotification(string jobPayload)
        {
            lock (_jobProcessingMutex)
            {
                try
                {
                    LOG.Debug("Called IoTJobNotification - " + jobPayload);

                    // get scehduler manager
                    CloudOperationsJobSchedulerManager? schedulerManager = CloudOperationsOrchestrator.Instance.GetInstanceForScheduleJobs() as CloudOperationsJobSchedulerManager;
                    if (schedulerManager == null)
                    {
                        LOG.Error("Job scehdeler manager object not found");
                        return;
                    }
                    schedulerManager.ProcessJob(jobPayload);
                }
                catch (Exception ex)
                {
                    LOG.Error("Error in IoTJobNotification - " + ex.Message);
                }
            }
        }
    }
}
