using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Touchpoint Analytics Client Application class. Contains helper functions for application workflow and exiting logic.
    /// </summary>
    class TouchpointAnalyticsClientApplication
    {
        /// <summary>
        /// Helelpr method to exit the application
        /// </summary>
        /// <param name="exitCode">The exit code to return on Exit</param>
        internal static void Exit(ExitCode exitCode, bool updateHash = true, bool killGPUProcesses = false)
        {
            //this generates errors when *another* process is modifying the hashstore ...
            if (updateHash)
            {
                // HashStore is reached by reflection on the commons dll beside the entry assembly.
                // Save is a non-public instance method on the static Instance. Any failure is
                // swallowed so the exit still happens.
                try
                {
                    //Wish I could do this without the assembly load bs...
                    FileInfo info = new FileInfo(Assembly.GetEntryAssembly().Location);
                    // The path is built from the entry assembly location, not the working
                    // directory, so a service started from another folder still finds the dll.
                    String fullPath = Path.Combine(info.DirectoryName, "TouchpointAnalyticsClientCommons.dll");
                    var assembly = System.Reflection.Assembly.LoadFile(fullPath); //this is required or mscorlib generates permisison errors dynamically...
                    var type = assembly.GetType("IXVEVO.TouchpointAnalyticsClient.Commons.Security.HashStore"); //Workaround for not getting info from V.4 Due to TACriticalEventHelperWrapper Instantiation
                    // Instance is read with a null target because it is a static property. Save is
                    // then invoked on that object with no arguments.
                    var instance = type.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null);
                    type.GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, new object[] { });
                }
                catch (Exception)
                {
                    //careful - wrapper might not be inited if exit is called within config file instantiation
                }
            }

            // Only GPU processes whose parent is this process are killed, before this process ends
            // and leaves them orphaned.
            if (killGPUProcesses)
            {
                try
                {
                    // Errors are swallowed like the hash save above, so a failing handler cannot
                    // stop the exit.
                    GPUProcessInfoHandler gpuHandler = new GPUProcessInfoHandler();
                    gpuHandler.KillGpuProcessByParentId(Process.GetCurrentProcess().Id);
                }
                catch (Exception)
                {
                    //careful - wrapper might not be inited if exit is called within config file instantiation
                }
            }

            // Environment.Exit ends the process and nothing after it runs. Pending critical events
            // must be committed first or they are lost.
            TACriticalEventHelperWrapper.CommitEvents();
            // The enum value becomes the process exit code, so ExitCode.DISABLED ends the process
            // with 2.
            Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Helper method to exit the application while logging a Windows event.
        /// </summary>
        /// <param name="exitCode">The exit code to return on Exit</param>
        internal static void ExitWithEventLog(ExitCode exitCode, string message, bool updateHash = true)
        {
            //this generates errors when *another* process is modifying the hashstore ...
            if (updateHash)
            {
                // Same reflective HashStore save as in Exit. It is skipped when updateHash is
                // false, as on the interrupted-sleep path.
                try
                {
                    //Wish I could do this without the assembly load bs...
                    FileInfo info = new FileInfo(Assembly.GetEntryAssembly().Location);
                    String fullPath = Path.Combine(info.DirectoryName, "TouchpointAnalyticsClientCommons.dll");
                    var assembly = System.Reflection.Assembly.LoadFile(fullPath); //this is required or mscorlib generates permisison errors dynamically...
                    var type = assembly.GetType("IXVEVO.TouchpointAnalyticsClient.Commons.Security.HashStore"); //Workaround for not getting info from V.4 Due to TACriticalEventHelperWrapper Instantiation
                    var instance = type.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null);
                    type.GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, new object[] { });
                }
                catch (Exception)
                {
                    //careful - wrapper might not be inited if exit is called within config file instantiation
                }
            }

            // The Windows event text is "<ExitCode name> :: <message>", for example "HPSA_RUNNING
            // :: Sleep interrupted, ...". It is written before the commit and the exit.
            Commons.Utils.EventLogUtils.WriteEntryInEvents(string.Format("{0} :: {1}", exitCode, message), EventLogEntryType.Information, WindowsEventCodes.AnalyticInsightsExited, "TouchpointAnalyticsClientApplication", EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");

            TACriticalEventHelperWrapper.CommitEvents();
            // Ends the process here, so callers never get control back.
            Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Error codes returned by Exit
        /// </summary>
        internal enum ExitCode
        {
            /// <summary>
            /// Success
            /// </summary>
            SUCCESS = 0,
            /// <summary>
            /// HPSA is already installed
            /// </summary>
            HPSA_RUNNING = 10,
            /// <summary>
            /// Self validation failed - Certificate verification failed.
            /// </summary>
            SELF_VALIDATION_FAILED = 1,
            /// <summary>
            /// Disabled by config
            /// </summary>
            DISABLED = 2,
            /// <summary>
            /// Configuration unavailable from provider. Can be because of Setup provider not responding or Device Consent not giving 'SUCCESS' response.
            /// </summary>
            CONFIGURATION_UNAVAILABLE = 3,
            /// <summary>
            /// Configuration security emergency - the file does not conform to our whitelist security
            /// </summary>
            CONFIGURATION_SECURITY_EMERGENCY = 4,
            /// <summary>
            /// The program traces back to the caller incorrectly (war-game camouflage :-),
            /// </summary>
            INCORRECT_SOURCE_ARGUMENT = 5,
            /// <summary>
            /// Another instance of application is already running
            /// </summary>
            ALREADY_RUNNING = 6,
            /// <summary>
            /// Could not install the application service
            /// </summary>
            SERVICE_INSTALLATION_FAILED = 7,
            /// <summary>
            /// The provider assembly is not containing the code we expect to be there
            /// </summary>
            INVALID_HPSA_ASSEMBLY = 8,
            /// <summary>
            /// The OS is suspending
            /// </summary>
            SUSPENDING_WINDOWS = 9,
            /// <summary>
            /// Sleep interrupted
            /// </summary>
            SLEEP_INTERRUPTED = 10,
            /// <summary>
            /// Could not uninstall the application service
            /// </summary>
            SERVICE_UNINSTALL_FAILED = 11,
            /// <summary>
            /// Not Running Under LocalSystem
            /// </summary>
            NOT_RUNNING_UNDER_SYSTEM = 12,
            /// <summary>
            /// The installer assembly is not containing the code we expect to be there
            /// </summary>
            INVALID_INSTALLER_ASSEMBLY = 98,
            /// <summary>
            /// The specified assembly does not conform to our assembly validation criteria
            /// </summary>
            INVALID_ASSEMBLY = 99,
            /// <summary>
            /// The parent configuration directory was deleted
            /// </summary>
            DELETED_PARENT_FOLDER = 200,
            /// <summary>
            /// The parent configuration directory does not exist and the installer must create it
            /// </summary>
            PARENT_FOLDER_DOESNT_EXIST = 404,
            /// <summary>
            /// Incorrect arguments sent to --setaccount routine
            /// </summary>
            SET_ACCOUNT_INCORRECT_ARGUMENT = 500,
            /// <summary>
            /// Generic unhandled exception was thrown
            /// </summary>
            UNHANDLED_EXCEPTION = 900,
            /// <summary>
            /// Could not load the Fusion resource
            /// </summary>
            UNRESOLVED_RESOURCE = 901,
            /// <summary>
            /// Successfully uninstalled
            /// </summary>
            UNINSTALL_SUCCESS = 999,
            /// <summary>
            /// Unable to uninstall due to data being deleted
            /// </summary>
            UNABLE_TO_UNINSTALL = 998,
            /// <summary>
            /// Disbled by remote config
            /// </summary>
            DISABLED_BY_CONFIGURATION = 997,
            /// <summary>
            /// Could not start Power Optimizations
            /// </summary>
            POWER_OPTIMIZATIONS_ERROR = 996
        }
    }
}
