/*
 * Gathers the program's names and its assembly version. It also holds the folders and file paths
 * that the Core and the service share under the common application data folder, plus a mutex that
 * callers take and release through a pair of methods.
 */
using System;
using System.IO;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Names and folders shared by the Core and the service.
    /// </summary>
    public static class TouchpointAnalyticsClientConstants
    {
        public static readonly string ApplicationName = "IXVEVO Touchpoint Analytics Client";
        public static readonly string ExeName = "TouchpointAnalyticsClient";
        public static readonly string InstallerExeName = "TouchpointAnalyticsClientInstaller.exe";
        public static readonly Version ApplicationVersion = typeof(TouchpointAnalyticsClientConstants).Assembly.GetName().Version;

        /// <summary>The folder of the running programs (the Core and the service lie side by side).</summary>
        public static readonly string ProgramFilesFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// Static fields initialize in textual order, so this copy, like every path below that is
        /// built from another field here, must stay after the field it reads; placed before it, it
        /// would read null, which Path.Combine rejects with ArgumentNullException.
        /// </summary>
        public static readonly string BaseExecutablePath = ProgramFilesFolder;
        public static readonly string InstallerPath = ProgramFilesFolder;

        /// <summary>
        /// CommonApplicationData is the machine-wide data folder, so these paths are the same for
        /// every user.
        /// </summary>
        public static readonly string CommonDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO Touchpoint Analytics Client");
        public static readonly string ExternalAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "ExternalApps");
        public static readonly string DaaSCommonDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "DaaS", "DaaS.dat");

        public static readonly string ApplicationLogPath = Path.Combine(CommonDataFolderPath, "Logs");
        public static readonly string ConfigurationFolder = Path.Combine(CommonDataFolderPath, "Configuration");
        public static readonly string ProviderStateFolder = Path.Combine(CommonDataFolderPath, "ProviderState");
        public static readonly string ProviderExecutionsFilePath = Path.Combine(CommonDataFolderPath, "ProviderExecutions.dat");
        public static readonly string StatusFilePath = Path.Combine(CommonDataFolderPath, "status.dat");
        public static readonly string HashStoreFilePath = Path.Combine(CommonDataFolderPath, "hashstore.dat");
        public static readonly string HistoryFolder = Path.Combine(CommonDataFolderPath, "History");
        public static readonly string JsonFolder = Path.Combine(CommonDataFolderPath, "Json");
        public static readonly string TransferInterfaceFolder = Path.Combine(CommonDataFolderPath, "Transfer");
        public static readonly string DriverCrashDataFolder = Path.Combine(CommonDataFolderPath, "DriverCrash");

        /// <summary>
        /// These monitor folders end with a directory separator, so a file name can be appended by
        /// plain string concatenation.
        /// </summary>
        public static readonly string MONITOR_DATA_FOLDER = Path.Combine(CommonDataFolderPath, "Monitors") + Path.DirectorySeparatorChar;
        public static readonly string MONITOR_HISTORY_FOLDER = Path.Combine(HistoryFolder, "Monitors") + Path.DirectorySeparatorChar;
        public static readonly string SAMPLE_PACKET_FOLDER = Path.Combine(MONITOR_DATA_FOLDER, "Samples") + Path.DirectorySeparatorChar;
        public static readonly string SAMPLE_TESTING_FOLDER = Path.Combine(MONITOR_DATA_FOLDER, "Testing") + Path.DirectorySeparatorChar;
        public static readonly string AGGREGATIONS_FOLDER = Path.Combine(MONITOR_DATA_FOLDER, "Aggregations") + Path.DirectorySeparatorChar;
        public static readonly string SAMPLE_FILE_NAME = "samples";
        public static readonly string AGGREGATIONS_EXTENSION = ".agg";
        public static readonly string SCHEDULED_EXTENSION = ".sch";
        public static readonly string TESTING_EXTENSION = ".test";

        /// <summary>
        /// These are properties, so each read makes a new DirectoryInfo with fresh state;
        /// OnEnrollmentDirInfo is one shared object whose cached state, such as Exists, stays until
        /// Refresh is called.
        /// </summary>
        public static DirectoryInfo OnChangeDirInfo => new DirectoryInfo(Path.Combine(CommonDataFolderPath, "OnChange"));
        public static DirectoryInfo OnChangeTriggerDirInfo => new DirectoryInfo(Path.Combine(CommonDataFolderPath, "OnChangeTrigger"));
        public static DirectoryInfo OnChangeTriggerDirInfoCore => new DirectoryInfo(Path.Combine(CommonDataFolderPath, "OnChangeTriggerCore"));
        public static readonly DirectoryInfo OnEnrollmentDirInfo = new DirectoryInfo(Path.Combine(CommonDataFolderPath, "OnEnrollment"));
        public static DirectoryInfo OnJobServiceDirInfo => new DirectoryInfo(Path.Combine(CommonDataFolderPath, "OnJobService"));

        /// <summary>
        /// An unnamed mutex serializes threads of this process only, not other processes.
        /// </summary>
        private static readonly Mutex WindowsRunningAppsFileIOMutex = new Mutex(false);

        public static void GetWindowsRunningAppsFileIOMutex()
        {
            // Blocks until the mutex is free; a thread that already holds it may take it again,
            // and must then release it as many times.
            WindowsRunningAppsFileIOMutex.WaitOne();
        }

        public static void ReleaseWindowsRunningAppsFileIOMutex()
        {
            // Must run on the thread that took the mutex, or ReleaseMutex throws
            // ApplicationException.
            WindowsRunningAppsFileIOMutex.ReleaseMutex();
        }
    }
}
