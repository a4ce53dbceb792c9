using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.InternalAppsCommunication.Test
{
    /// <summary>
    /// A named-pipe server for trying the client's internal pipe communication in test mode: it sends each
    /// message back to its sender.
    /// </summary>
    public class InternalAppCommunicationTestServer : NamedPipeServer
    {
        public const string PIPE_NAME = "TouchpointAnalyticsClientService-InternalAppTest";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InternalAppCommunicationTestServer));

        public InternalAppCommunicationTestServer() : base(PIPE_NAME)
        {
            MessageReceived += OnMessageReceived;
        }

        private string OnMessageReceived(AbstractConnectionService sender, string message)
        {
            LOG.Debug($"{this} :: echo '{message}'");
            return message;
        }
    }
}
