using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation
{
    /// <summary>
    /// Applies the network-adapter settings of the configuration: "networkAdapterConfig.enableNetshNativeApi"
    /// starts (true) or stops (false) the <see cref="NetshNativeApiWorkerThread"/>; without the setting the
    /// worker is left as it is (the service's custom commands start and stop it too).
    /// </summary>
    public class NetworkAdapterConfigHelper : ISubscriber<TaConfigurationFile>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkAdapterConfigHelper));
        private static readonly Lazy<NetworkAdapterConfigHelper> _instance =
            new Lazy<NetworkAdapterConfigHelper>(() => new NetworkAdapterConfigHelper());

        public static NetworkAdapterConfigHelper Instance => _instance.Value;

        public string Name => nameof(NetworkAdapterConfigHelper);

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            try
            {
                bool? enableNetsh = TaConfigurationFile.Instance.ReadBool("networkAdapterConfig.enableNetshNativeApi");
                if (enableNetsh == true)
                {
                    NetshNativeApiWorkerThread.Instance.Start();
                }
                else if (enableNetsh == false)
                {
                    NetshNativeApiWorkerThread.Instance.Stop();
                }
                publisher?.OnCompleted(this);
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to apply the network adapter configuration :: {ex.Message}");
                (publisher as IPublisherV2<TaConfigurationFile>)?.OnError(this, ex);
            }
        }
    }
}
