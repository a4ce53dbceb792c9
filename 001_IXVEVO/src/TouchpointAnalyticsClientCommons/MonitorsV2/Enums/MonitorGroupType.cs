namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    /// <summary>
    /// How a V2 monitor group collects: on sample/aggregation triggers, or once per event trigger.
    /// </summary>
    public enum MonitorGroupType
    {
        /// <summary>
        /// Samples on its sample triggers and aggregates the samples on its aggregation triggers.
        /// </summary>
        Normal,
        /// <summary>
        /// Takes one sample per event trigger and records it as it is.
        /// </summary>
        Event
    }
}
