/*
 * Runs a set of loaded service providers as background polling tasks, each started and stopped by
 * outside notifications. Load fills the provider list. Start builds one unstarted task per
 * DataClassKey in a shared concurrent dictionary. Notified is called by the config resolver
 * publisher and starts, restarts or closes each task, depending on whether the resolver lets that
 * provider collect data. Each task runs RunServiceModule, which calls the provider's
 * ServiceModule.Run at the configured sample frequency until its cancellation token fires; it
 * marks the entry RUNNING and later OFFLINE. Load, Start and Notified take the synchronization
 * handler in turn, and Stop closes the modules and cancels every token.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Extension.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.PeriodicMonitorGp.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Synchronization.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    /// <summary>
    /// List of service comming from ProviderLoaders.
    /// </summary>
    internal class ServiceProvidersOrchestrator : ISubscriber<ProviderConfigResolverPublisher>, IServiceMonitorOrchestrator
    {
        
        /// <summary>
        /// Wait limit used by Load and Start when acquiring the synchronization handler; Notified
        /// uses its own 10-second limit.
        /// </summary>
        private readonly TimeSpan _defaultMutexTimespan = TimeSpan.FromSeconds( 5 );

        /// <summary>
        /// Application common log wrapper.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger( typeof( ServiceProvidersOrchestrator ) );

        /// <summary>
        /// Event log wrapper to be used for WindowsEventLog.
        /// </summary>
        private static readonly IEventLog _loggingWrapper = EventLogManager.GetEventLogWrapper( typeof( ServiceProvidersOrchestrator ) );

        /// <summary>
        /// List of providers.
        /// </summary>
        private List<Provider> _providers;

        /// <summary>
        /// Provider loader to load all available service providers.
        /// </summary>
        private readonly ServiceProvidersLoader _providersLoader;

        /// <summary>
        /// Service Started flag
        /// </summary>
        private bool m_isStarted;

        /// <summary>
        /// List of task.
        /// </summary>
        private ConcurrentDictionary<String, LazyFunc<PeriodicMonitorGpProviderTask>> _taskKeyValues;

        /// <summary>
        /// Saynchronization handler.
        /// </summary>
        private readonly SynchronizationHandler _monitor;
        
        /// <summary>
        /// Name of class.
        /// </summary>
        public string Name => typeof( ServiceProvidersOrchestrator ).Name;

        /// <summary>
        /// Create a providers loader.
        /// </summary>
        public ServiceProvidersOrchestrator()
        {
            // Shared by Start, which adds the entries; by Notified, which starts, replaces or
            // cancels them; by Stop; and by RunServiceModule, which looks up its own entry by
            // DataClassKey.
            _taskKeyValues = new ConcurrentDictionary<String, LazyFunc<PeriodicMonitorGpProviderTask>>();
            _providersLoader = new ServiceProvidersLoader();
            // The handler is given this orchestrator; Load, Start and Notified acquire it and
            // release it in their finally blocks.
            _monitor = new SynchronizationHandler( this );
        }

        /// <summary>
        /// Load all registered service provider on Providers folder.
        /// Generate exception in event viewer if a provider doesn't impleent IServiceProvider
        /// or IProvider.
        /// </summary>
        /// <returns>
        /// True if all required files was loaded.
        /// </returns>
        public bool Load()
        {
            // Returns false, without throwing, when no providers are found or loading fails, so
            // callers should check the result before calling Start.
            try
            {

                // Acquired before the list is replaced, so a concurrent Start or Notified never
                // sees a list that is half reassigned.
                _monitor.MonitorAcquire( _defaultMutexTimespan );

                //Load all providers
                _providers = _providersLoader.LoadProviders();

                LOG.InfoFormat( "Loaded {0} service provider", _providers.Count );

                // check witch module loaded is a service provider
                if ( _providers.Count == 0 )
                {
                    // An empty provider list is reported both to the log and as a Windows event
                    // warning before Load returns false.
                    String message = "No provider has a service component";
                    LOG.Info( message );
                    _loggingWrapper.LogWindowsEventWarning( message, WindowsEventCodes.ProviderOrchestratorModuleLoadWarning );
                    return false;
                }

                if ( _providers.Count == 0 )
                {
                    return false;
                }

                LOG.InfoFormat( "Initializing controllers..." );
                return true;
            }
            catch ( Exception ex )
            {
                // Any exception from the loader becomes a Windows error event and a false result;
                // the finally block still releases the handler.
                var message = "Exception while collecting SystemStateMonitor sample(s)." + "Error : " + ex.Message;
                _loggingWrapper.LogWindowsEventError( message, WindowsEventCodes.ProviderOrchestratorLoadError );
                LOG.Error( message );

                return false;
            }
            finally
            {
                _monitor.MonitorRelease();
            }
        }

        /// <summary>
        /// Start for all registerd on providers start packing metrics
        /// and register on dispacher to send on categorie.
        /// </summary>
        /// <returns>
        /// True if the orchestrator was able to start all service modules.
        /// </returns>
        public bool Start()
        {
            // Only builds the task objects; none of them is started here. They are first started
            // by Notified when a provider's status is OFFLINE and the resolver allows it.
            try
            {
                _monitor.MonitorAcquire( _defaultMutexTimespan );

                // Guards against Start being called before Load, or after a Load that found
                // nothing.
                if ( _providers == null )
                {
                    return false;
                }

                if ( _providers.Count == 0 )
                {
                    return false;
                }

                LOG.InfoFormat( "Starting Task" );
                //executing providers
                foreach ( Provider provider in _providers )
                {
                    // Null entries are skipped, so they get no dictionary entry and no task.
                    if ( provider == null ) { continue; }

                    LazyFunc<PeriodicMonitorGpProviderTask> providerTask = null;
                    // A provider whose DataClassKey is already present keeps its existing wrapper.
                    // A second Start call, or two providers sharing a key, adds nothing new.
                    if (!_taskKeyValues.ContainsKey(provider.DataClassKey))
                    {
                        #region LAZY PERIODIC MONITOR GP PROVIDER TASK

                        // The factory builds a fresh monitor task with its own
                        // CancellationTokenSource. Notified can call Refresh to build a
                        // replacement, since a Task that has finished cannot be started again.
                        providerTask = new LazyFunc<PeriodicMonitorGpProviderTask>(() =>
                        {
                            var monitorTask = new PeriodicMonitorGpProviderTask
                            {
                                TaskCancellationToken = new CancellationTokenSource(),

                                Provider = provider
                            };

                            // The Task is created with the same token it later checks. If that
                            // token is cancelled before the task starts, the task goes straight to
                            // Canceled without running.
                            monitorTask.ProviderTask = new Task(() =>
                            {

                                // Start time of the current run; Notified compares it with the
                                // current time to detect a run stuck for more than an hour.
                                monitorTask.TaskStartDatetime = DateTime.Now;

                                // Blocks this task's thread until the polling loop ends, which
                                // happens only after the token is cancelled or an early check
                                // inside RunServiceModule fails.
                                RunServiceModule(provider, monitorTask.TaskCancellationToken).Wait();

                                if (!monitorTask.TaskCancellationToken.Token.IsCancellationRequested)
                                {
                                    // Cancelling here, when the loop ended without a cancel
                                    // request, means the throw below always happens. Every
                                    // completed run therefore ends in the Canceled state, which
                                    // Notified treats as needing a rebuild.
                                    monitorTask.TaskCancellationToken.Cancel();
                                }

                                //Are we cancelling first time..
                                if (monitorTask.TaskCancellationToken.Token.IsCancellationRequested)
                                {
                                    LOG.Debug("Notify operating system to cancel " + providerTask?.Value?.Provider?.Name + " task..!!");

                                    // Throwing OperationCanceledException with the task's own
                                    // token moves the Task to Canceled rather than Faulted.
                                    monitorTask.TaskCancellationToken.Token.ThrowIfCancellationRequested();
                                }
                                

                            }, monitorTask.TaskCancellationToken.Token);

                            return monitorTask;
                        });

                        // The key is read back through Value.Provider, which the factory set to
                        // this loop's provider, so it matches provider.DataClassKey.
                        _taskKeyValues[providerTask.Value.Provider.DataClassKey] = providerTask;

                        #endregion
                    }

                }

                // Set only after every provider has been processed. If an exception occurs, the
                // flag stays false and Stop does nothing.
                m_isStarted = true;

                return true;
            }
            catch ( Exception ex )
            {
                var message = "Exception in Start() ServiceProvidersOrchestrator." + "Error : " + ex.Message;
                _loggingWrapper.LogWindowsEventError( message, WindowsEventCodes.ProviderOrchestratorStartError );
                LOG.Error( message );
                return false;
            }
            finally
            {
                _monitor.MonitorRelease();
            }

        }

        /// <summary>
        /// Stop all valid providers by calling stop provider method.
        /// </summary>
        /// <returns>
        /// True if the orchestrator was able to stop all service providers.
        /// </returns>
        public bool Stop()
        {
            // Clearing the flag first makes a second Stop call return false without touching the
            // tasks again.
            if ( m_isStarted )
            {
                m_isStarted = false;

                // When the provider list is empty, Stop returns true without walking the
                // dictionary.
                if ( _providers.Count == 0 )
                {
                    return true;
                }

                // Enumerating a ConcurrentDictionary does not lock it, so entries that Notified
                // replaces at the same time may or may not be seen.
                IEnumerable<KeyValuePair<String, LazyFunc<PeriodicMonitorGpProviderTask>>> _taskKeyValuesWrk = _taskKeyValues;

                //kill providers
                foreach (KeyValuePair<String, LazyFunc<PeriodicMonitorGpProviderTask>> taskKeyValuePair in _taskKeyValuesWrk ?? Enumerable.Empty<KeyValuePair<String, LazyFunc<PeriodicMonitorGpProviderTask>>>())
                {
                    // Each entry has its own try, so a failure while closing one provider is
                    // logged at debug level and the loop moves on to the rest.
                    try
                    {
                        if (taskKeyValuePair.Value.Value == null)
                        {
                            continue;
                        }

                        // The module is closed before the token is cancelled. The polling loop may
                        // still be waiting in Task.Delay, and it leaves once the cancel arrives.
                        taskKeyValuePair.Value.Value.Provider?.ServiceModule?.Close();//It should close all untracked connection

                        taskKeyValuePair.Value.Value.TaskCancellationToken?.Cancel();

                    }
                    catch (Exception ex)
                    {
                        LOG.Debug($"Error :: {ex}");
                    }

                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// It is trigger when dispatcher to provider resolver notice all clear to run provider.
        /// </summary>
        /// <param name="publisher">
        /// All valid providers according with hwstoc.
        /// </param>
        public void Notified( IPublisher<ProviderConfigResolverPublisher> publisher )
        {
            // The resolver passes this builder by reference and fills it with the reasons for its
            // decision, which are then logged and written to Windows events.
            StringBuilder reasons = default(StringBuilder);

            try
            {
                // Uses a longer 10-second wait than Load and Start, and the finally block still
                // releases it even on the early return for a null publisher.
                _monitor.MonitorAcquire( TimeSpan.FromSeconds( 10) ); //10 secs wait period.

                if (publisher == null)
                {
                    return;
                }

                // A single snapshot of provider availability is taken once per notification and
                // passed to the resolver for every entry.
                ConcurrentDictionary<string, bool> providerAvailableValue =
                    _providersLoader.GetProvidersAvailableValue();

                var resolverPublisher = publisher as ProviderConfigResolverPublisher;
                
                // Publishers of any other type are only logged at debug level, and none of the
                // tasks is changed.
                if (resolverPublisher != null)
                {
                    try
                    {
                        IEnumerable<KeyValuePair<String, LazyFunc<PeriodicMonitorGpProviderTask>>> _taskKeyValuesWrk = _taskKeyValues;

                        foreach (KeyValuePair<String, LazyFunc<PeriodicMonitorGpProviderTask>> taskKeyValuePair in _taskKeyValuesWrk ?? Enumerable.Empty<KeyValuePair<String, LazyFunc<PeriodicMonitorGpProviderTask>>>())
                        {
                            // Per-entry exceptions are handed to the publisher's OnError and the
                            // loop continues. OnCompleted is called once after all entries are
                            // processed.
                            try
                            {
                                LazyFunc<PeriodicMonitorGpProviderTask> providerTask = taskKeyValuePair.Value;
                                
                                Provider activeProvider = providerTask.Value.Provider;

                                if (activeProvider == null)
                                {
                                    continue;
                                }

                                //get status of provider to collect data..???
                                Boolean providerAllowedToCollectData = resolverPublisher.GetProviderAllowedToCollectData(activeProvider, providerAvailableValue, ref reasons);
                                // The decision and its reasons are logged at debug level for every
                                // entry, whether it is allowed or not.
                                LOG.Debug($"[{activeProvider.Name}][{activeProvider.DataClassKey}] allowed to collect data..?? :: [{providerAllowedToCollectData}]");
                                LOG.Debug(reasons);

                                if (providerAllowedToCollectData)
                                {
                                    LOG.Info($"'{providerTask.Value.Provider.Name}' task status :: [{providerTask.Value.ProviderStatus}]");
                                    _loggingWrapper.LogWindowsEventInformation($"{reasons}, '{providerTask.Value.Provider.Name}' task status :: [{providerTask.Value.ProviderStatus}]", WindowsEventCodes.ProvidersThatCanBeQueryed);

                                    //It should be haneded by LongpollingTimerMaintenanceTask..(It should be halted if task is taking more than an hour (Anit Stalling procedure))
                                    if (DateTime.Now > providerTask.Value.TaskStartDatetime.AddHours(1))
                                    {
                                        // A run that started more than an hour ago and is still
                                        // STARTING or CLOSING is forced to CLOSING and cancelled.
                                        // The 5-second blocking wait gives the task time to finish
                                        // before the OFFLINE check below.
                                        if (providerTask.Value.ProviderStatus == ProviderExecutionStatus.STARTING || providerTask.Value.ProviderStatus == ProviderExecutionStatus.CLOSING)
                                        {
                                            //"Ask" provider to close..We don't care if they can or not, this is a drastic situation.
                                            providerTask.Value.ProviderStatus = ProviderExecutionStatus.CLOSING;

                                            //Cancel everything if we havent done so yet.
                                            providerTask.Value.TaskCancellationToken.Cancel();

                                            // This wait happens while the synchronization handler
                                            // is held, so other Load, Start or Notified calls wait
                                            // too.
                                            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                                        }

                                    }

                                    // Only OFFLINE entries are (re)started. RunServiceModule's
                                    // finally block sets OFFLINE when a run ends, so a finished
                                    // provider is restarted by the next notification that allows
                                    // it.
                                    if (providerTask.Value.ProviderStatus == ProviderExecutionStatus.OFFLINE)
                                    {
                                        TaskStatus taskStatus = providerTask.Value.ProviderTask.Status;

                                        // A Task in Faulted or Canceled state cannot be started
                                        // again, so it is disposed and the wrapper refreshed to
                                        // get a new monitor task and token. Normal runs end
                                        // Canceled because of the throw inside the task body.
                                        if (taskStatus == TaskStatus.Faulted || taskStatus == TaskStatus.Canceled)
                                        {
                                            providerTask.Value.ProviderTask.Dispose();
                                            providerTask = providerTask.Refresh();
                                        }

                                        // Setup is called on the module before each start,
                                        // including the first.
                                        providerTask.Value.Provider.ServiceModule.Setup(providerTask.Value.Provider);
                                        
                                        // STARTING is set before the task starts, so it cannot overwrite the
                                        // RUNNING status the task sets.
                                        providerTask.Value.ProviderStatus = ProviderExecutionStatus.STARTING;

                                        // Refresh may return a new wrapper, so it is stored again
                                        // under the same key before the task starts: RunServiceModule
                                        // looks it up by DataClassKey and must find the new entry.
                                        _taskKeyValues[taskKeyValuePair.Key] = providerTask;
                                        // Starting the task runs RunServiceModule on a thread-pool
                                        // thread; Notified returns without waiting for it.
                                        providerTask.Value.ProviderTask.Start();
                                    }

                                }
                                else
                                {

                                    // The reasons for refusal are written as a Windows information
                                    // event even when the task is not running, so nothing is
                                    // stopped.
                                    _loggingWrapper.LogWindowsEventInformation($"{reasons}, '{providerTask.Value.Provider.Name}' task status :: [{providerTask.Value.ProviderStatus}]", WindowsEventCodes.ProvidersThatNeedToBeStopped);
                                    
                                    // Only a RUNNING task is stopped. Tasks that are STARTING,
                                    // CLOSING or OFFLINE are left as they are until a later
                                    // notification.
                                    if (providerTask.Value.ProviderStatus == ProviderExecutionStatus.RUNNING)
                                    {
                                        // The status is set to CLOSING before the module is
                                        // closed, so later notifications do not try to stop it
                                        // again while it winds down.
                                        providerTask.Value.ProviderStatus = ProviderExecutionStatus.CLOSING;
                                        _taskKeyValues[taskKeyValuePair.Key] = providerTask;

                                        providerTask.Value.Provider.ServiceModule.Close();

                                        //Cancel everything if we havent done so yet.
                                        providerTask.Value.TaskCancellationToken.Cancel();
                                    }
                                   
                                }
                            }
                            catch (Exception ex)
                            {
                                resolverPublisher.OnError(this, ex);
                            }

                        }

                        resolverPublisher.OnCompleted( this );
                    }
                    catch (Exception ex)
                    {
                        resolverPublisher.OnError(this, ex);
                    }
                }
                else
                {
                    LOG.Debug("[" + publisher?.Name + "] is not type of '" + typeof(ProviderConfigResolverPublisher).Name + "'");
                }

            }
            catch (Exception ex)
            {
                var message = "Exception in Notified(" + publisher?.Name + ") ServiceProvidersOrchestrator." + "Error : " + ex.Message;
                _loggingWrapper.LogWindowsEventError(message, WindowsEventCodes.ProviderOrchestratorInternalError);
            }
            finally
            {
                _monitor.MonitorRelease();
            }
        }

        /// <summary>
        /// Indicate if the client is running..
        /// </summary>
        /// <returns></returns>
        private bool ClientIsRunning()
        {
            // True when any process with that name exists on the machine, whatever its session or
            // owner.
            return Process.GetProcessesByName("TouchpointAnalyticsClient").Length > 0;
        }

        

        /// <summary>
        /// Periodic send count.
        /// </summary>
        /// <param name="provider">
        /// Provider to run.
        /// </param>
        private async Task RunServiceModule( Provider provider, CancellationTokenSource tokenSource )
        {
            // Every early return below still reaches the finally block, which marks the provider
            // OFFLINE.
            try
            {
                if ( provider == null )
                {
                    LOG.Info( "paramater 'provider' can't be null.Requestion to cancel task." );
                    tokenSource?.Cancel();
                    return;
                }

                LazyFunc<PeriodicMonitorGpProviderTask> _taskKeyValue;
                // The lookup goes through the shared dictionary rather than the task that called
                // it, so Notified must store a refreshed wrapper before starting its task.
                if( !_taskKeyValues.TryGetValue( provider.DataClassKey, out _taskKeyValue ))
                {
                    LOG.Info( "Dictionary doesn't contain information for provider '" + provider.Name + "'.Requestion to cancel task." );
                    tokenSource?.Cancel();
                    return;
                }

                if ( _taskKeyValue == default ||
                     _taskKeyValue.Value == default )
                {
                    LOG.Info( "Dictionary contain information for provider '" + provider.Name + "', but doesn't have required value.Requestion to cancel task." );
                    tokenSource?.Cancel();
                    return;
                }
                
                // String.Equals is an ordinal, case-sensitive comparison, so only a provider named
                // exactly this gets the initial wait.
                if ( provider.Name.Equals( "SystemStateMonitor" ) )
                {
                    //Wait the initial period for performance counters to stabilize
                    int? initialWait = TaConfigurationFile.Instance.ReadInt("general.initialWaitPeriodForPerfCount");
                    if (initialWait.HasValue)
                    {
                        // The config value is in minutes; for example, 2 gives 2 × 60 × 1000 =
                        // 120000 ms. The delay takes the task's token, so a cancel during the wait
                        // throws and goes to the outer catch.
                        int initialWaitPeriod = initialWait.Value * 60 * 1000;
                        LOG.Debug($"Initial wait period for service provider {provider.Name} is {initialWait} minutes. Waiting...");
                        await Task.Delay(initialWaitPeriod, _taskKeyValue.Value.TaskCancellationToken.Token);
                    }
                }

                StringBuilder _updateProviderTaskStatus;
                // The status moves to RUNNING only after the initial wait, so during that wait
                // Notified still sees the earlier status, such as STARTING.
                provider.UpdateProviderTaskRunningStatus(ref _taskKeyValues, ProviderExecutionStatus.RUNNING, out _updateProviderTaskStatus);
                LOG.Debug($"{_updateProviderTaskStatus}");

                int? sampleFrequency = TaConfigurationFile.Instance.ReadInt("service.providers." + provider.Name + ".sampleFrequency");
                // The config value is in seconds; for example, 30 gives 30000 ms between samples.
                int sampleFrequencyPeriod = sampleFrequency.Value * 1000;

                //run service
                do
                {
                    try
                    {
                        //Do we have client running..
                        if ( this.ClientIsRunning() )
                        {

                            // While the client process is running, sampling is skipped and the
                            // loop only waits. The continue jumps to the loop condition, so a
                            // cancel still ends the loop.
                            await Task.Delay(sampleFrequencyPeriod, _taskKeyValue.Value.TaskCancellationToken.Token);

                            continue;
                        }

                        DateTime startpolltime = DateTime.Now;
                        
                        LOG.DebugFormat( "Running service provider {0}", provider.Name);

                        DateTime poststart = DateTime.Now;
                        // Locking on the provider object keeps two calls to Run for the same
                        // provider from overlapping.
                        lock (provider)
                        {
                            provider.ServiceModule.Run();
                        }
                       
                        double running = (DateTime.Now - poststart).TotalMilliseconds;
                        LOG.DebugFormat( "Service provider {0} took {1}ms", provider.Name, running);
                        // Runs over one second only produce a warning; the loop goes on as normal.
                        if ( running > 1000 )
                        {
                            LOG.WarnFormat( "Provider {0} is doing too much work", provider.Name );
                        }
                    }
                    catch ( Exception ex )
                    {
                        // An exception from Run is logged with its stack trace and does not end
                        // the loop; the provider is sampled again after the next delay.
                        var message = "Exception while running provider " + provider.Name + ": " + ex.StackTrace;
                        LOG.WarnFormat( message );
                        _loggingWrapper.LogWindowsEventError( message, WindowsEventCodes.MonitorAmbientTransientError );
                    }

                    try
                    {
                        //Wait for the next sample period.
                        await Task.Delay(sampleFrequencyPeriod, _taskKeyValue.Value.TaskCancellationToken.Token);

                    }
                    catch ( TaskCanceledException ex )
                    {
                        // A cancel during this wait is logged as a warning. The loop condition
                        // then sees the cancelled token and exits.
                        var message = $"TaskCanceledException :: {ex}";
                        LOG.Debug( message );
                        _loggingWrapper.LogWindowsEventWarning( message, WindowsEventCodes.ServiceProviderTaskCancelRequestedInternuptionException );

                    }
                    catch ( Exception ex )
                    {
                        var message = $"Exception :: {ex}";

                        LOG.Debug( message );
                        _loggingWrapper.LogWindowsEventError( message, WindowsEventCodes.ServiceProviderTaskCancelRequestedInternuptionUnknownException );
                    }

                } while ( !_taskKeyValue.Value.TaskCancellationToken.Token.IsCancellationRequested );

                _taskKeyValue = default;
            }
            catch ( Exception ex )
            {
                LOG.Debug( $"Exception :: {ex}" );
            }
            finally
            {
                StringBuilder _offlineProviderTaskStatus = new StringBuilder();
                // Runs on every exit path, including early returns and a cancel during the initial
                // wait. Setting OFFLINE here is what lets Notified restart the provider later.
                provider?.UpdateProviderTaskRunningStatus(ref _taskKeyValues, ProviderExecutionStatus.OFFLINE, out _offlineProviderTaskStatus);
                LOG.Debug(_offlineProviderTaskStatus?.ToString());
            }

        }
        
    }
}
