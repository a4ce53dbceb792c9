namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    /// <summary>
    /// How the start of an aggregation window is aligned (the same values as the V1 monitor groups).
    /// </summary>
    public enum AggregationType
    {
        /// <summary>
        /// The window starts with its first sample.
        /// </summary>
        NotAligned,
        /// <summary>
        /// The window starts on an hour boundary (HH:00:00).
        /// </summary>
        Hour,
        /// <summary>
        /// The window starts on a half-hour boundary (HH:00:00 or HH:30:00).
        /// </summary>
        HalfHour
    }
}
