namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums
{
    /// <summary>
    /// The kind of change an event monitor publisher watches.
    /// </summary>
    public enum MonitorType
    {
        /// <summary>
        /// A device was plugged in, removed or changed.
        /// </summary>
        PnPDeviceChanged,
        /// <summary>
        /// A network address or the network availability changed.
        /// </summary>
        Network,
        /// <summary>
        /// The internet connectivity changed.
        /// </summary>
        Internet
    }
}
