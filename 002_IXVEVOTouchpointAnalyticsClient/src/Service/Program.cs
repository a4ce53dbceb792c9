/*
 * Entry point of the Windows service process. A static constructor hooks handlers for unhandled
 * exceptions, resource resolution and assembly resolution. Main then starts logging, parses
 * arguments and takes a Global named mutex, so a second copy exits with code 1; it then registers
 * restart recovery actions and hands the service to ServiceBase.Run. The fatal paths share
 * EventLogAndExit, which writes a timestamped .err file and an event-log entry before ending the
 * process with code 2 (unresolved resource) or 3 (unhandled exception).
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service;
using ServiceExtensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    class Program :IEventLogOnFatal
    {
        /// <summary>
        /// Type initialization runs before Main's first statement, so these handlers are in place
        /// before any logging, argument parsing or assembly loading that Main triggers.
        /// </summary>
        static Program()
        {
            // Add handler to handle CurrentDomain UnhandledException.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Add handler to handle CurrentDomain ResourceResolve.
            AppDomain.CurrentDomain.ResourceResolve += CurrentDomain_ResourceResolve;
            // Add handler to handle CurrentDomain AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
        }

        static void Main(string[] args)
        {
            // Logging is initialized first so that the logger GetInstances obtains from LogManager
            // is usable for the warnings below.
            TouchpointAnalyticsClientService.InitializeLog();
            // Loads constructor and static constructors if any
            Program program = new Program();
            ILog LOG;
            Mutex singleInstanceMutex;
            // Returns the logger and a not-yet-owned mutex; ownership is only attempted in the
            // WaitOne below.
            program.GetInstances(out LOG, out singleInstanceMutex);

            // Parse command line args and use default arguments if not present
            TouchpointAnalyticsClientService.InitArgumentParser(args);

            // The service object is built after argument parsing but before the single-instance
            // check, so a second copy still constructs it before exiting.
            TouchpointAnalyticsClientService service = new TouchpointAnalyticsClientService();

            // Ensures that only one instance of the client can be opened at the same time: between one same machine.
            try
            {
                // A zero timeout makes WaitOne return immediately: false means another process
                // holds the mutex, and this copy exits with code 1.
                if (!singleInstanceMutex.WaitOne(TimeSpan.Zero, true))
                {
                    program.Exit(1);
                }
            }
            catch (AbandonedMutexException ex)
            {
                // An abandoned mutex still passes ownership to this thread, so startup continues
                // after the warning rather than exiting.
                LOG.Warn("AbandonedMutexException caught in service main: " + ex.Message);
            }

            //check testing properties for crash service support
            if (TestingProperties.Instance.TestEnableServiceCriticalCrash)
            {
                // Testing hook: after the mutex is taken, exit with code 1 so the crash-recovery
                // path can be exercised.
                LOG.Error("Forcefully crash TouchpointAnalyticsClientService to generate Critical logs.");
                program.Exit(1);
            }

            // Three restart actions with delays of 30000, 60000 and 90000 are attached to the
            // named service before it runs.
            ServiceConfigUtils.SetRecoveryActions(
                TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME,
                        new FailureAction(RecoverAction.Restart, 30000),
            new FailureAction(RecoverAction.Restart, 60000),
            new FailureAction(RecoverAction.Restart, 90000));

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { service };
            // Run blocks until the service stops; only then is the mutex released.
            ServiceBase.Run(ServicesToRun);

            // Release the Mutex.
            singleInstanceMutex.ReleaseMutex();
        }

        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs e)
        {
            // Native-dependent assemblies are looked up in an architecture folder under the
            // application base, for example ApplicationBase\x64 in a 64-bit process.
            var arch = Environment.Is64BitProcess ? "x64" : "Win32";
            var path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, arch);
            var assemblyName = e.Name.Split(new[] { ',' })[0] + ".dll";
            var asmFile = Path.Combine(path, assemblyName);
            if (!File.Exists(asmFile))
            {
                // Returning null lets the runtime report the load failure as usual.
                return null;
            }
            // The file is loaded through AssemblyHelper rather than a plain load, and whatever it
            // returns is the resolved assembly.
            return AssemblyHelper.LoadHPSignedFrom(asmFile);
        }

        private static Assembly CurrentDomain_ResourceResolve(object sender, ResolveEventArgs args)
        {
            string msg = string.Format("Unable to link to a resource. Service will terminate immediately.\nResource name: {0}", args.Name);
            // A missing resource is treated as fatal: the report is written and the process exits
            // with code 2, so the return below is never reached.
            new Program().EventLogAndExit(2, msg);

            return null;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Program program = new Program();
            string msg =
            "Unhandled Exception. Service will terminate immediately.\r\n\r\n" +
            string.Format("Is terminating: {0}\r\n", e.IsTerminating) +
            program.GetExceptionText((Exception)e.ExceptionObject);

            // Exit code 3 distinguishes an unhandled exception from the resource failure (code 2).
            program.EventLogAndExit(3, msg);
        }

        private string GetExceptionText(Exception ex)
        {
            // TargetSite is null for an exception that has no method information, so the executing
            // assembly is reported instead.
            Assembly assembly = ex.TargetSite?.Module?.Assembly ?? Assembly.GetExecutingAssembly();

            string s =
                "\r\nASSEMBLY\r\n" + GetAssemblyInfo(assembly) +
                "\r\nEXCEPTION\r\n" +
                string.Format("Type: {0}\r\n", ex.GetType()) +
                "Message: " + ex.Message + "\r\n";

            // The COM error code and the Fusion log are appended only for those exception types,
            // since they carry the details needed to diagnose interop and image-loading failures.
            COMException comEx = ex as COMException;
            if (comEx != null)
            {
                s += string.Format("COMException Error Code: {0}\r\n", comEx.ErrorCode);
            }

            BadImageFormatException bifEx = ex as BadImageFormatException;
            if (bifEx != null)
            {
                s += "BadImageFormatException FusionLog: " + bifEx.FusionLog + "\r\n";
            }

            if (ex.StackTrace != null)
            {
                s += "Stack trace:\r\n" +
                ex.StackTrace + "\r\n";
            }

            // Recursion walks the whole InnerException chain, giving each level its own ASSEMBLY
            // and EXCEPTION sections.
            if (ex.InnerException != null)
            {
                s += "- INNER EXCEPTION -\r\n" +
                    GetExceptionText(ex.InnerException);
            }

            return s;
        }

        private string GetAssemblyInfo(Assembly assembly)
        {
            // CreationTime and LastWriteTime come from the file on disk; the "g" format gives a
            // short date and time in the current culture.
            FileInfo fileInfo = new FileInfo(assembly.Location);
            return
                "Name: " + assembly.GetName().Name + "\r\n" +
                "Location: " + assembly.Location + "\r\n" +
                string.Format("Assembly version: {0}\r\n", assembly.GetName().Version) +
                "File version: " + (FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion) + "\r\n" +
                "Creation date: " + fileInfo.CreationTime.ToString("g") + "\r\n" +
                "Last modified date: " + fileInfo.LastWriteTime.ToString("g") + "\r\n";
        }

        private void WriteFatalLog(string message,int errorCode)
        {
            try
            {
                // The file goes under CommonApplicationData, named with day-month-year and 24-hour
                // time to the second.
                var filePath = string.Format("{0}\\IXVEVO\\IXVEVO Touchpoint Analytics Client\\SERVICE-FATAL-{1:dd-MM-yyyy H-mm-ss}.err",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DateTime.Now);
                // Any failure here, such as a missing folder, is swallowed so the caller still
                // reaches its exit.
                File.WriteAllText(filePath, message);
            }
            catch (Exception )
            {
            }
        }
        private void EventLogAndExit(int appexitCode, string message)
        {
            try
            {
                WriteFatalLog(message, 90);
                // A non-blank string returned by the event-log write is saved as a second fatal
                // file, so a failed event-log write still leaves a trace.
                var errorResult = EventLogOnFatalUtils.WriteEntryInEvents(this, message, EventLogOnFatalUtils.GetFatalWinEventID(this), EventLogEntryType.Error, WindowsEventCodes.TouchpointCommonErrorFatal.ToString(), EventLogEntryType.Error);
                if (!string.IsNullOrWhiteSpace(errorResult))
                {
                    WriteFatalLog(errorResult, 90);
                }
            }
            catch (Exception )
            { }

            // The exit sits outside the try, so the process terminates even if both logging steps
            // throw.
            Environment.Exit(appexitCode);
        }

        private void Exit(int appexitCode)
        {
            Environment.Exit(appexitCode);
        }

        /// <summary>
        /// The mutex name has the Global prefix, so it is shared across all sessions. Only the
        /// LocalSystem account and administrators get control of it, so an unprivileged user cannot
        /// hold it and keep the service from starting.
        /// </summary>
        private void GetInstances(out ILog LOG, out Mutex singleInstanceMutex)
        {
            // The mutex rules grant FullControl to LocalSystem and to the built-in Administrators
            // group.
            LOG = LogManager.GetLogger("Program");

            MutexAccessRule allowSystemRule = new MutexAccessRule(
               new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
               MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowSystemRule);
            securitySettings.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), MutexRights.FullControl, AccessControlType.Allow));
            // initiallyOwned is false, so ownership depends on the WaitOne call in Main.
            singleInstanceMutex = new Mutex(false, @"Global\IXVEVO Touchpoint Analytics Client Service Multiple Instance Blocker");
            // Where access control is not supported the mutex keeps its default security.
            try { singleInstanceMutex.SetAccessControl(securitySettings); } catch (PlatformNotSupportedException) { }
        }

    }
}
