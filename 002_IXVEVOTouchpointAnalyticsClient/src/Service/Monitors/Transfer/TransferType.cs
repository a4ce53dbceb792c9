namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    /// <summary>
    /// Transfer type for data files to API
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// Keeps sending on pre-defined times 
        /// </summary>
        Synched,
        /// <summary>
        /// Sends on random times giving relief to API upon reboot of larger system
        /// </summary>
        Random
    }
}
