using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The state of the device that decides whether a monitor may take a sample now. The monitors named in
    /// "service.monitorsBlockedOnRestartOrResume" take none in the first "service.restartOrResumeWaitMinutes"
    /// minutes after the system (the service) started or resumed; those named in "service.monitorsBlockedInSuspendedState"
    /// take none while the device is in the suspended state (display off). The lists are read again on each
    /// configuration notification.
    /// </summary>
    public class DeviceInformationHelper : ISubscriber<TaConfigurationFile>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceInformationHelper));
        private static DateTime _lastResume = DateTime.MinValue;

        private HashSet<string> _blockedOnRestartOrResume;
        private HashSet<string> _blockedInSuspendedState;
        private int _restartOrResumeWaitMinutes;

        static DeviceInformationHelper()
        {
            try
            {
                SystemEvents.PowerModeChanged += (sender, args) =>
                {
                    if (args.Mode == PowerModes.Resume)
                    {
                        _lastResume = DateTime.Now;
                    }
                };
            }
            catch (Exception ex)
            {
                LOG.Debug($"Power mode changes not available :: {ex.Message}");
            }
        }

        public DeviceInformationHelper()
        {
            ReadConfiguration();
        }

        public string Name => nameof(DeviceInformationHelper);

        public bool IsDeviceInSuspendedState { get; set; }

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            ReadConfiguration();
            publisher?.OnCompleted(this);
        }

        public bool CanCollectDataOnRestartOrResume(string monitorName)
        {
            if (monitorName == null || !_blockedOnRestartOrResume.Contains(monitorName))
            {
                return true;
            }
            // The service starts with the system, so its own start time stands for the system's.
            DateTime systemStart = Process.GetCurrentProcess().StartTime;
            DateTime lastStart = _lastResume > systemStart ? _lastResume : systemStart;
            return DateTime.Now - lastStart >= TimeSpan.FromMinutes(_restartOrResumeWaitMinutes);
        }

        public bool CanCollectDataForSuspendedState(string monitorName)
        {
            return !IsDeviceInSuspendedState || monitorName == null || !_blockedInSuspendedState.Contains(monitorName);
        }

        private void ReadConfiguration()
        {
            TaConfigurationFile config = TaConfigurationFile.Instance;
            _blockedOnRestartOrResume = new HashSet<string>(config.ReadList<string>("service.monitorsBlockedOnRestartOrResume") ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            _blockedInSuspendedState = new HashSet<string>(config.ReadList<string>("service.monitorsBlockedInSuspendedState") ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            _restartOrResumeWaitMinutes = config.ReadInt("service.restartOrResumeWaitMinutes") ?? 0;
        }
    }
}
