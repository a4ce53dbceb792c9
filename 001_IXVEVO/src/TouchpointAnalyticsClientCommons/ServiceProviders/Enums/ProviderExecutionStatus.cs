namespace IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders.Enums
{
    /// <summary>
    /// State of a provider task run by the service. A new task is not running (the default value).
    /// The service providers use the upper-case names, the monitors the other ones; the pairs are the
    /// same states.
    /// </summary>
    public enum ProviderExecutionStatus
    {
        OFFLINE = 0,
        NotRunning = OFFLINE,
        STARTING = 1,
        RUNNING = 2,
        Running = RUNNING,
        CLOSING = 3,
        StopOrderReceived = CLOSING
    }
}
