using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// The service's end of the graphics provider pipe that the Core connects to while it runs: the
    /// connection tells the Core the service is up, and its end when the service stops (the Core then exits).
    /// Each message received is logged.
    /// </summary>
    public class GraphicsProviderCommunicationServer : NamedPipeServer
    {
        public const string PIPE_NAME = "10b8fdb8-f6ed-40dd-acb6-2bef02c17daf-GraphicsProvider";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GraphicsProviderCommunicationServer));
        private static readonly Lazy<GraphicsProviderCommunicationServer> _instance =
            new Lazy<GraphicsProviderCommunicationServer>(() => new GraphicsProviderCommunicationServer());

        public static GraphicsProviderCommunicationServer ProcessInstance => _instance.Value;

        private GraphicsProviderCommunicationServer() : base(PIPE_NAME)
        {
            ClientConnected += sender => LOG.Info($"{this} :: the Core connected");
            MessageReceived += OnMessageReceived;
        }

        private string OnMessageReceived(AbstractConnectionService sender, string message)
        {
            LOG.Debug($"{this} :: received '{message}'");
            return null;
        }
    }
}
