namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    /// <summary>
    /// Called when an endpoint is connected or disconnected.
    /// </summary>
    public delegate void ConnectionChangedHandler(AbstractConnectionService sender);
}
