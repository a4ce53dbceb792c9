/*
 * Publishes through the base class's background publish whenever the system reports a network
 * address change or a change in network availability, and once more right after a subscription is
 * added. Register hooks both static NetworkChange events and UnRegister removes the same two
 * handlers.
 */
using System;
using System.Net.NetworkInformation;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher
{
    /// <summary>
    /// Publishes when a network address or the network availability changes, and once when a
    /// subscription is added.
    /// </summary>
    public class NetworkChangedPublisher : EventMonitorPublisher, IEventPublisherAfterSubscriptionAdded
    {
        /// <summary>
        /// The monitor type is passed in by the caller rather than fixed here.
        /// </summary>
        public NetworkChangedPublisher(PublisherSetting setting, MonitorType type) : base(setting, type)
        {
        }

        public void RunAfterSubscriptionAdded()
        {
            PublishInBackground();
        }

        protected override void Register()
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        protected override void UnRegister()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            // Static events keep this instance referenced until both handlers are removed here.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            PublishInBackground();
        }

        /// <summary>
        /// The availability arguments are ignored; either kind of change publishes the same way.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            PublishInBackground();
        }
    }
}
