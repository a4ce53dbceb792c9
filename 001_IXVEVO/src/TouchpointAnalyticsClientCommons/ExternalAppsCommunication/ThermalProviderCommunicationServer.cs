using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// The service's end of the thermal provider pipe, the same as the graphics one: a connected client
    /// learns from the connection's end that the service stopped. Each message received is logged.
    /// </summary>
    public class ThermalProviderCommunicationServer : NamedPipeServer
    {
        public const string PIPE_NAME = "10b8fdb8-f6ed-40dd-acb6-2bef02c17daf-ThermalProvider";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ThermalProviderCommunicationServer));
        private static readonly Lazy<ThermalProviderCommunicationServer> _instance =
            new Lazy<ThermalProviderCommunicationServer>(() => new ThermalProviderCommunicationServer());

        public static ThermalProviderCommunicationServer ProcessInstance => _instance.Value;

        private ThermalProviderCommunicationServer() : base(PIPE_NAME)
        {
            ClientConnected += sender => LOG.Info($"{this} :: a client connected");
            MessageReceived += OnMessageReceived;
        }

        private string OnMessageReceived(AbstractConnectionService sender, string message)
        {
            LOG.Debug($"{this} :: received '{message}'");
            return null;
        }
    }
}
