/*
 * Waits in the background until none of the client's programs runs, then notifies subscribers
 * once. CheckRunningInstances starts a loop that asks ClientManagement whether the client is
 * running and looks for processes named after the Core and installer executables. It polls every
 * 30 seconds and calls Notify once all of these checks are false. The _checking flag allows only
 * one loop at a time. The flag is cleared when the loop ends, after notifying or after an
 * exception, so a later call can start a new wait. OnError only logs a subscriber's failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Tells its subscribers when no instance of the client's programs (the Core and the installer) runs any
    /// more: <see cref="CheckRunningInstances"/> looks every 30 seconds and notifies once none is found.
    /// </summary>
    public class TaiRunningInstancePublisher : Publisher<TaiRunningInstancePublisher>, IPublisherV2<TaiRunningInstancePublisher>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaiRunningInstancePublisher));
        private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromSeconds(30);
        private static readonly Lazy<TaiRunningInstancePublisher> _instance =
            new Lazy<TaiRunningInstancePublisher>(() => new TaiRunningInstancePublisher());

        /// <summary>
        /// Holds 0 when idle and 1 while a wait loop runs. It is changed only through Interlocked,
        /// so concurrent callers cannot both start a loop.
        /// </summary>
        private int _checking;

        public static TaiRunningInstancePublisher Instance => _instance.Value;

        public override string Name => nameof(TaiRunningInstancePublisher);

        /// <summary>
        /// Starts waiting for the running instances to end; while a wait is going on, another call does nothing.
        /// </summary>
        public void CheckRunningInstances()
        {
            // Exchange stores 1 and returns the previous value, so only the caller that found 0
            // goes on to start the loop.
            if (Interlocked.Exchange(ref _checking, 1) == 1)
            {
                LOG.Debug("Already waiting for the running instances to end");
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    // The first check happens at once, so when nothing is running, Notify fires
                    // without any delay.
                    while (AnyInstanceRunning())
                    {
                        LOG.Debug($"An instance of the client is running; checking again in {CHECK_INTERVAL}");
                        await Task.Delay(CHECK_INTERVAL);
                    }
                    LOG.Info("No instance of the client is running; notifying");
                    Notify();
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Error while checking the running instances :: {ex.Message}");
                }
                finally
                {
                    // Cleared in finally, so an exception from the checks or from Notify cannot
                    // leave the flag stuck at 1 and block every later call.
                    Interlocked.Exchange(ref _checking, 0);
                }
            });
        }

        public void OnError(ISubscriber<TaiRunningInstancePublisher> subscriber, Exception exception)
        {
            LOG.Warn($"{subscriber?.GetType().Name} failed on the notification of {Name} :: {exception?.Message}");
        }

        private static bool AnyInstanceRunning()
        {
            return ClientManagement.IsClientRunning
                || IsRunning(TouchpointAnalyticsClientConstants.ExeName)
                || IsRunning(Path.GetFileNameWithoutExtension(TouchpointAnalyticsClientConstants.InstallerExeName));
        }

        /// <summary>
        /// GetProcessesByName matches names without the extension. This is why the installer's file
        /// name is stripped before the call.
        /// </summary>
        private static bool IsRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                // Each Process object holds a handle, so all of them are disposed at once. Only
                // the array's length is used afterwards.
                process.Dispose();
            }
            return processes.Length > 0;
        }
    }
}
