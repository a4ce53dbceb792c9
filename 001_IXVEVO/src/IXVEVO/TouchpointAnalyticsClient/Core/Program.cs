/*
 * Runs one collection-and-upload pass of an analytics client that has to execute under the SYSTEM
 * account. The constructor parses "--name value" arguments and checks the account, power setup,
 * the executable's own signature and the hash-protected INI files. It requests an exit when any
 * check fails or when the application is disabled. Run then may hand off to a signed updater,
 * loads remote configuration, prepares databases, cloud operations and plugins, and authenticates
 * with the cloud. If consent rules allow, it builds JSON files from data providers and uploads
 * them. File changes are grouped in a versioning transaction that the constructor begins and Run
 * commits, so the constructor must run before Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsDelete;
using IXVEVO.TouchpointAnalyticsClient.Commons.Boot;
using IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment;
using IXVEVO.TouchpointAnalyticsClient.Commons.PluginCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Json;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using IXVEVO.TouchpointAnalyticsClient.Core.PluginCommunication;
using IXVEVO.TouchpointAnalyticsClient.Core.Providers;
using IXVEVO.TouchpointAnalyticsClient.OnChangeTrigger;
using HPAExternalAppLib.Model.ExternalConnectors;
using Microsoft.Win32;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Holds the parsed arguments and settings for one pass. Run passes this object as the consent
    /// helper to AnalyticsShouldHelper.ShouldCollect, which is why it exposes Name.
    /// </summary>
    internal class Program : IAnalyticsConsentHelper
    {
        /// <summary>
        /// Maps each "--" switch to its value, keyed without regard to case, so "--onEnrollment"
        /// and "--ONENROLLMENT" match the same entry. Switches given without a value map to an
        /// empty string.
        /// </summary>
        private readonly Dictionary<string, string> _argsSet;
        /// <summary>
        /// 2097152 is 2 × 1024 × 1024. Run replaces it only in test mode, and only when the test
        /// setting supplies a value.
        /// </summary>
        private int _maxJsonSize = 2097152;
        private static ILog LOG = LogManager.GetLogger(typeof(Program));
        private const string PRE_RELEASE_STATE_ZIP_FORMAT = "{0}\\State.zip";
        private const string PRE_RELEASE_HISTORY_ZIP_FORMAT = "{0}\\History.zip";
        private const string PRE_RELEASE_JSONS_FOLDER_FORMAT = "{0}\\JSONs";
        /// <summary>
        /// Source name passed along with the event log entries written from Run and
        /// InvokeUpdaterIfNeeded.
        /// </summary>
        private const string _className = "Core.Program";
        /// <summary>
        /// Fallback in megabytes that ShrinkTALogs uses when the configuration gives no backlog
        /// size.
        /// </summary>
        private const float DEFAULT_TALOG_BACKLOG_SIZE = 25;
        public static string ProgramFilesFolder = TouchpointAnalyticsClientConstants.ProgramFilesFolder;
        private const string BUNDLED_CONFIG_HASH = "MYeJ2vhAANN9ZVEAhPsa1YvUFuO0esaf9x8rujS5mx1CVaNKTgeCJgjwLRtCbM7gLrpXmOCUJkxwfZPcuEdiSQ==";
	/// <summary>
	/// Created and set up only when setupPowerOptimization is true; otherwise it stays null.
	/// </summary>
	private PowerOptimizations _powerOptmizations;

        /// <param name="args">Arguments, if any.</param>
        /// <param name="mustCheckSignature">Indicates if binary signature check must be executed or not.</param>
        /// <param name="validateIni">Indicates if INI files should be validated or not.</param>
	public Program(string[] args, bool mustCheckSignature = true, bool validateIni = true, bool setupPowerOptimization = true)
        {
            // SplitArgs walks the array and needs it non-null, so a null args becomes an empty
            // array, which gives an empty dictionary.
            _argsSet = new Dictionary<string, string>(SplitArgs(args ?? new string[0]), StringComparer.OrdinalIgnoreCase);

            // Test-only switch that requests an exit with the DISABLED code before any other check
            // runs, so critical log output can be produced on demand.
            if (TestingProperties.Instance.TestEnableCoreCriticalCrash)
            {
                LOG.Error("Forcefully crash TouchpointAnalyticsClient to generate Critical logs.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED, true, false);
            }

            //
            // Force the application to be running under SYSTEM account only.
            // Reference to the details of this: http://stackoverflow.com/q/4023586
            //
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                var message = "Not running under system account. Quitting.";
                LOG.Warn(message);
                TouchpointAnalyticsClientApplication.ExitWithEventLog(TouchpointAnalyticsClientApplication.ExitCode.NOT_RUNNING_UNDER_SYSTEM, message, false);
            }

            // A failure in power setup counts as fatal. The full exception text goes to the log
            // and the event log, and an exit with POWER_OPTIMIZATIONS_ERROR is requested instead
            // of carrying on without it.
            if (setupPowerOptimization)
            {
                try
                {
                    _powerOptmizations = new PowerOptimizations();
                    _powerOptmizations.Setup();
                }
                catch (Exception ex)
                {
                    var message = $"PowerOptimizations::Setup, Error :: {ex}";

                    LOG.Error(message);

                    TouchpointAnalyticsClientApplication.ExitWithEventLog(TouchpointAnalyticsClientApplication.ExitCode.POWER_OPTIMIZATIONS_ERROR,
                                                  message, false);
                }
            }

            // The start banner is logged at Warn level, so the version and the test-mode marker
            // appear even when lower levels are filtered out.
            var testModeText = "RELEASE";
            if (TestingProperties.Instance.TestMode) testModeText += " (TEST MODE)";
            LOG.WarnFormat("Starting {0} ({1}) version {2} (running on CLR {3})",
                            TouchpointAnalyticsClientConstants.ApplicationName,
                            testModeText,
                            TouchpointAnalyticsClientConstants.ApplicationVersion,
                            Environment.Version.ToString());

            // The logged text is the raw argument array, not the parsed dictionary, so values that
            // SplitArgs drops still show here.
            if (args != null)
            {
                LOG.DebugFormat("Arguments: {0} ", string.Join(" ", args));
            }


            //
            // Validate current executable signature!
            //
            if (mustCheckSignature)
            {
                // The running assembly's own file is checked against the expected signer value.
                // When mustCheckSignature is false, both this check and the INI hash validation
                // below are skipped.
                var mainExecutable = new FileInfo(Assembly.GetExecutingAssembly().Location);

                if (!SecurityUtils.VerifyFileSignature(mainExecutable, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                {
                    var fatalMessage = string.Format("Touchpoint Analytics Client executable didn't pass digital signature validation. Execution aborted: [{0}]",
                                                     mainExecutable.FullName);

                    EventLogUtils.WriteEntryInEvents(fatalMessage, EventLogEntryType.Error, WindowsEventCodes.ConsentInvalid);

                    LOG.Fatal(fatalMessage);

                    TouchpointAnalyticsClientApplication.ExitWithEventLog(TouchpointAnalyticsClientApplication.ExitCode.SELF_VALIDATION_FAILED, fatalMessage, false);
                }
            }

            // Stores in the shared context whether the process is elevated, for later code to
            // read.
            TouchpointAnalyticsClientContext.Instance.Elevated = ElevatedProcessVerifier.IsProcessElevated(Process.GetCurrentProcess());

            //
            // Migrate the v3 data if needed...
            //
            NonMainTasks.MigrateV3DataIfNeeded();

            //
            // Before trying to access any files, start the file versioning transaction!
            //
            FileVersioning.Instance.BeginTransaction();

            //
            // Validate INI files...
            //
            if (mustCheckSignature & validateIni)
            {
                // The state INI is checked against the hash store. A file missing from the store
                // and a file whose hash differs are both reset, but only a mismatch is reported as
                // tampering in the event log. A match leaves the file as it is.
                var validationResult = HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile);
                if (validationResult == HashStore.HashMatchingResult.DoesNotExistInHash)
                {
                    LOG.Debug("STATE INI does not exist in hash store, deleting it");
                    // Delete it and create a new one
                    TouchpointAnalyticsClientStateIni.Reset();
                }
                else if (validationResult == HashStore.HashMatchingResult.DoesntMatch)
                {
                    var tamperWarning = "-- SECURITY WARNING -- TouchpointAnalyticsClientState.ini has been tampered with, resetting it";
                    LOG.Warn(tamperWarning);
                    EventLogUtils.WriteEntryInEvents(tamperWarning, EventLogEntryType.Error, WindowsEventCodes.EventLogCorruption);
                    // Create a new one
                    TouchpointAnalyticsClientStateIni.Reset();
                }

                // Runs the same check for the properties INI. A reset of this file is followed by
                // shutting logging down and initialising it again, a step the state INI branch
                // does not take.
                validationResult = HashStore.Instance.Validate(TouchpointAnalyticsClientPropertiesIni.BackingFile);
                if (validationResult == HashStore.HashMatchingResult.DoesNotExistInHash)
                {
                    LOG.Debug("PROPERTIES INI does not exist in hash store, deleting it");
                    // Delete it and create a new one
                    TouchpointAnalyticsClientPropertiesIni.Reset();
                    LogManager.Shutdown();
                    TaLogManagement.InitializeLog(false);
                }
                else if (validationResult == HashStore.HashMatchingResult.DoesntMatch)
                {
                    var tamperWarning = "-- SECURITY WARNING -- TouchpointAnalyticsClientProperties.ini has been tampered with, resetting it";
                    LOG.Warn(tamperWarning);
                    EventLogUtils.WriteEntryInEvents(tamperWarning, EventLogEntryType.Error, WindowsEventCodes.EventLogCorruption);
                    // Create a new one
                    TouchpointAnalyticsClientPropertiesIni.Reset();
                    LogManager.Shutdown();
                    TaLogManagement.InitializeLog(false);
                }
            }

            //
            // Check if the application is even enabled BEFORE grabbing the cloud poking the server...
            //
            if (!TouchpointAnalyticsClientProperties.ApplicationEnabled)
            {
                // This check runs before any cloud contact. A disabled application requests an
                // exit with the DISABLED code and gives the message to the event log.
                var fatalMessage = "IXVEVO Touchpoint Analytics Client is Disabled. It will now halt.";
                LOG.Info(fatalMessage);
                TouchpointAnalyticsClientApplication.ExitWithEventLog(TouchpointAnalyticsClientApplication.ExitCode.DISABLED, fatalMessage, false);
            }

            // Only logs connectivity; the result does not change the flow here.
            LOG.InfoFormat("Internet connection {0} available", (NetworkUtils.InternetConnectionAvailable) ? "is" : "isn't");

	}

        
        /// <summary>
        /// Identifies this consent helper by the fixed text "Program".
        /// </summary>
        public string Name => nameof(Program);

	/// <summary>
	/// Builds the switch dictionary. Example: ["x", "--a", "v", "--b", "--c"] skips "x", maps --a
	/// to "v" and skips past "v", maps --b to "" because "--c" follows it, and maps --c to ""
	/// because nothing follows it. Text that is neither a switch nor the value right after one is
	/// ignored.
	/// </summary>
	private static Dictionary<string, string> SplitArgs(string[] args)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++)
            {
                //
                // Don't cause an exception if we have an -- at the end of the args!
                // EX: --command param1 param2 --
                //
                if (!args[i].StartsWith("--")) continue;

                //
                // This is a correct parameter, the next one isn't!
                //
                var nextParam = args.ElementAtOrDefault(i + 1) ?? string.Empty;
                // When the next item is itself a switch it isn't taken as a value, so it gets its
                // own pass of the loop.
                if (nextParam.StartsWith("--"))
                {
                    result[args[i]] = string.Empty;
                    continue;
                }

                //
                // This is a correct parameter!
                //
                result[args[i]] = nextParam;
                // Steps over the consumed value so it isn't read as a key. A later repeat of the
                // same switch overwrites the earlier value.
                i++;
            }

            return result;
        }

        //
        // <summary>Gets your preferred registry value.</summary>
        //
        private string GetRegValue(string RegPath, string RegKey)
        {
            // Reads under HKEY_LOCAL_MACHINE. A missing subkey, a missing value or any exception
            // all yield an empty string, which callers compare or parse. Values come back through
            // ToString, so a DWORD 3 returns as "3".
            string RetValue = string.Empty;
            try
            {
                using (RegistryKey mLocalMachineRegistryKey = Registry.LocalMachine.OpenSubKey(RegPath))
                {
                    if (mLocalMachineRegistryKey != null)
                    {
                        object oRegValue = mLocalMachineRegistryKey.GetValue(RegKey);
                        if (oRegValue != null)
                        {
                            RetValue = oRegValue.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while fetching registry key", ex);
            }
            return RetValue;
        }

        /// <summary>
        /// Returns true only when the write finished. When the subkey is missing, OpenSubKey gives
        /// null and SetValue throws inside the try; that and any other error are logged and give
        /// false. An existing value is overwritten.
        /// </summary>
        private bool SetRegValue(string RegPath, string RegKey, string RegValue, RegistryValueKind registryValueKind)
        {
            bool bRetValue = false;
            try
            {
                //We must specify true when using RegistryKey.SetValue if the value already exists,
                //otherwise the value is unchanged.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPath, true))
                {
                    key.SetValue(RegKey, RegValue, registryValueKind);
                }
                bRetValue = true;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while setting registry key", ex);
            }
            return bRetValue;
        }

        /// <summary>
        /// Attaches the worker as an observer, processes the local configuration, downloads or
        /// copies a configuration, then notifies observers. Attach has to come before Notify for
        /// the worker to be told. Any exception is logged and the pass goes on without it.
        /// </summary>
        private void InitSmartSupportConfig()
        {
            try
            {
                var smartConfigDownloaderObject = SmartSupportConfigDownloader.Instance;
                smartConfigDownloaderObject.Attach(SmartSupportConfigWorker.Instance);
                smartConfigDownloaderObject.ProcessLocalConfig();
                smartConfigDownloaderObject.DownloadOrCopyConfig();
                smartConfigDownloaderObject.Notify();
            }
            catch (Exception ex)
            {
                LOG.Error("Error in ManifestConfigDownloader :: " + ex.Message);
            }
        }

        /// <summary>
        /// Method to log fatal message in logs and event viewer, then exit the application
        /// </summary>
        private static void LogFatalMsg(string fatalMessage, WindowsEventCodes eventCode, TouchpointAnalyticsClientApplication.ExitCode exitCode)
        {
            // Writes to the application log first, then to the event log, then requests an exit
            // with the given code.
            LOG.Fatal(fatalMessage);
            EventLogUtils.WriteEntryInEvents(fatalMessage, EventLogEntryType.Error, eventCode);

            TouchpointAnalyticsClientApplication.Exit(exitCode, true, false);
        }

        /// <summary>
        /// Invoke Updater part if 
        /// 1. if parent is not the installer
        /// 2. if Updater is valid file. 
        /// </summary>
        private void InvokeUpdaterIfNeeded()
        {
            // An enrollment pass never launches the updater.
            if (_argsSet.ContainsKey("--onEnrollment")) return;

            Process ParentProcess = ProcessUtils.GetParentProcess();
            LOG.Info("Parent process is: " + (ParentProcess == null ? "[NULL]" : ParentProcess.ProcessName));
            string InstallerExeName = Path.GetFileNameWithoutExtension(TouchpointAnalyticsClientConstants.InstallerExeName);
            // The updater starts only when this process was not launched by the installer itself.
            // Names are compared without the extension and without regard to case. A parent that
            // can't be found counts as "not the installer".
            if (ParentProcess == null || ParentProcess.ProcessName.ToLower() != InstallerExeName.ToLower())
            {
                string filePath = TouchpointAnalyticsClientConstants.InstallerPath;
                // With no installer path configured, Run goes on without updating.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    LOG.Info("No valid " + InstallerExeName + " path found.");
                    return;
                }

                FileInfo UpdaterFile = new FileInfo(Path.Combine(filePath, TouchpointAnalyticsClientConstants.InstallerExeName));
                LOG.Info(string.Format("{0} is exists at path '{1}' :: [{2}]", InstallerExeName, UpdaterFile?.FullName, UpdaterFile.Exists));
                if ((UpdaterFile.Exists == false))
                {
                    LOG.Info("Avoid to run " + InstallerExeName + "..!!");
                    return;
                }

                // The updater is launched through cmd.exe. /C runs the line and closes, "timeout
                // 5" waits five seconds, and only then does the updater start with --run. That
                // wait gives this process time to exit first.
                string CmdFilename = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";
                string UpdaterCmd = $"/C timeout 5 & \"{UpdaterFile.FullName}\" --run";

                // An updater that fails the signature check is only reported as information, and
                // the pass continues without updating.
                if (!SecurityUtils.VerifyFileSignature(UpdaterFile, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                {
                    string UnSignedMsg = "Installer/Updater EXE is not signed by IXVEVO.";
                    LOG.Info(UnSignedMsg);
                    EventLogUtils.WriteEntryInEvents(UnSignedMsg, EventLogEntryType.Information, WindowsEventCodes.ConsentInvalid, _className, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                    return;
                }

                // The child runs hidden, without shell execution, in the temp folder.
                ProcessStartInfo StartInfo = new ProcessStartInfo();
                StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                StartInfo.CreateNoWindow = true;
                StartInfo.UseShellExecute = false;
                StartInfo.WorkingDirectory = Path.GetTempPath();
                StartInfo.FileName = CmdFilename;
                StartInfo.Arguments = UpdaterCmd;
                LOG.Info("Quitting and running updater.");

                // Logging is shut down before the child starts, and an exit is requested right
                // after the start.
                TaLogManagement.ShutdownLog();
                Process.Start(StartInfo);
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, !HashStore.Instance.EvilAfoot, false);
            }
        }

        /// <summary>
        /// To Read metadata and collect data, parse into JSON file, Recover DaaS installation if needed. upload files to cloud
        /// </summary>
        internal void Run()
        {
            // Each stage has its own try/catch, so a failing stage is logged and the next one
            // still runs. The outer catch logs anything else, and the finally block requests a
            // SUCCESS exit whenever control leaves the try.
            try
            {
                InvokeUpdaterIfNeeded();

                //
                // First try to connect app to TA service via named pipe. This will make sure that
                // core.exe doesn't start if system is shutting down.
                //
                var taConfig = TaConfigurationFile.Instance;
                // ReadBool returns a nullable value. Comparing with "== true" treats a missing
                // setting as false, so the service check runs only when the setting is explicitly
                // true.
                var isShuttingDown = taConfig.ReadBool("general.isShuttingDown");
                TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.InterProcessCommunication ipc = null;
                try
                {
                    if (isShuttingDown == true)
                    {
                        LOG.Info("Toggle is enabled for shutdown process. Trying connecting to TA service.");
                        ipc = new TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.InterProcessCommunication();
                        // An exit is requested only when the pipe connection failed and the
                        // service is also not running. Either one alone lets the pass continue,
                        // and errors here are logged and ignored.
                        if (ipc.NamePipeConnected == false && ipc.IsTAServiceRunning() == false)
                        {
                            LOG.Info("Exiting core as can't connect to TA service using named pipe and TA service is not running");
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("Exception while connecting TA Service via Namped-pipe. Exception :: " + ex.Message);
                } 
                // Each Init step catches and logs its own errors, so a failed step does not stop
                // the ones after it.
                InitSmartSupportConfig();
                InitCCConfig();

                ForceDaasRecovery();

                UpdateCoreProcessPriority();

                //DatabaseManagementOrchestrator  at first so that db of consent is created before it is being used inside Json Builder
                InitDatabaseMgtService();

                InitCloudOpsService();
             
                InitPluginCommunicationService();

                ShrinkTALogs();

                //
                // Define the max JSON size
                //
                if (TestingProperties.Instance.TestMode)
                    _maxJsonSize = TestingProperties.Instance.MaxJsonSize ?? _maxJsonSize;

                //
                // V3 update cleanup ...
                //
                NonMainTasks.DisableV3Task();

                // The same handler both authenticates and later uploads, so the SkipUpload flag
                // set during enrollment affects the upload step.
                var cloudUploaderHandler = new CloudUploaderHandler();
                
                //
                // Authenticate first ...
                //
                try
                {
                    // The cloud's answer can uninstall or disable the application, stop uploads,
                    // or do nothing; any other level falls to default and the pass continues.
                    switch (cloudUploaderHandler.Authenticate())
                    {
                        case ControlInterventionLevel.UnableToUninstall:
                            // A successful uninstall requests an exit with UNINSTALL_SUCCESS.
                            // Otherwise the application disables its future runs.
                            if (NonMainTasks.Uninstall())
                            {
                                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNINSTALL_SUCCESS, true, false);
                            }

                            LOG.Fatal("*** WARNING | UNABLE TO UNINSTALL APPLICATION, DISABLING FUTURE EXECUTIONS! | WARNING ***");
                            TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;
                            // The commit comes before the exit request so that the disabled flag
                            // is committed in the transaction begun in the constructor.
                            FileVersioning.Instance.Commit();
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNABLE_TO_UNINSTALL, true, false);
                            
                            break;
                        case ControlInterventionLevel.DisabledByConfiguration:
                            LOG.Fatal("*** WARNING | APPLICATION REMOTELY DISABLED! | WARNING ***");
                            TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;
                            FileVersioning.Instance.Commit();
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED_BY_CONFIGURATION, true, false);

                            break;
                        case ControlInterventionLevel.DisableTransmissions:
                            LOG.Warn("*** WARNING | PERMANENTLY DISABLING ALL UPLOADS! | WARNING ***");
                            // There is no commit here. The flag is committed with the other
                            // changes near the end of Run, and collection can still go ahead.
                            TouchpointAnalyticsClientStateIni.TransmissionEnabled = false;

                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An authentication failure is only logged, and the pass still reaches the
                    // collection decision.
                    LOG.Warn("Error while execution the cloud manager authentication process. Details: " + ex.Message);
                }

                List<FileInfo> result = null;
                HPPrivacyHelper.HandleAppRemoval();
                // Passes this object as the consent helper. When the answer is no, nothing is
                // collected or uploaded and only an event is written.
                if (AnalyticsShouldHelper.ShouldCollect(this, LOG))
                {
                    LOG.Warn("ShouldCollect: True. Collecting data");

                    var runningOnEnrollment = false;
                    if (_argsSet.ContainsKey("--onEnrollment"))
                    {
                        runningOnEnrollment = true;
                    }
                    try
                    {
                        // Check if system is shutting down.
                        if (!SystemManager.Instance.NotifyCoreStatus())
                        {
                            // Reporting core status also reveals a system shutdown. A false result
                            // requests an exit before any provider work.
                            LOG.Info("System is shutting down not running providers and exiting application. ");
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, false);

                            return;
                        }
                    
                        IProviderLoader loader = null;

                        // An enrollment pass uses a loader that collects no data and marks the
                        // handler to skip upload, so only the setup steps above take effect.
                        if (runningOnEnrollment)
                        {
                            loader = new NoDataCollectionProviderLoader();
                            cloudUploaderHandler.SkipUpload = true;
                        }
                        else
                        {
                            var coreProviderLoader = new CoreProviderLoader(new string[0]);

                            var coreProviders = coreProviderLoader.LoadProviders() ?? new List<Provider>();
                            // ToDictionary throws when two providers share a DataClassKey. That
                            // exception reaches the catch below, result stays null, and nothing is
                            // uploaded.
                            var Providers = coreProviders.ToDictionary(item => item.DataClassKey, item => item);

                            IEnumerable<string> ProviderList = null;

                            try
                            {
                                // The change monitor collects data for the providers it watches
                                // and lists which ones the regular pass should skip. If it fails,
                                // the list stays null and no provider is excluded.
                                OnChangeTriggerMonitorExecuter.CoreInstance.CollectCoreProviderData(Providers);
                                ProviderList = OnChangeTriggerMonitorExecuter.CoreInstance.ProviderSkipToCollectData;
                            }
                            catch (Exception e)
                            {
                                LOG.Debug($"Error in [OnChangeTriggerMonitorExecuter]. Exception :: {e}");
                            }

                            loader = new CoreWithExcludingOnChangeMonitorProvider(Providers, ProviderList ?? new string[0]);
                        }

                        var jsonBuilder = new JsonBuilder(loader);
                        result = jsonBuilder.GetFilesForProviders();
                    }
                    catch (Exception ex)
                    {
                        var message = "Exception while generating JSON: " + ex.Message;
                        LOG.Error(message, ex);
                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.DataPullException, _className);
                    }

                    // Check if system is shutting down before uploading data.
                    if (!SystemManager.Instance.NotifyCoreStatus())
                    {
                        // Shutdown is checked again after JSON building, so no upload starts while
                        // the system is going down.
                        LOG.Info("system is shutting down not running providers and exiting application.");
                        TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, false);

                        return;
                    }

                    try
                    {
                        // Upload runs only when at least one file was produced, using the latest
                        // cloud configuration. A null result and an empty one both just write an
                        // event.
                        if (result != null && result.Count > 0)
                        {
                            var cloudConfig = AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig();
                            cloudUploaderHandler.Process(cloudConfig, result, false);
                        }
                        else
                        {
                            EventLogUtils.WriteEntryInEvents("No data file to upload", EventLogEntryType.Information, WindowsEventCodes.NoUploadFileFound, _className);
                        }
                    }
                    catch (Exception ex)
                    {
                        var message = "Exception while uploading data: " + ex.Message;
                        LOG.Error(message, ex);
                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.UploadExceptionInCore);
                    }
                }
                else
                {
                    var message = "ShouldCollect: False. No data will be collected/uploaded";
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.CoreCollectionDisabled, _className);
                    LOG.Warn(message);
                }

                // Commits every file change made during this pass, including flags set during
                // authentication.
                FileVersioning.Instance.Commit();

                // Generated JSON files are deleted after the upload step unless the test settings
                // ask to keep them.
                if (TestingProperties.Instance.JsonRetention == false) result?.ForEach(file => { file.Delete(); });

                // Ends GPU helper processes whose parent is this process. Errors are ignored
                // because the step isn't essential.
                KillChildProcess();
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
            }
            finally
            {
                LOG.InfoFormat("Finishing {0}", TouchpointAnalyticsClientConstants.ApplicationName);
                // Runs even after an exception in the try, so the pass always ends with a SUCCESS
                // exit request.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, false, false);
            }
        }

        /// <summary>
        /// Loads external plugins, using the lambda as the factory for each exported type. The
        /// factory returns null for a null type, for a type that doesn't implement
        /// IExternalDataProcessingNotifier, or when construction throws. Otherwise it wraps the
        /// instance with its Name and Type. Activator.CreateInstance needs a public parameterless
        /// constructor.
        /// </summary>
        private void InitPluginCommunicationService()
        {
            LOG.Debug("Starting InitPluginCommunicationService");
            try
            {
                LOG.Debug("Attempting to initialize and execute ExternalDataProcessingPluginLoader");

                ExternalDataProcessingPluginLoader.Instance.LoadAndExecute(
                    t =>
                    {
                        ExternalDataProcessingActivatorsType result = null;

                        try
                        {
                            if (t == null)
                            {
                                LOG.Warn("No valid exportedType send as input");
                                return result;
                            }

                            LOG.Debug($"Processing type '{t.FullName}' in the activator function.");
                            LOG.Debug($"Attempting to create an instance of '{t.FullName}' using Activator.");

                            var obj = Activator.CreateInstance(t);
                            if (obj is IExternalDataProcessingNotifier processor)
                            {
                                LOG.Debug($"Successfully created an instance of '{t.FullName}'.");

                                result = new ExternalDataProcessingActivatorsType
                                {
                                    Name = processor.Name,
                                    Type = t,
                                    TypeObject = processor
                                };

                                LOG.Debug($"Activator details: Name = {result.Name}, Type = {result.Type}");
                            }
                            else
                            {
                                LOG.Warn($"Type '{t.FullName}' does not implement IExternalDataProcessingNotifier.");
                            }
                        }
                        catch (Exception e)
                        {
                            LOG.Error($"Error occurred while creating an instance of '{t.FullName}': {e}");
                        }

                        return result;
                    });

                LOG.Debug("Successfully executed ExternalDataProcessingPluginLoader");
            }
            catch (Exception e)
            {
                LOG.Error($"An error occurred during InitPluginCommunicationService execution: {e}");
            }
            finally
            {
                LOG.Debug("Completed InitPluginCommunicationService");
            }
        }

        private void KillChildProcess()
        {
            try
            {
                new GPUProcessInfoHandler().KillGpuProcessByParentId(Process.GetCurrentProcess().Id);
            }
            catch
            {
                //Fail silently as task is not important but may be useful
            }
        }

        /// <summary>
        /// Compares the installed agent version read from the registry with two versions from the
        /// configuration. If it equals the recover version, a persisted data file is deleted. If
        /// forcing is on and the installed version is older, registry flags are set and two
        /// services are restarted. Any failure is logged as a warning.
        /// </summary>
        private void ForceDaasRecovery()
        {
            try
            {
                bool? ForceTPM = TaConfigurationFile.Instance.ReadBool("TPMKeys.ForceTPMHwKey");
                string NewTPMBuildVersion = TaConfigurationFile.Instance.ReadString("TPMKeys.NewTPMBuildVersion");
                string NewTPMRecoverBuildVersion = TaConfigurationFile.Instance.ReadString("TPMRecoverKeys.NewTPMBuildVersion");
                string TPMCloudAgentProdCode = "{24CB35EB-F445-4061-8C3A-67D5631996C5}";

                string MSICodeFullPath = string.Empty;
                // Chooses the uninstall key that holds the installed version. When
                // IsTMMSIInstalled is true, the product code comes from an upgrade-code lookup,
                // and an empty lookup leaves the path empty; otherwise the fixed product code is
                // used. A 64-bit OS uses the WOW6432Node path.
                if (IsTMMSIInstalled())
                {
                    string tmProductCode = TaInstallerUtils.GetProductcodefromUpgradecode("{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}");
                    if (!string.IsNullOrEmpty(tmProductCode))
                    {
                        MSICodeFullPath = Environment.Is64BitOperatingSystem ?
                            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + tmProductCode :
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + tmProductCode;
                    }
                }
                else
                {
                    MSICodeFullPath = Environment.Is64BitOperatingSystem ?
                        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + TPMCloudAgentProdCode :
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + TPMCloudAgentProdCode;
                }

                string TPMAgentCurrFullPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
                string TPMPolicyCurrFullPath = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
                Version InstalledTPMBuildVersion = new Version(GetRegValue(MSICodeFullPath, "DisplayVersion"));
                Version NewTPMBuildVer = new Version(NewTPMBuildVersion);
                Version NewTPMRecoverBuildVer = new Version(NewTPMRecoverBuildVersion);
                // A failed delete is logged, and the version comparison below still runs.
                if (InstalledTPMBuildVersion == NewTPMRecoverBuildVer)
                {
                    try
                    {
                        FileSystemUtils.DeleteFile(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath);
                    }
                    catch (Exception e)
                    {
                        LOG.Info("Exception while deleting DAAS Persisted deviceInfo file " + e.Message);
                    }
                }
                // GetValueOrDefault treats a missing force setting as false.
                if (ForceTPM.GetValueOrDefault() && InstalledTPMBuildVersion < NewTPMBuildVer)
                {
                    //Registry key values set to force HWID MAC and UUID retreivals plus kick off HW enrollment
                    string HwEnrollmentSet = GetRegValue(TPMAgentCurrFullPath, "HwIdEnrollment");
                    string TPMAgentHWProviderID = GetRegValue(TPMPolicyCurrFullPath, "deviceID");
                    // Registry flags change only when a device ID exists and HwIdEnrollment reads
                    // "false" in any case. The service restart below happens whenever the outer
                    // condition holds, whether or not these flags changed.
                    if (!string.IsNullOrWhiteSpace(TPMAgentHWProviderID) && HwEnrollmentSet.Trim().ToLower().Equals("false"))
                    {
                        //set HwIdEnrollment to True
                        SetRegValue(TPMAgentCurrFullPath, "HwIdEnrollment", "True", RegistryValueKind.String);
                        //Check if the PersistedRetryCount is >0.
                        //If so, set PersistedRetryCount=0, this will force TPM to re-check HW info from WMI
                        int PersistRetryVal = 0;
                        // A missing or non-numeric count parses as 0 and is left unchanged.
                        int.TryParse(GetRegValue(TPMAgentCurrFullPath, "PersistedRetryCount"), out PersistRetryVal);
                        if (PersistRetryVal > 0)
                        {
                            SetRegValue(TPMAgentCurrFullPath, "PersistedRetryCount", "0", RegistryValueKind.DWord);
                        }
                        //Set DeviceEnrolled to True again
                        if (GetRegValue(TPMAgentCurrFullPath, "DeviceEnrolled").Trim().ToLower().Equals("false"))
                        {
                            SetRegValue(TPMAgentCurrFullPath, "DeviceEnrolled", "True", RegistryValueKind.String);
                        }
                    }

                    //Restart IXVEVO DaaS(TechPulse) agent and watchdog
                    try
                    {
                        // Each service gets a 120000 ms budget shared by its stop and its start.
                        // Example: if stopping takes 30000 ms by TickCount, the start wait gets
                        // 90000 ms. A WaitForStatus timeout throws into the catch below, which
                        // also skips the watchdog restart.
                        int ServiceTimeout = 120000;
                        using ServiceController TPMAgentController = new ServiceController("hpLHAgent");
                        using ServiceController TPMWatchdogController = new ServiceController("hpLHWatchdog");

                        //Restart  IXVEVO TPMUpdate Agent service aka hpLHAgent, this will get our HW info to TPM
                        var AgentRestartStart = Environment.TickCount;
                        var AgentRestartTimeout = TimeSpan.FromMilliseconds(ServiceTimeout);
                        if (TPMAgentController.Status == ServiceControllerStatus.Running)
                        {
                            TPMAgentController.Stop();
                            TPMAgentController.WaitForStatus(ServiceControllerStatus.Stopped, AgentRestartTimeout);
                        }

                        var AgentStopStart = Environment.TickCount;
                        AgentRestartTimeout = TimeSpan.FromMilliseconds(ServiceTimeout - (double)(AgentStopStart - AgentRestartStart));
                        // Start is attempted only from Stopped, so a service left in a pending
                        // state is not started.
                        if (TPMAgentController.Status == ServiceControllerStatus.Stopped)
                        {
                            TPMAgentController.Start();
                            TPMAgentController.WaitForStatus(ServiceControllerStatus.Running, AgentRestartTimeout);
                        }

                        //Restart IXVEVO TPMUpdate Watchdog service aka hpLHWatchdog, this will get our HW info to TPM
                        var WatchdogRestartStart = Environment.TickCount;
                        var WatchdogRestartTimeOut = TimeSpan.FromMilliseconds(ServiceTimeout);
                        if (TPMWatchdogController.Status == ServiceControllerStatus.Running)
                        {
                            TPMWatchdogController.Stop();
                            TPMWatchdogController.WaitForStatus(ServiceControllerStatus.Stopped, WatchdogRestartTimeOut);
                        }

                        var WatchdogStopStart = Environment.TickCount;
                        WatchdogRestartTimeOut = TimeSpan.FromMilliseconds(ServiceTimeout - (double)(WatchdogStopStart - WatchdogRestartStart));
                        if (TPMWatchdogController.Status == ServiceControllerStatus.Stopped)
                        {
                            TPMWatchdogController.Start();
                            TPMWatchdogController.WaitForStatus(ServiceControllerStatus.Running, WatchdogRestartTimeOut);
                        }

                        //uninstall/install process will take care of a TPM policy recovery. Nothing required from us
                    }
                    catch (Exception e2)
                    {
                        LOG.Warn("Exception happened while trying to restart IXVEVO DaaS(TechPulse) services. Message: " + e2.Message);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Exception happened while trying to recover IXVEVO DaaS(TechPulse) installation. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the uninstall key for the fixed product code can't be opened in
        /// the 32-bit view. When the key exists, it returns false and ForceDaasRecovery reads the
        /// version straight from that key.
        /// </summary>
        private static bool IsTMMSIInstalled()
        {
            bool result = false;
            // The 32-bit agent is registered in the 32-bit view (WOW6432Node on a 64-bit OS),
            // where ForceDaasRecovery also reads its version.
            var regView = RegistryView.Registry32;
            using (var rk = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, regView,
                    Path.Combine("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "{24CB35EB-F445-4061-8C3A-67D5631996C5}")))
            {
                if (rk == null)
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// The configured text is parsed by enum name, with case mattering in this overload, and
        /// numeric text is also accepted. "BelowNormal" lowers the priority. "belownormal", empty
        /// or missing text leaves the current priority as it is rather than forcing Normal. A value
        /// the system rejects throws on assignment and is only logged.
        /// </summary>
        private static void UpdateCoreProcessPriority()
        {
            bool isValid = false;
            ProcessPriorityClass priority = ProcessPriorityClass.Normal;
            try
            {
                string taCoreProcessPriority = "ProviderThrottle.taCoreProcessPriority";
                var configValue = TaConfigurationFile.Instance.ReadString(taCoreProcessPriority);

                if (Enum.TryParse(configValue, out ProcessPriorityClass outObject))
                {
                    LOG.Info($"CoreProcessPriority set in config.Set ProcessPriority of core is '{outObject}'");
                    priority = outObject;
                    isValid = true;
                }
                else
                {
                    LOG.Debug($"Unable to get CoreProcessPriority value from config. Key : '{taCoreProcessPriority}', value : '{configValue}'.Set default ProcessPriority of core is '{priority}'");
                }
            }
            catch (Exception ex)
            {
                LOG.Debug($"Error while getting CoreProcessPriority set default ProcessPriority of core is '{priority}'.Exception : {ex}");
            }

            try
            {
                if (isValid)
                    Process.GetCurrentProcess().PriorityClass = priority;
            }
            catch (Exception ex)
            {
                LOG.Debug($"Error while updating CoreProcessPriority.Exception : {ex}");
            }
        }

        /// <summary>
        /// This function calculate difference of kb in configured mb and TA logs and try to delete files so that backlog size be less than configured value.
        /// Default backlog size of TAlogs is 25 MB 
        /// </summary>
        private void ShrinkTALogs()
        {
            try
            {
                //Get backlog size from TAConfigurationFile
                // If the config value is missing, the 25 MB default is used.
                var logBacklogSizeConfig = TaConfigurationFile.Instance.ReadFloat("general.TAbacklogSizeMB") ?? DEFAULT_TALOG_BACKLOG_SIZE;

                var directoryPath = new DirectoryInfo(TouchpointAnalyticsClientConstants.ApplicationLogPath);

                if (directoryPath.Exists)
                {
                    // The manager is created only for the work its constructor does; no reference
                    // is kept. A missing log folder skips shrinking.
                    new FolderSizeManager(directoryPath, logBacklogSizeConfig);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception in ShrinkTALogs: " + ex.Message);
            }
        }

        private void InitDatabaseMgtService()
        {
            try
            {
                // Failures are logged as warnings, and Run moves on to the cloud operations step.
                DatabaseManagementOrchestrator.Instance.LoadAndExecute();
            }
            catch (Exception ex)
            {
                LOG.Warn("Error while Initialize DatabaseManagementOrchestrator. Exception :: " + ex.Message);
            }
        }

        private void InitCloudOpsService()
        {
            try
            {
                // Failures are logged as warnings, and Run moves on to plugin loading.
                CloudOperationsOrchestrator.Instance.LoadAndExecute();
            }
            catch (Exception ex)
            {
                LOG.Warn("Error while Initialize CloudOperationsOrchestrator. Exception :: " + ex.Message);
            }
        }

        private void InitCCConfig()
        {
            try
            {
                // Builds an observer chain in which the downloader notifies the configuration file
                // and the file notifies the consent manager. The local configuration is processed
                // first, then a download is tried. Notify runs last, so the chained observers see
                // the final state. Any failure is logged and Run continues.
                var ccFile = new ConsentConfigurationFile();
                ccFile.Attach(NetworkOfficeConsentConfigManager.Instance);

                var ccDownloader = ConsentConfigurationDownloader.Instance;
                ccDownloader.Attach(ccFile);


                ccDownloader.ProcessLocalConfig();
                ccDownloader.DownloadConsentConfig();
                ccDownloader.Notify();
            }
            catch (Exception ex)
            {
                LOG.Error("Error in CC-Config :: " + ex.Message);
            }
        }
    }
}
