/*
 * Runs a Windows service that reports itself running right away, then performs its whole startup
 * on one background task. That task covers logging, folder ACLs, local, cloud, smart-support and
 * consent configuration, certificate validation setup, the monitor and on-request orchestrators,
 * the communication servers, the scheduler and a power-notification message loop. Each startup
 * step goes through TimeMethod, which logs its duration and swallows ordinary exceptions so later
 * steps still run; the sequence ends once the shared CancellationTokenSource is cancelled. OnStop
 * cancels that source, waits for the startup task, then stops each started part in turn within a
 * 25-second limit. Custom service commands and user logons trigger on-demand runs, configuration
 * downloads and uploads, and a static argument path lets the executable forward command-line
 * arguments and then exit.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Service.Providers;
using IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.HPCaaSClientLib;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.Service;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport;
using IXVEVO.TouchpointAnalyticsClient.Commons.InternalAppsCommunication.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils.Func;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;


namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    /// <summary>
    /// Fields set during startup stay null until their step runs, which is why OnStop and
    /// OnCustomCommand reach them through null-conditional calls.
    /// </summary>
    public class TouchpointAnalyticsClientService : ServiceBase
    {
        private static ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientService));
        internal const string SERVICE_NAME = "HPTouchpointAnalyticsService";
        internal const string TOUCHPOINT_ANALYTICS_SERVICE_NAME = SERVICE_NAME;
        /// <summary>
        /// Resolved once when the type is initialized; WriteToOutput appends every custom-command
        /// reply to this file.
        /// </summary>
        private static string OUTPUT_FILE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "serviceoutput.txt");

        private const string BUNDLED_CONFIG_HASH = "PL/9LFHFek20QuZwRVLN7RAIH6JiFJJBCOcM4j85tuRKaa02+bwMUz5pHFf577kVeCLvagq5bxqV5H4ISJRbZA==";

        /// <summary>
        /// Holds the background startup task so OnStop can wait for it after cancelling the token
        /// source.
        /// </summary>
        private Task serviceInitTask;
        /// <summary>
        /// Passed to every startup step, to the monitor and on-request orchestrators and to
        /// CertificateWebRequestHelper; cancelling it in OnStop ends startup after the step that is
        /// running.
        /// </summary>
        private CancellationTokenSource _cTokenSource;
        private ClientScheduler _scheduler;
        private ExternalAppCommunicationServer _externalAppCommunicationServer;
        private ExternalAppRpcReceiver _externalAppRpcReceiver;
        private GraphicsProviderCommunicationServer _graphicsProviderCommunicationServer;
        private ThermalProviderCommunicationServer _thermalProviderCommunicationServer;
        private ServiceMonitorOrchestratorImpl _monitorOrchestrator;
        private OnRequest.OnRequestDataCollectionOrchestrator _onRequestOrchestrator;
        private InternalAppCommunicationTestServer _internalAppTestServer;
        private IContainer components;
        /// <summary>
        /// Passed to EventLogUtils as the service name of each event entry; it is separate from
        /// ServiceName, which the constructor sets from SERVICE_NAME.
        /// </summary>
        private string ClientServiceName => "TouchpointAnalyticsClientService";

        /// <summary>
        /// WinApi Access
        /// </summary>
        public enum ServiceState
        {
            /// <summary>
            /// The values match the Win32 SERVICE_STATUS current-state constants, so a member can
            /// be handed to SetServiceStatus unchanged; only SERVICE_RUNNING is used here.
            /// </summary>
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Sequential layout with seven 32-bit fields mirrors the native SERVICE_STATUS structure
        /// field for field, so it can be passed by reference to SetServiceStatus; fields left unset
        /// are sent as zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            /// <summary>
            /// Milliseconds the service control manager is asked to allow before the next status
            /// report.
            /// </summary>
            public int dwWaitHint;
        };

        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when
        /// the call returns false.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Makes the invariant culture the default for threads whose culture is not set explicitly,
        /// so number and date formatting on startup and pool threads does not follow the machine's
        /// regional settings.
        /// </summary>
        static TouchpointAnalyticsClientService()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        }

        public TouchpointAnalyticsClientService()
        {
            // InitializeComponent assigns a placeholder ServiceName, so the next assignment has to
            // come after it for SERVICE_NAME to be the final name.
            InitializeComponent();
            ServiceName = SERVICE_NAME;
            // Without this flag the service control manager delivers no session events and
            // OnSessionChange is never called.
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Marks the log source as the service, then applies the debug or release log4net
        /// configuration embedded in the assembly, chosen by test mode.
        /// </summary>
        internal static void InitializeLog()
        {
            LogUtils.SetSource(LogSource.Service);

            string logConfigResource = TestingProperties.Instance.TestMode
                ? "TouchpointAnalyticsClientService.Resources.log4net_debug.xml"
                : "TouchpointAnalyticsClientService.Resources.log4net_release.xml";

            // GetCallingAssembly returns the assembly of the method that called InitializeLog, so
            // both resource names must exist there; the stream is disposed once log4net has read
            // it.
            using (Stream logConfigStream = Assembly.GetCallingAssembly().GetManifestResourceStream(logConfigResource))
            {
                XmlConfigurator.Configure(logConfigStream);
            }
        }

        /// <summary>
        /// Returns to the service control manager as soon as the startup task is queued. All real
        /// work runs on serviceInitTask, so slow steps such as the one-minute wait in
        /// CallTaInstallerToCleanup do not hold up the start request.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Reports SERVICE_RUNNING before any initialization, with a wait hint of 120000 ms
            // (two minutes).
            ServiceStatus serviceStatus = new ServiceStatus()
            {
                dwCurrentState = ServiceState.SERVICE_RUNNING,
                dwWaitHint = 120000
            };
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            // Created before the task so that the task's start and every TimeMethod call observe
            // the same source that OnStop later cancels.
            _cTokenSource = new CancellationTokenSource();

            // Because the token is passed to Task.Run, a stop that cancels before the task begins
            // leaves it Canceled without running any step; OnStop's Wait then raises an
            // AggregateException, which it logs.
            serviceInitTask = Task.Run(() =>
            {
                try
                {
                    LOG.Info("Service Started");

                    // A failing step is logged and the next one still runs. A cancellation seen
                    // after any step throws OperationCanceledException out to the catch at the end
                    // of this block, skipping the remaining steps.
                    TimeMethod(() => InitializeLog(), _cTokenSource);
                    // Runs before any configuration step; InitArgumentParser calls the same
                    // initializer before it reads configuration.
                    TimeMethod(CryptoUtils.InitEnigmaAlgorithm, _cTokenSource);

                    // Created early with the shared source, but orchestrators are only attached in
                    // a later step and only loaded and started near the end of startup.
                    _monitorOrchestrator = new ServiceMonitorOrchestratorImpl(_cTokenSource);

                    // Read from the machine-level environment, and logged as Production when the
                    // variable is unset; the build configuration is fixed text used only in the
                    // header.
                    string taEnvironment = Environment.GetEnvironmentVariable("TA_ENV", EnvironmentVariableTarget.Machine) ?? "Production";
                    string buildConfiguration = "RELEASE";

                    LOG.Warn("================================================================================");
                    // This header is built outside TimeMethod, so an exception here, for example
                    // from the product-code lookup, goes straight to the outer catch and ends
                    // startup.
                    LOG.WarnFormat("Starting {0} ({1}) Product-Code {2} version {3} (running on CLR {4}) TA_ENV: {5}",
                                   SERVICE_NAME,
                                   buildConfiguration,
                                   new MSIProductCode().GetTaClientProductcodeOnExeStart(3),
                                   TouchpointAnalyticsClientConstants.ApplicationVersion,
                                   Environment.Version.ToString(),
                                   taEnvironment);
                    LOG.Warn("================================================================================");

                    // First timed step after the header, ahead of installation cleanup and every
                    // configuration step.
                    TimeMethod(ApplyACL, _cTokenSource);
                    // When the service runs from a driver store folder, this step can launch the
                    // uninstaller and block for about a minute before any configuration is loaded.
                    TimeMethod(DetectAndHandleInfInstallation, _cTokenSource);
                    // Local configuration comes before the cloud, smart-support and consent steps,
                    // which attach further listeners to the same singletons.
                    TimeMethod(InitLocalConfig, _cTokenSource);

                    TimeMethod(() =>
                    {
                        // The out value is discarded; only the installer type is logged.
                        InstallerType installerType = ServiceInformartionFuncUtils.GetInstallerType(ApplicationType.Service, out _);
                        LOG.Warn($"HpTouchpointAnalyticsService installed as '{installerType}'");
                    }, _cTokenSource);

                    TimeMethod(() =>
                    {
                        // A failure in any of these calls skips the ones after it in this block.
                        // It is logged here as a warning, so TimeMethod sees the step as finished
                        // and startup continues.
                        try
                        {
                            // The helper gets the shared source before the validation, metadata,
                            // pinset and updater calls that follow.
                            CertificateWebRequestHelper.SetCancellationTokenSource(_cTokenSource);
                            CertificateWebRequestHelper.EnableValidationRequests(ValidationStrategy.Default, false);
                            CertificateWebRequestHelper.ExecuteMetaDataDomainManager();
                            CertificateWebRequestHelper.ManagePinset(1, true);
                            CertificateWebRequestHelper.StartUpdaterTaskOnServiceStart(int.MaxValue);
                        }
                        catch (Exception e)
                        {
                            LOG.Warn("Error to EnableValidationRequests :: " + e.Message);
                        }
                    }, _cTokenSource);

                    // Cloud configuration attaches the consent downloader to the configuration
                    // file before InitCCConfig sets that downloader up, so the order of these
                    // three steps matters.
                    TimeMethod(InitCloudConfig, _cTokenSource);
                    TimeMethod(InitSmartSupportConfig, _cTokenSource);
                    TimeMethod(InitCCConfig, _cTokenSource);

                    TimeMethod(() =>
                    {
                        try
                        {
                            // A failure to attach is logged as an error, and the step still counts
                            // as done for TimeMethod.
                            PeriodicConfigResolverNotifier.Instance.Attach(ProviderConfigResolverPublisher.Instance);
                            LOG.Info("Successfully attach ProviderConfigResolverPublisher");
                        }
                        catch (Exception ex)
                        {
                            LOG.Error("Error in PeriodicConfigResolverNotifier, Exception :: " + ex.Message);
                        }
                    }, _cTokenSource);

                    TimeMethod(() =>
                    {
                        // Seven orchestrators are attached here, but none is started; loading and
                        // starting happen in the last-but-one step, after the servers and the
                        // scheduler are up.
                        _monitorOrchestrator.AttachOrchestrator(new MonitorsOrchestrator());
                        _monitorOrchestrator.AttachOrchestrator(new ServiceProvidersOrchestrator());
                        _monitorOrchestrator.AttachOrchestrator(new MonitorGroupV2Orchestrator());
                        _monitorOrchestrator.AttachOrchestrator(new EventMonitorGroupOrchestrator());
                        _monitorOrchestrator.AttachOrchestrator(new WindowsAppsRunningTimeOrchestrator());
                        _monitorOrchestrator.AttachOrchestrator(new CaaSOrchestrator());
                        _monitorOrchestrator.AttachOrchestrator(new HPExternalAppOrchestrator());
                    }, _cTokenSource);

                    // The on-request executers register their events here and follow the
                    // configuration; the resolver's notification below starts the ones that listen to it.
                    TimeMethod(() =>
                    {
                        _onRequestOrchestrator = new OnRequest.OnRequestDataCollectionOrchestrator(_cTokenSource);
                        _onRequestOrchestrator.AttachOrchestrator(OnChange.OnChangeExecuter.Instance);
                        _onRequestOrchestrator.AttachOrchestrator(OnEnrollment.OnEnrollmentExecuter.Instance);
                        _onRequestOrchestrator.AttachOrchestrator(OnChangeTrigger.OnChangeTriggerMonitorExecuter.ServiceInstance);
                        _onRequestOrchestrator.AttachOrchestrator(OnJobService.OnJobCoordinateExecuter.Instance);
                        _onRequestOrchestrator.AttachOrchestrator(OnJobService.ScheduledJobCoordinateExecuter.Instance);
                        // RegisterEvents runs after all five executers are attached. The lines
                        // that follow attach two executers to the configuration file, three
                        // executers to the resolver publisher, and a new real-time upload manager
                        // to the publisher.
                        _onRequestOrchestrator.RegisterEvents();
                        TaConfigurationFile.Instance.Attach(OnChange.OnChangeExecuter.Instance);
                        TaConfigurationFile.Instance.Attach(OnEnrollment.OnEnrollmentExecuter.Instance);
                        OnChangeTrigger.OnChangeTriggerMonitorExecuter.ServiceInstance.AttachToProviderConfigResolverPublisher();
                        OnJobService.OnJobCoordinateExecuter.Instance.AttachToProviderConfigResolverPublisher();
                        OnJobService.ScheduledJobCoordinateExecuter.Instance.AttachToProviderConfigResolverPublisher();
                        ProviderConfigResolverPublisher.Instance.Attach(new RealTime.RealTimePayloadUploadManager());
                    }, _cTokenSource);

                    TimeMethod(() =>
                    {
                        // Start parameters given to the service are passed to
                        // ClientManagement.RunNow with true, before any communication server or
                        // the scheduler has started; with no parameters this step does nothing.
                        if (args != null && args.Length != 0)
                        {
                            LOG.Info("Non null starting arguments, running client with those arguments");
                            ClientManagement.RunNow(args, true);
                        }
                    }, _cTokenSource);

                    // The communication servers, the RPC receiver, the scheduler, the test server
                    // and power handling start in this order; each method catches its own failure
                    // and only logs it.
                    TimeMethod(InitExternalAppCommunicationServer, _cTokenSource);
                    TimeMethod(InitExternalAppRpcReceiver, _cTokenSource);
                    TimeMethod(InitGPUAppCommunicationServer, _cTokenSource);
                    TimeMethod(InitScheduler, _cTokenSource);
                    TimeMethod(InitInternalAppCommunicationServerTest, _cTokenSource);
                    TimeMethod(RegisterPowerOptimization, _cTokenSource);

                    // Exceptions from loading or waiting on the orchestrators are logged and go no
                    // further, so the time zone is still logged.
                    TimeMethod(() =>
                    {
                        try
                        {
                            // Runs after the scheduler and servers have started.
                            // WaitOrchestratorTaskAndNotify blocks this startup task until it
                            // returns, and only then is the on-change executer notified.
                            _monitorOrchestrator.LoadAndStartOrchestrator();
                            _monitorOrchestrator.WaitOrchestratorTaskAndNotify();
                            // The on-change senders the monitors attached while loading are registered as the configuration says.
                            OnChange.OnChangeExecuter.Instance.Notified(TaConfigurationFile.Instance);
                        }
                        catch (Exception e)
                        {
                            LOG.Warn("Monitor orchestrators found an error during their startup: " + e);
                        }
                    }, _cTokenSource);

                    TimeMethod(() => LogTimeZone(), _cTokenSource);
                }
                catch (OperationCanceledException oe)
                {
                    // Reached when TimeMethod rethrows after OnStop cancelled the source; the
                    // remaining steps are skipped and the task still ends normally, so OnStop's
                    // wait does not see this exception.
                    LOG.Debug($"OperationCanceledException in OnStart, Error :: {oe}");
                }
                catch (Exception e)
                {
                    // Catches exceptions thrown outside TimeMethod, such as while building the log
                    // header; they are logged only at debug level.
                    LOG.Debug($"Exception in OnStart, Error :: {e}");
                }
            }, _cTokenSource.Token);
        }

        /// <summary>
        /// Runs one startup step and logs its elapsed milliseconds at warning level. Cancellation
        /// is checked only after the step finishes, so a running step is never interrupted here.
        /// Any OperationCanceledException, from the step or from the check, is rethrown to end the
        /// sequence; every other exception is logged at debug level and swallowed. Example: if
        /// OnStop cancels during InitCloudConfig, that step completes and its time is logged, then
        /// the check throws and InitSmartSupportConfig never runs.
        /// </summary>
        private static void TimeMethod(Action action, CancellationTokenSource cTokenSource)
        {
            try
            {
                var ct = cTokenSource.Token;
                Stopwatch watch = Stopwatch.StartNew();

                action.Invoke();

                watch.Stop();

                long elapsedMs = watch.ElapsedMilliseconds;
                // Logged only when the step returns normally, so a step that throws leaves no
                // timing entry.
                LOG.Warn($"[onStartProfiling] {action.Method.Name} took {elapsedMs} to complete");

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
            }
            catch (OperationCanceledException oe)
            {
                throw oe;
            }
            catch (Exception e)
            {
                LOG.Debug($"Exception in TimeMethod in {action?.Method?.Name}, Error :: {e}");
            }
        }

        /// <summary>
        /// Shutdown counterpart of TimeMethod with no cancellation check: every exception,
        /// OperationCanceledException included, is logged as a warning and swallowed, so each stop
        /// step in OnStop runs even when an earlier one failed.
        /// </summary>
        private static void TimeMethodOnStop(Action action)
        {
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                action.Invoke();

                watch.Stop();

                long elapsedMs = watch.ElapsedMilliseconds;
                LOG.Warn($"[onStartProfiling] {action.Method.Name} took {elapsedMs} to complete");
            }
            catch (Exception e)
            {
                LOG.Warn($"Error in OnStop for [{action?.Method?.Name}], Exception :: {e}");
            }
        }

        /// <summary>
        /// Links the configuration downloader to the configuration file and attaches four listeners
        /// to the file before ProcessLocalConfig runs, so they are in place when the local
        /// configuration is processed; ProcessRegisterEventOnConfigDelete comes after that.
        /// </summary>
        private void InitLocalConfig()
        {
            try
            {
                TaConfigurationFile taConfigurationFile = TaConfigurationFile.Instance;
                TaConfigDownloader taConfigDownloader = TaConfigDownloader.Instance;
                taConfigDownloader.Attach(taConfigurationFile);
                taConfigurationFile.Attach(ProviderConfigResolverPublisher.Instance);
                taConfigurationFile.Attach(new DeviceInformationHelper());
                taConfigurationFile.Attach(EventLoggingInstanceRefresher.Instance);
                taConfigurationFile.Attach(NetworkAdapterConfigHelper.Instance);
                taConfigDownloader.ProcessLocalConfig();
                taConfigDownloader.ProcessRegisterEventOnConfigDelete();
            }
            catch (Exception e)
            {
                // Any failure, including one in the attach calls, skips the remaining calls and is
                // logged as a warning with the message only; the exception does not reach
                // TimeMethod.
                string message = "Unable to InitLocalConfig :: " + e.Message;
                LOG.Warn(message);
            }
        }

        /// <summary>
        /// Attaching the same listeners again as InitLocalConfig relies on Attach tolerating
        /// duplicates.
        /// </summary>
        private void InitCloudConfig()
        {
            try
            {
                TaConfigDownloader taConfigDownloader = TaConfigDownloader.Instance;
                taConfigDownloader.Attach(TaConfigurationFile.Instance);
                // The consent downloader is attached here as a listener, before ProcessCloudConfig
                // runs and before InitCCConfig configures that downloader.
                TaConfigurationFile.Instance.Attach(ConsentConfigurationDownloader.Instance);
                TaConfigurationFile.Instance.Attach(NetworkAdapterConfigHelper.Instance);
                taConfigDownloader.ProcessCloudConfig();
            }
            catch (Exception e)
            {
                string message = "Unable to InitCloudConfig :: " + e.Message;
                LOG.Warn(message);
            }

        }

        /// <summary>
        /// Local consent configuration is processed before the download so a cached copy is
        /// available if the download fails; any exception here is logged and startup goes on.
        /// </summary>
        private void InitCCConfig()
        {
            try
            {
                // A new consent file object is created on each call and wired to the resolver
                // publisher and the office consent manager before the downloader is attached to
                // it.
                ConsentConfigurationFile myCCFile = new ConsentConfigurationFile();
                myCCFile.Attach(ProviderConfigResolverPublisher.Instance);
                myCCFile.Attach(NetworkOfficeConsentConfigManager.Instance);
                ConsentConfigurationDownloader ccCon = ConsentConfigurationDownloader.Instance;
                ccCon.Attach(myCCFile);
                ccCon.ProcessLocalConfig();
                ccCon.DownloadConsentConfig();
                ccCon.RefreshMonitorFileTimer();
                // Notify is called last, after the local read, the download attempt and the
                // monitor-file timer refresh; a failure in an earlier call skips it.
                ccCon.Notify();
            }
            catch (Exception e)
            {
                LOG.Warn("Consent configuration found an error during its startup: " + e.Message);
            }
        }

        private void InitScheduler()
        {
            try
            {
                // The field is assigned before Start, so if Start throws, the instance stays
                // referenced and PrintNextExection still reads it; the failure is only logged.
                this._scheduler = new ClientScheduler();
                this._scheduler.Start();
            }
            catch (Exception e)
            {
                LOG.Warn("Client Scheduler found an error during its startup: " + e.Message);
            }
        }

        private void InitExternalAppCommunicationServer()
        {
            try
            {
                this._externalAppCommunicationServer = new ExternalAppCommunicationServer();
                this._externalAppCommunicationServer.Start();
            }
            catch (Exception e)
            {
                String message = string.Format("External App Communication Server found an error during its startup. {0}", e.Message);
                LOG.Warn(message);
                // Unlike the other server steps, a failure here is also written to the Windows
                // event log with WindowsEventCode_86.
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.WindowsEventCode_86, ClientServiceName, EventLogEntryType.Error);
            }
        }

        private void InitExternalAppRpcReceiver()
        {
            try
            {
                this._externalAppRpcReceiver = new ExternalAppRpcReceiver();
                this._externalAppRpcReceiver.Start();
            }
            catch (Exception e)
            {
                String message = "External App Communication RPC receiver found an error during its startup. " + e.Message;
                LOG.Warn(message);
            }
        }

        private void InitGPUAppCommunicationServer()
        {
            try
            {
                // Uses the shared ProcessInstance rather than a new object; the value returned by
                // Start is only logged.
                this._graphicsProviderCommunicationServer = GraphicsProviderCommunicationServer.ProcessInstance;
                var status = _graphicsProviderCommunicationServer.Start();
                LOG.Info($"Graphic AppCommunicationServer status : '{status}'");
            }
            catch (Exception e)
            {
                String message = "External App Communication Server found an error during its startup. " + e.Message;
                LOG.Warn(message);
            }

            // A separate try lets the thermal server start even when the graphics server failed;
            // both failures log the same message text.
            try
            {
                this._thermalProviderCommunicationServer = ThermalProviderCommunicationServer.ProcessInstance;
                var status = _thermalProviderCommunicationServer.Start();
                LOG.Info($"Thermal AppCommunicationServer status : '{status}'");
            }
            catch (Exception e)
            {
                String message = "External App Communication Server found an error during its startup. " + e.Message;
                LOG.Warn(message);
            }
        }

        private void InitInternalAppCommunicationServerTest()
        {
            try
            {
                // Starts only when test mode and the internal-app test-server flag are both on;
                // otherwise the field stays null and OnStop's null-conditional stop does nothing.
                if (TestingProperties.Instance.TestMode && TestingProperties.Instance.TestInternalAppCommunicationserverTestEnable)
                {
                    _internalAppTestServer = new InternalAppCommunicationTestServer();
                    var status = _internalAppTestServer.Start();
                    LOG.Warn($"InitInternalAppCommunicationServerTest status : '{status}'");
                }
                else
                {
                    LOG.Info($"NamedPipeTestServer :: testing properties internal-app-communicationserver-test-enable and testmode is not set to true");
                }
            }
            catch (Exception e)
            {
                LOG.Warn($"Internal Test App Communication Server in Namedpipeserver found an error :: {e.Message}");
            }
        }

        /// <summary>
        /// Application.Run starts a Windows Forms message loop on a thread-pool thread for the
        /// power utility instance and blocks that thread until the loop ends. The task is not
        /// awaited, so this step returns at once, and exceptions inside the loop do not reach this
        /// catch, which covers only queuing the task.
        /// </summary>
        private void RegisterPowerOptimization()
        {
            try
            {
                LOG.Info("Calling PowerOptimization ");

                _ = Task.Run(() =>
                {
                    System.Windows.Forms.Application.Run(PowerOptimizationUtils.Instance);
                    return;
                });
            }
            catch (Exception e)
            {
                LOG.Error($"Error while Register PowerOptimization Event.\nEx: {e}");
            }
        }

        /// <summary>
        /// Ta service cleanup during INF installation.
        /// </summary>
        private void DetectAndHandleInfInstallation()
        {
            try
            {
                LOG.Info($"Service is running from  {TouchpointAnalyticsClientConstants.ProgramFilesFolder}.");

                // Contains is case-sensitive: cleanup runs only when the folder path has
                // DriverStore in that exact case and the installer file exists.
                if (TouchpointAnalyticsClientConstants.ProgramFilesFolder.Contains("DriverStore"))
                {
                    string taInstallerPath = Path.Combine(TouchpointAnalyticsClientConstants.InstallerPath, TouchpointAnalyticsClientConstants.InstallerExeName);

                    if (File.Exists(taInstallerPath))
                    {
                        CallTaInstallerToCleanup(taInstallerPath);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error($"Error in DetectAndHandleInfInstallation.Exception :: {e}");
            }
        }

        private void ApplyACL()
        {
            try
            {
                // Applies the ACL to the common data folder with the flag set to true; a failure
                // is logged as an error and startup continues.
                FileSystemUtils.AddACLtoAdmin(TouchpointAnalyticsClientConstants.CommonDataFolderPath, true);
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to apply ACL.\nException : {e}");
            }
        }

        /// <summary>
        /// Calls TA Installer with uninstall arguments.
        /// </summary>
        /// <param name="taInstallerPath">path pointing to the taInstaller executable.</param>
        private void CallTaInstallerToCleanup(string taInstallerPath)
        {
            // The command waits five seconds with timeout, then runs the installer; for an
            // installer path P the arguments become /C timeout 5 & "P" --uninstall
            // --ignore-deployers, with P quoted so spaces in it survive.
            string cmdPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "cmd.exe";

            string cmdArgs = "/C timeout 5 & \"" + taInstallerPath + "\" --uninstall --ignore-deployers";

            LOG.Warn("TAInstaller detected! Kicking off uninstall with \"" + cmdPath + " " + cmdArgs + "\".");

            // Starts cmd hidden, without the shell, from the temporary folder; the process is not
            // waited on.
            Process.Start(new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
                FileName = cmdPath,
                Arguments = cmdArgs
            });

            // Blocks the startup task for one minute after launching, so every later startup step
            // is delayed by at least that much whenever cleanup runs.
            Task.Delay(TimeSpan.FromMinutes(1)).Wait();
        }

        /// <summary>
        /// SystemManager is stopped synchronously first. The rest of shutdown runs on stopTask,
        /// which OnStop waits on for at most 25 seconds before returning to the service control
        /// manager; if the task is slower, it keeps running after OnStop returns.
        /// </summary>
        protected override void OnStop()
        {
            LOG.Debug("On Stop requested.!!");
            try
            {
                SystemManager.Instance.Stop();

                Task stopTask = Task.Run(() =>
                {
                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [ServiceInitTask].");
                        try
                        {
                            // Cancelling first makes the startup sequence stop after its current
                            // step; the wait lets that step end, so no part starts after the steps
                            // below have stopped it.
                            _cTokenSource?.Cancel();
                            serviceInitTask?.Wait();
                        }
                        catch (AggregateException aeex)
                        {
                            // Wait wraps failures in an AggregateException, for example when the
                            // token was cancelled before the startup task began; the task body
                            // catches its own exceptions.
                            foreach (Exception innerException in aeex.Flatten().InnerExceptions)
                            {
                                LOG.Warn($"Error occured in service start: {innerException.Message}");
                            }
                        }
                        catch (Exception aex)
                        {
                            LOG.Warn($"Error waiting for onStart tasks to finish: {aex.Message}");
                        }
                        LOG.Debug("[ServiceInitTask] stopped.");
                    });

                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [ExternalAppCommunicationServer].");
                        // Each part is stopped through a null-conditional call, so a part whose
                        // startup step never ran, or failed before its field was set, is skipped.
                        _externalAppCommunicationServer?.Stop();
                        LOG.Debug("[ExternalAppCommunicationServer stopped.");
                    });

                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [ExternalAppRpcReceiver].");
                        _externalAppRpcReceiver?.Stop();
                        LOG.Debug("[ExternalAppRpcReceiver] stopped.");
                    });

                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [GraphicsProviderCommunicationServer].");
                        _graphicsProviderCommunicationServer?.Stop();
                        LOG.Debug("[GraphicsProviderCommunicationServer] stopped.");
                    });

                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [ThermalProviderCommunicationServer].");
                        _thermalProviderCommunicationServer?.Stop();
                        LOG.Debug("[ThermalProviderCommunicationServer] stopped.");
                    });

                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [MonitorOrchestrator].");
                        _monitorOrchestrator?.StopOrchestrator();
                        LOG.Debug("[MonitorOrchestrator] stopped.");
                    });

                    TimeMethodOnStop(() => _onRequestOrchestrator?.UnRegisterEvents());

                    TimeMethodOnStop(() =>
                    {
                        // Has its own try, so a failure is logged with its own message instead of
                        // TimeMethodOnStop's generic one.
                        try
                        {
                            LOG.Debug("Call for Stoping [InternalAppCommunicationTestServer].");
                            _internalAppTestServer?.Stop();
                            LOG.Debug("[InternalAppCommunicationTestServer] stopped.");
                        }
                        catch (Exception ex)
                        {
                            LOG.Warn($"Failed in stopping InternalAppCommunicationTestServer :: {ex.Message}");
                        }
                    });

                    TimeMethodOnStop(() =>
                    {
                        LOG.Debug("Call for Stoping [NetshNativeApiWorkerThread].");
                        try
                        {
                            // The netsh worker can also be stopped by the StopNetshNativeCommand
                            // custom command; a failure here is logged and shutdown goes on.
                            NetshNativeApiWorkerThread.Instance.Stop();
                        }
                        catch (Exception aex)
                        {
                            LOG.Warn($"Error waiting for [NetshNativeApiWorkerThread] tasks to finish: {aex.Message}");
                        }
                        LOG.Debug("[NetshNativeApiWorkerThread] stopped.");
                    });

                });

                try
                {
                    // In test mode only, sleeps for service.OnStop.Time minutes (0 when unset)
                    // while stopTask keeps running. Example: a value of 2 delays OnStop by two
                    // minutes, and the 25-second limit starts counting only after that.
                    if (TestingProperties.Instance.TestMode)
                    {
                        int stopTimeDebug = TaConfigurationFile.Instance.ReadInt("service.OnStop.Time") ?? 0;
                        LOG.Debug($"Service Onstop debug value :: [{stopTimeDebug}]");
                        Task.Delay(TimeSpan.FromMinutes(stopTimeDebug)).Wait();
                    }
                }
                catch (Exception e)
                {
                    LOG.Warn($"Error in debug on-stop code :: {e}");
                }

                // Wait returns false while stopTask is still running after 25 seconds. OnStop
                // returns either way, and each outcome writes the same entry twice, once with an
                // extra final argument and once without.
                if (!stopTask.Wait(TimeSpan.FromSeconds(25)))
                {
                    EventLogUtils.WriteEntryInEvents("All threads didn't stop within 25 seconds. Returning to SCM",
                                                     EventLogEntryType.Information,
                                                     WindowsEventCodes.WindowsEventCode_43,
                                                     ClientServiceName,
                                                     EventLogEntryType.Error,
                                                     "HPTADiag");
                    EventLogUtils.WriteEntryInEvents("All threads didn't stop within 25 seconds. Returning to SCM",
                                                     EventLogEntryType.Information,
                                                     WindowsEventCodes.WindowsEventCode_43,
                                                     ClientServiceName,
                                                     EventLogEntryType.Error);
                }
                else
                {
                    EventLogUtils.WriteEntryInEvents("All threads stop within 25 seconds. Returning to SCM",
                                                     EventLogEntryType.Information,
                                                     WindowsEventCodes.WindowsEventCode_44,
                                                     ClientServiceName,
                                                     EventLogEntryType.Error,
                                                     "HPTADiag");
                    EventLogUtils.WriteEntryInEvents("All threads stop within 25 seconds. Returning to SCM",
                                                     EventLogEntryType.Information,
                                                     WindowsEventCodes.WindowsEventCode_44,
                                                     ClientServiceName,
                                                     EventLogEntryType.Error);
                }
                LOG.Debug("On Stop finshed.!!");
            }
            catch (Exception ex)
            {
                // Reached by exceptions outside the stop steps, for example from
                // SystemManager.Instance.Stop or the event-log writes, because each step swallows
                // its own failures.
                string logMesg = "Exeception in OnStop(): " + ex;
                EventLogUtils.WriteEntryInEvents(logMesg,
                                                 EventLogEntryType.Information,
                                                 WindowsEventCodes.WindowsEventCode_43,
                                                 ClientServiceName,
                                                 EventLogEntryType.Error,
                                                 "HPTADiag");
                EventLogUtils.WriteEntryInEvents(logMesg,
                                                 EventLogEntryType.Information,
                                                 WindowsEventCodes.WindowsEventCode_43,
                                                 ClientServiceName,
                                                 EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Casts the raw command number directly to TaServiceCommand; a number with no matching
        /// member is logged and falls to default, which does nothing. Replies are appended to the
        /// output file through WriteToOutput.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            TaServiceCommand serviceCommand = (TaServiceCommand)command;
            LOG.Warn($"Received command {command} -> {serviceCommand}");

            switch (serviceCommand)
            {
                case TaServiceCommand.PrintNextExection:
                    // _scheduler is only set by InitScheduler, so before startup reached the scheduler
                    // step no time is printed.
                    WriteToOutput($"Next execution is scheduled to: {_scheduler?.NextRunTime:yyyy-MM-dd HH:mm:ss}");
                    break;
                case TaServiceCommand.ExecuteNow:
                    WriteToOutput("Running client now");
                    ClientManagement.RunNow(null, false);
                    break;
                case TaServiceCommand.CleanAndExecuteNow:
                    // Like ExecuteNow, this passes no arguments and false; the reply text says
                    // providerexecutions.json is deleted first.
                    WriteToOutput("Deleting providerexecutions.json and running client now ");
                    ClientManagement.CleanAndRunNow(null, false);
                    break;
                case TaServiceCommand.DownloadConfigAndUploadFailedFiles:
                    // Runs the HTTP interface action, then the cloud upload; if the first call
                    // throws, the upload is skipped and the error is logged at info level.
                    try
                    {
                        HttpInterfaceHandler httpInterfaceHandler = new HttpInterfaceHandler();
                        httpInterfaceHandler.PerformAction();

                        IHttpInterface uploader = new CloudUploaderHandler();
                        uploader.WebWorker();
                    }
                    catch (Exception e)
                    {
                        LOG.Info($"Error while OnCustomCommand::DownloadConfigAndUploadFailedFiles.Error : {e}");
                    }
                    break;
                case TaServiceCommand.StartNetshNativeCommand:
                    try
                    {
                        // Starting and stopping the netsh worker are separate commands, and a
                        // failure in either is logged at info level with the same message text.
                        NetshNativeApiWorkerThread.Instance.Start();
                    }
                    catch (Exception e)
                    {
                        LOG.Info($"Error while OnCustomCommand::RunNetshNativeCommand.Error : {e}");
                    }
                    break;
                case TaServiceCommand.StopNetshNativeCommand:
                    try
                    {
                        NetshNativeApiWorkerThread.Instance.Stop();
                    }
                    catch (Exception e)
                    {
                        LOG.Info($"Error while OnCustomCommand::RunNetshNativeCommand.Error : {e}");
                    }
                    break;
                default:
                    break;
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Only logon and logoff are handled; every other reason is just logged.
            LOG.Info(changeDescription.Reason.ToString() + "  Session ID: " + changeDescription.SessionId);

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    LOG.Info("User Logon event fired");
                    // The HTTP action and upload run only when user-authenticated proxy is enabled
                    // and computer-authenticated proxy is not; in every other case a logon does
                    // nothing more.
                    if (Proxy.IsEnableUserAuthProxy() && !Proxy.IsEnableComputerAuthProxy())
                    {
                        var client = new HttpInterfaceHandler();
                        try
                        {
                            client.PerformAction();
                            IHttpInterface uploader = new CloudUploaderHandler();
                            uploader.WebWorker();
                        }
                        catch (Exception ex)
                        {
                            LOG.Info("Exception:LogOnEvent " + ex);
                        }
                    }
                    break;
                case SessionChangeReason.SessionLogoff:
                    // Goes to the service's own EventLog rather than to the log4net logger used
                    // elsewhere.
                    EventLog.WriteEntry("User Logoff event fired");
                    break;
                default:
                    break;
            }

        }

        private void WriteToOutput(string message)
        {
            // Each entry starts with a newline and the local time, so the file begins with an
            // empty line and each reply sits on its own line; a write failure propagates to
            // OnCustomCommand.
            File.AppendAllText(OUTPUT_FILE_PATH, $"{Environment.NewLine}{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
        }

        /// <summary>
        /// Links the downloader to the worker and the worker to the resolver publisher, then reads
        /// the local configuration, downloads or copies a new one, and notifies; a failure anywhere
        /// logs an error and skips the remaining calls.
        /// </summary>
        private void InitSmartSupportConfig()
        {
            try
            {
                SmartSupportConfigWorker smartSupportConfigWorker = SmartSupportConfigWorker.Instance;
                SmartSupportConfigDownloader smartSupportConfigDownloader = SmartSupportConfigDownloader.Instance;
                smartSupportConfigDownloader.Attach(SmartSupportConfigWorker.Instance);
                smartSupportConfigWorker.Attach(ProviderConfigResolverPublisher.Instance);
                smartSupportConfigDownloader.ProcessLocalConfig();
                smartSupportConfigDownloader.DownloadOrCopyConfig();
                smartSupportConfigDownloader.Notify();
            }
            catch (Exception e)
            {
                LOG.Error($"Error in ManifestConfigDownloader :: {e.Message}");
            }
        }

        /// <summary>
        /// creats communication named pipe listen on request Jwt
        /// </summary>
        /// <param name="args">args from command line</param>
        internal static void InitArgumentParser(params string[] args)
        {
            // Set as soon as any argument is present, so the finally block ends the process with
            // exit code 5 whether forwarding succeeds, is disabled or throws; with no arguments
            // the method returns and the process continues.
            var exitFlag = false;
            try
            {
                if (args == null || args.Length == 0)
                {
                    LOG.Debug("No argument passed...!!");
                    return;
                }
                else if (args.Length != 0)
                {
                    exitFlag = true;
                }

                LOG.Debug("==== Service exe received an argument(s) ====");
                LOG.Debug($"argument passed :: {string.Join(", ", args)}");

                CryptoUtils.InitEnigmaAlgorithm();

                // Local configuration is loaded only when the configuration object is null or has
                // no values, so a configuration that is already loaded is not read again.
                if (TaConfigurationFile.Instance._jsonObject == null || !TaConfigurationFile.Instance._jsonObject.HasValues)
                {
                    TaConfigDownloader.Instance.Attach(TaConfigurationFile.Instance);
                    TaConfigDownloader.Instance.ProcessLocalConfig();
                }

                var isEnabled = JwtSecurityTokenParser.JwtArgParserInfo.Value.Enable;

                LOG.Debug($"Is argument parser enabled :: {isEnabled}");

                // Arguments are forwarded only when JwtArgParserInfo reports the parser as
                // enabled.
                if (isEnabled == true && args != null)
                {
                    ArgumentParsingHelper.SendArgument(args, out InputAgrsModel inputArgsModel);
                }
            }
            catch (Exception e)
            {
                LOG.Error(e.Message);
            }
            finally
            {
                if (exitFlag)
                {
                    LOG.Debug("==== Service exit.....!! ====");

                    Environment.Exit(5);
                }
            }
        }

        internal void Exit(int exitCode)
        {
            // Commits pending critical events before Environment.Exit, which ends the process
            // without returning, so nothing after this call runs.
            TACriticalEventHelperWrapper.CommitEvents();
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Fetches and log the systemTimeZone on TA client service start
        /// </summary>
        private void LogTimeZone()
        {
            try
            {
                // The time zone is logged on a separately started task, so the final startup step
                // returns at once; the surrounding catch covers only creating and starting that
                // task, not errors inside it. StandardName gives the zone's standard-time name
                // even during daylight saving time.
                new Task(() =>
                {
                    TimeZone systemTimeZone = TimeZone.CurrentTimeZone;
                    string systemTimeZoneInfo = "The Current Time Zone Is " + systemTimeZone.StandardName;
                    LOG.Warn(systemTimeZoneInfo);
                    EventLogUtils.WriteEntryInEvents(systemTimeZoneInfo, EventLogEntryType.Information, WindowsEventCodes.WindowsEventCode_116, ClientServiceName, EventLogEntryType.Information, "HPTADiag");
                    return;
                }).Start();

            }
            catch (Exception e)
            {
                LOG.Debug($"Exception in LogTimeZone, Error :: {e}");
            }

        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container only on explicit disposal and only when it is not
            // null, then lets ServiceBase release its own resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a placeholder name that the constructor replaces right after this call.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "SetInCode";
        }
    }
}
