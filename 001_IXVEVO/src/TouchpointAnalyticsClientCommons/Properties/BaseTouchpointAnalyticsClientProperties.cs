namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Base of the programs' read-only views over their INI settings.
    /// </summary>
    public class BaseTouchpointAnalyticsClientProperties
    {
    }
}
