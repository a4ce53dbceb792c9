namespace IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces
{
    /// <summary>
    /// A part of the client that asks whether it may collect analytics data; its name goes into the log.
    /// </summary>
    public interface IAnalyticsConsentHelper
    {
        string Name { get; }
    }
}
