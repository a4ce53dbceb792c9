namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    /// <summary>
    /// How a group's data is meant to be sent (the same values as the V1 monitor groups).
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// Sent at pre-defined times.
        /// </summary>
        Synched,
        /// <summary>
        /// Sent at random times.
        /// </summary>
        Random
    }
}
