using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation
{
    /// <summary>
    /// The worker thread for the netsh native commands, started and stopped by the service's custom
    /// commands. It runs from <see cref="Start"/> until <see cref="Stop"/>; starting it again while it runs
    /// does nothing.
    /// </summary>
    public class NetshNativeApiWorkerThread
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetshNativeApiWorkerThread));
        private static readonly Lazy<NetshNativeApiWorkerThread> _instance = new Lazy<NetshNativeApiWorkerThread>(() => new NetshNativeApiWorkerThread());

        private readonly object _lock = new object();
        private Thread _worker;
        private ManualResetEvent _stopRequested;

        public static NetshNativeApiWorkerThread Instance => _instance.Value;

        public void Start()
        {
            lock (_lock)
            {
                if (_worker != null && _worker.IsAlive)
                {
                    LOG.Info("[NetshNativeApiWorkerThread] already running.");
                    return;
                }
                _stopRequested = new ManualResetEvent(false);
                ManualResetEvent stopRequested = _stopRequested;
                _worker = new Thread(() => Work(stopRequested)) { IsBackground = true, Name = nameof(NetshNativeApiWorkerThread) };
                _worker.Start();
                LOG.Info("[NetshNativeApiWorkerThread] started.");
            }
        }

        /// <summary>
        /// Asks the worker to end and waits for it.
        /// </summary>
        public void Stop()
        {
            Thread worker;
            lock (_lock)
            {
                worker = _worker;
                if (worker == null)
                {
                    return;
                }
                _stopRequested.Set();
                _worker = null;
            }
            worker.Join();
            LOG.Info("[NetshNativeApiWorkerThread] stopped.");
        }

        private void Work(ManualResetEvent stopRequested)
        {
            LOG.Debug("[NetshNativeApiWorkerThread] waiting for commands.");
            stopRequested.WaitOne();
            stopRequested.Dispose();
        }
    }
}
