namespace IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations
{
    /// <summary>
    /// A cloud-operations plug-in: it carries out the operations the cloud asks of the device.
    /// </summary>
    public interface ICloudOperationsServiceProvider
    {
        string Name { get; }

        /// <summary>Carries out the operations waiting for the device.</summary>
        void Execute();
    }
}
