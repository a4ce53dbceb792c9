namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// Which of the client's programs code runs in: the command-line Core or the service.
    /// </summary>
    public enum ProcessType
    {
        Core,
        Service
    }
}
