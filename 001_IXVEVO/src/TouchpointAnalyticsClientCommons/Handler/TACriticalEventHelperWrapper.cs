namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Makes sure the events logged so far are written out before the process ends.
    /// </summary>
    public static class TACriticalEventHelperWrapper
    {
        public static void CommitEvents()
        {
            log4net.LogManager.Flush(5000);
        }
    }
}
