using System.ServiceProcess;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Service
{
    /// <summary>
    /// Reads the state of Windows services from the service control manager.
    /// </summary>
    public static class WindowsServiceManager
    {
        /// <summary>
        /// The status of the service <paramref name="serviceName"/>; throws when there is no such service.
        /// </summary>
        public static ServiceControllerStatus GetServiceControllerStatus(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.Status;
            }
        }
    }
}
