namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation
{
    /// <summary>
    /// Enums that tell how time should be aligned in aggregation process
    /// </summary>
    public enum AggregationType
    {
        /// <summary>
        /// Aggregate on time of last secesfull event
        /// </summary>
        NotAligned,
        /// <summary>
        /// Aggregate on hour boundaries. Work for  HH:00:00 times.
        /// </summary>
        Hour,
        /// <summary>
        /// Aggregate on half hour boundaries. Work for  HH:00:00 and HH:30:00 times.
        /// </summary>
        HalfHour
    }
}
