/*
 * Copies Windows minidump files into the driver-crash data folder on a timer, for a limited number
 * of cycles. Start reloads the interval and retry count from ConfigUtil and starts a
 * System.Timers.Timer. Each tick disables the timer, spends one retry in CopyToDataFolder, then
 * enables it again. CopyToDataFolder first makes sure the data folder exists and reads the
 * minidump directory from the CrashControl registry key, caching success in m_canRunWatcher, and
 * then hands that path to MiniDumpHandler. m_isExecuting, tested and set under a monitor in Start,
 * keeps a second Start from beginning while one run is in progress.
 */
using System;
using System.IO;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;


namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    using global::TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash;

    public class MiniDumpWatcher
    {
        #region class members

        private const string m_className = "MiniDumpWatcher";
        private static ILog LOG = LogManager.GetLogger(typeof(ServiceManager));
        /// <summary>
        /// Filled from the MinidumpDir registry value by GetMiniDumpFolderPath and passed to
        /// MiniDumpHandler on every copy.
        /// </summary>
        private string m_pathToWatch = null;
        private System.Timers.Timer m_timer = null;
        /// <summary>
        /// Set once both folders are known; after that, IsDataFolderReady skips the filesystem and
        /// registry checks for the life of the object.
        /// </summary>
        private bool m_canRunWatcher = false;
        /// <summary>
        /// Set by Start, and cleared only in CopyToDataFolder when the folders can't be found.
        /// </summary>
        private bool m_isExecuting = false;
        /// <summary>
        /// Read from config when the object is constructed; UpdateConfiguration reads it again on
        /// each Start.
        /// </summary>
        private int m_timerCycleMin = ConfigUtil.Instance.TimerInterval;
        /// <summary>
        /// Decremented once per tick that does work. At zero, ticks stop copying and the timer is
        /// left off.
        /// </summary>
        private int m_remainingRetryCount = ConfigUtil.Instance.RetryCount;

        #endregion

        #region window management methods

        /// <summary>
        /// if Data folder not exist , then creates new.
        /// </summary>
        /// <returns>
        /// creation status as boolean
        /// </returns>
        private bool CreateDumpDataFolder()
        {
            try
            {
                // Returns true whether the folder already existed or was just created, and false
                // only when an exception occurs.
                if (!FileSystemUtils.DirectoryExist((TouchpointAnalyticsClientConstants.DriverCrashDataFolder)))
                {
                    FileSystemUtils.CreateDirectory(TouchpointAnalyticsClientConstants.DriverCrashDataFolder);
                    return true;
                }
                else
                    return true;
            }
            catch (Exception msgEx)
            {
                string desc = string.Format("{0} Creating DataFolder : {1}", m_className, msgEx.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.MiniDumpWatcher_CreateDataFolderFailed, m_className, System.Diagnostics.EventLogEntryType.Error);

            }
            return false;
        }

        /// <summary>
        /// This method starts the events
        /// </summary>
        /// <returns>
        /// status as a bool for success or failure in task
        /// </returns>
        public bool Start()
        {
            LOG.Info("MiniDumpWatcher Start()....");
            // not blocking the thread
            if (!Monitor.TryEnter(this, TimeSpan.FromMilliseconds(0)))
            {
                LOG.Info("MiniDumpWatcher Start() failed to get lock");
                return false;
            }
            if (m_isExecuting)
            {
                LOG.Info("MiniDumpWatcher Start() no need to start execution in progress");
                Monitor.Exit(this);
                return false;
            }
            m_isExecuting = true;
            // The lock is held only to test and set m_isExecuting; configuration and timer setup
            // run outside it.
            Monitor.Exit(this);
            // Reloading config here also resets the retry count, so each Start that gets this far
            // begins a full set of retries.
            if (!UpdateConfiguration())
            {
                LOG.Info("MiniDumpWatcher Start() Failed while.updateConfiguration...");
                return false;
            }

            // A configured retry count of zero means the watcher is blocked. Start logs this and
            // returns true without creating the timer, and m_isExecuting stays set.
            if (0 == m_remainingRetryCount)
            {
                string desc = "MiniDumpWatcher Start() blocked from config";
                EventLogUtils.WriteEntryInEvents(desc, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.MiniDumpWatcher_Blocked, m_className, System.Diagnostics.EventLogEntryType.Error);
                LOG.Error(desc);
                return true;
            }

            if (InitTimer())
            {
                LOG.Info("MiniDumpWatcher Start() timer succes");
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method initiates the timer
        /// </summary>
        /// <returns>
        /// status as a bool for success or failure in task
        /// </returns>
        private bool InitTimer()
        {
            try
            {
                // Only the first call creates the timer and hooks TimerTrigger. Later calls
                // re-enable the existing timer, so the interval keeps the value it was given at
                // creation.
                if (null == m_timer)
                {
                    m_timer = new System.Timers.Timer();
                    m_timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerTrigger);
                    m_timer.Enabled = true;
                    // Minutes are turned into milliseconds; for example, a setting of 5 gives an
                    // interval of 300000.
                    m_timer.Interval = TimeSpan.FromMinutes(m_timerCycleMin).TotalMilliseconds;
                }
                else
                {
                    m_timer.Enabled = true;
                }
                return true;
            }
            catch (Exception msgEx)
            {
                string desc = string.Format("{0} Initiating watcher :  {1}", m_className, msgEx.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.MiniDumpWatcher_TriggerInitFailed, m_className, System.Diagnostics.EventLogEntryType.Error);
            }
            return false;
        }

        /// <summary>
        /// Timer callback that copies the minidump files while retries remain.
        /// </summary>
        /// <param name="ignored"></param>
        /// <param name="ignoredAsWell"></param>
        private void TimerTrigger(object ignored, System.Timers.ElapsedEventArgs ignoredAsWell)
        {
            // Turning the timer off first keeps a long copy from overlapping with the next tick.
            m_timer.Enabled = false; //Turns off the Timer Trigger
            try
            {
                // When the count has reached zero, the method returns before the re-enable at the
                // end, so the timer stays off.
                if (0 < m_remainingRetryCount)
                {
                    string desc = string.Format("MiniDumpWatcher RetryCount :" + m_remainingRetryCount.ToString());
                    LOG.Info(desc);
                    //Code for mini dump
                    CopyToDataFolder();
                }
                else

                    return;
            }
            catch (Exception msgEx)
            {
                string desc = string.Format("{0} Log the trigger : {1}", m_className, msgEx.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.MiniDumpWatcher_TriggerLoggingFailed, m_className, System.Diagnostics.EventLogEntryType.Error);
            }
            // The timer is also re-enabled after an exception, so a failing copy still uses up
            // retries on later ticks.
            m_timer.Enabled = true;  //Turns on the Timer Trigger
        }


        /// <summary>
        /// Copy to the destination folder, even if data folder exist, or not..
        /// </summary>
        private bool CopyToDataFolder()
        {
            // The retry is spent before any check, so a tick whose folder lookup fails also costs
            // a cycle.
            m_remainingRetryCount--;
            //Code for mini dump
            if (IsDataFolderReady())
            {
                var minidumpHandler = new MiniDumpHandler(m_pathToWatch);
                // The handler's result is returned, but TimerTrigger does not look at it.
                return minidumpHandler.CopyDumpFiles();
            }
            else if (!m_canRunWatcher && 0 <= m_remainingRetryCount)
            {
                // When the folders can't be found, the error is logged and m_isExecuting is
                // cleared so a later Start can begin a new run; the timer keeps ticking while
                // retries remain.
                string desc = "MiniDumpWatcher Not able to get the data folders";
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.MiniDumpWatcher_TriggerLoggingFailed, m_className, System.Diagnostics.EventLogEntryType.Error);
                m_isExecuting = false;
            }

            return false;
        }

        /// <summary>
        /// Data folder and dump folder ready.
        /// </summary>
        /// <returns></returns>
        private bool IsDataFolderReady()
        {
            //data folder is ready
            if (m_canRunWatcher)
            {
                return true;
            }
            else if (CreateDumpDataFolder() && GetMiniDumpFolderPath())
            {
                // Success is cached only when both steps pass. On failure, both are tried again on
                // the next tick.
                m_canRunWatcher = true;
                return true;
            }
            LOG.Error("MiniDumpWatcher Could not find mindidumpFolder/ DataFolder ");
            return false;
        }

        /// <summary>
        /// Gets the minidump folder path from registry
        /// </summary>
        /// <returns></returns>
        private bool GetMiniDumpFolderPath()
        {
            try
            {
                //Retrieving the registry values
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
                // A missing CrashControl key or MinidumpDir value returns false without an
                // event-log entry; only an exception is written to the event log.
                using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\CrashControl"))
                {
                    //Get the Values from Registry
                    if (subKey != null)
                    {
                        m_pathToWatch = (string)subKey.GetValue("MinidumpDir", null);
                        if (m_pathToWatch != null)
                            return true;
                    }
                }
            }
            catch (Exception msgEx)
            {
                string desc = string.Format("{0} Get watcherPath : {1}", m_className, msgEx.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.MiniDumpWatcher_GetMiniDumpPathhRegistryFailed, m_className, System.Diagnostics.EventLogEntryType.Error);
            }
            return false;
        }

        /// <summary>
        /// Get the latest cycle timer from config value
        /// and retry count
        /// </summary>
        /// <returns>
        /// status as a bool for success or failure in task
        /// </returns>
        private bool UpdateConfiguration()
        {
            //Gets the cycle time from config file
            m_timerCycleMin = ConfigUtil.Instance.TimerInterval;
            m_remainingRetryCount = ConfigUtil.Instance.RetryCount;

            // Always returns true, so Start's failure branch for configuration is not taken with
            // this method.
            return true;
        }
        #endregion
    }
}
