namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    /// <summary>
    /// Called for each message an endpoint receives. On a server connection a non-null return value is
    /// sent back to the client as the reply; a client ignores it.
    /// </summary>
    public delegate string MessageReceivedHandler(AbstractConnectionService sender, string message);
}
