namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// What a statistic computes over the values of a property in a group of samples.
    /// </summary>
    public enum StatisticOperation
    {
        Average,
        Maximum,
        Minimum,
        Sum
    }
}
