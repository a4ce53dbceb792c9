namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor
{
    /// <summary>
    /// A group of monitors or providers that the service loads, starts and stops as one.
    /// </summary>
    public interface IServiceMonitorOrchestrator
    {
        string Name { get; }

        bool Load();

        bool Start();

        bool Stop();
    }
}
