/*
 * Publishes through the base class's background publish each time WMI raises a
 * Win32_DeviceChangeEvent, and once right after a subscription is added. Register creates and
 * starts a watcher kept in _watcher, and UnRegister unhooks, stops and disposes it.
 */
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher
{
    /// <summary>
    /// Publishes when a device is plugged in, removed or changed (WMI Win32_DeviceChangeEvent), and once
    /// when a subscription is added.
    /// </summary>
    public class PnPDeviceChangedPublisher : EventMonitorPublisher, IEventPublisherAfterSubscriptionAdded
    {
        private ManagementEventWatcher _watcher;

        public PnPDeviceChangedPublisher(PublisherSetting setting) : base(setting, MonitorType.PnPDeviceChanged)
        {
        }

        public void RunAfterSubscriptionAdded()
        {
            PublishInBackground();
        }

        protected override void Register()
        {
            var watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
            // If Start throws, the handler is removed and the watcher disposed before rethrowing,
            // so a failed Register leaves nothing running.
            try
            {
                watcher.EventArrived += OnDeviceChanged;
                watcher.Start();
            }
            catch
            {
                watcher.EventArrived -= OnDeviceChanged;
                watcher.Dispose();
                throw;
            }
            // Stored only after Start succeeded, so _watcher holds only a started watcher.
            _watcher = watcher;
        }

        protected override void UnRegister()
        {
            // The field is cleared before cleanup, so calling UnRegister again finds null and does
            // nothing.
            var watcher = _watcher;
            _watcher = null;
            if (watcher != null)
            {
                watcher.EventArrived -= OnDeviceChanged;
                watcher.Stop();
                watcher.Dispose();
            }
        }

        private void OnDeviceChanged(object sender, EventArrivedEventArgs e)
        {
            PublishInBackground();
        }
    }
}
