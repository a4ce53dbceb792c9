namespace IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations
{
    /// <summary>
    /// A cloud-operations plug-in that also carries out single actions asked of the device (a JSON action
    /// document, authorized by the client's authentication token).
    /// </summary>
    public abstract class CloudOperationsManager : ICloudOperationsServiceProvider
    {
        public abstract string Name { get; }

        public abstract void Execute();

        /// <summary>Carries out the action; true when it was done.</summary>
        public abstract bool ProcessAction(string jsonContent, string authToken);
    }
}
