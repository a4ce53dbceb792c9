namespace IXVEVO.TouchpointTOPAnalyticsWindowsClient
{
    /// <summary>
    /// Whether a process is an application with a window of its own or runs in the background.
    /// </summary>
    public enum ProcessType
    {
        APP_PROCESS,
        BACKGROUND_PROCESS
    }
}
