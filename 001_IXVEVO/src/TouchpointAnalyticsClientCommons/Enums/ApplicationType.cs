namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// The client's programs.
    /// </summary>
    public enum ApplicationType
    {
        Core,
        Service
    }
}
