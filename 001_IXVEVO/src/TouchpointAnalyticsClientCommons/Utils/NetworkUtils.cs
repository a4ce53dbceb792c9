using System.Linq;
using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class NetworkUtils
    {
        /// <summary>
        /// True when a network interface other than the loopback is up.
        /// </summary>
        public static bool InternetConnectionAvailable
        {
            get
            {
                try
                {
                    return NetworkInterface.GetIsNetworkAvailable() && NetworkInterface.GetAllNetworkInterfaces()
                        .Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                }
                catch (NetworkInformationException)
                {
                    return false;
                }
            }
        }
    }
}
