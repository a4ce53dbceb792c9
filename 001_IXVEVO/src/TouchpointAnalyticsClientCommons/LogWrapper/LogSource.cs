namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// The program that writes the log.
    /// </summary>
    public enum LogSource
    {
        Core,
        Service
    }
}
