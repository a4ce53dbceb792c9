namespace IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders
{
    /// <summary>
    /// The service part of a provider: the service sets it up for its provider, runs it once per
    /// sample period while the provider may collect data, and closes it when collection stops.
    /// </summary>
    public interface IServiceModule
    {
        void Setup(Provider provider);

        void Run();

        void Close();
    }
}
