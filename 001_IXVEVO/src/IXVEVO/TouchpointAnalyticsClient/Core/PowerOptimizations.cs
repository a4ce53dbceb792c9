/*
 * Delays startup when Windows has just booted or resumed, and exits the client when Windows is
 * about to suspend. Setup builds an exit thread, subscribes to power mode changes, then queries
 * the System event log for Power-Troubleshooter events from the last two minutes. A hit, or uptime
 * under two minutes, leads to a three-minute wait through SystemManager, and if that wait throws
 * the process exits with an event log entry. OnPowerChange starts the prepared exit thread on
 * suspend.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Threading;
using Microsoft.Win32;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Manages power optimizations during startup.
    /// E.g. sleeps if system uptime is &lt; 2 minutes
    /// </summary>
    class PowerOptimizations
    {
        /// <summary>
        /// Assigned in Setup before the power handler is subscribed, so OnPowerChange always finds
        /// it set.
        /// </summary>
        private Thread _exitApplicationThread;

        /// <summary>
        /// Set up subscriptsion and query event log, sleep as needed
        /// </summary>
        public void Setup()
        {
            _exitApplicationThread = new Thread(() =>
            {
                // Passing false skips saving the hash store during this exit.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUSPENDING_WINDOWS, false);
            });

            //for suspend notification
            //http://stackoverflow.com/questions/5537204/handling-sleep-mode-and-shutdown-on-windows
            SystemEvents.PowerModeChanged += OnPowerChange;

            try
            {
                //get info from event viewer
                String end = DateTime.UtcNow.ToString("o");
                // The window runs from two minutes ago to now, in round-trip "o" format so it
                // compares with SystemTime in the XPath filter.
                String start = DateTime.UtcNow.AddMinutes(-2.0).ToString("o");

                using EventLogReader reader = new EventLogReader(
                    new EventLogQuery("System", PathType.LogName, 
                    String.Format("Event/System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and TimeCreated[@SystemTime > " +
                    "'{0}'] and TimeCreated[@SystemTime < '{1}']]", start, end)
                    ));
                using EventRecord rec = reader.ReadEvent();

                // Masking with Int32.MaxValue clears the sign bit, so a wrapped TickCount is never
                // negative; for example, 90,000 ms gives 1.5 minutes, which is under 2, so
                // processing is delayed.
                if (TimeSpan.FromMilliseconds(Environment.TickCount & Int32.MaxValue).TotalMinutes < 2.0 || rec != null) //if system just started
                {
                    LOG.InfoFormat("OS is {0}, will delay further processing", (rec != null) ? "resuming" : "starting");
                    //delay further processing for 3 minutes
                    try
                    {
                        SystemManager.Instance.SleepIfNotRunning(TimeSpan.FromMinutes(3.0)); //if we can avoid sleeping we should.))
                    }
                    catch (Exception e)
                    {
                        String message = string.Format("Sleep interrupted, {0}", e);
                        LOG.Info(message);
                        // Exits without saving the hash store and records the reason in the
                        // Windows event log.
                        TouchpointAnalyticsClientApplication.ExitWithEventLog(TouchpointAnalyticsClientApplication.ExitCode.HPSA_RUNNING, message, false); //sleep was interrupted: IXVEVO Support must have been called
                    }
                }
            }
            catch (Exception e)
            {
                // A failed query is only logged, and startup continues without any delay.
                LOG.Info(string.Format("Error in reading event log query, {0}", e));
            }
        }

        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                LOG.Info("System is going to be suspended. Exiting Touchpoint Analytics Client");
                try
                {
                    // Exit runs on the prepared thread rather than on the thread that raised the
                    // event; a failure to start it is logged.
                    _exitApplicationThread.Start();
                }
                catch (Exception ex) { LOG.Error(ex); }
            }
        }

        private static IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.ILog LOG = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager.GetLogger(typeof(PowerOptimizations));
    }
}
