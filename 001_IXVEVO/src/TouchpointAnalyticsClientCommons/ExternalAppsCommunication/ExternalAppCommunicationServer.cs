using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// The pipe external apps talk to the service over, one command per message: "status" replies with the
    /// service's version and whether a Core run is going on; "collect" starts a Core run. Anything else is
    /// answered "unknown command".
    /// </summary>
    public class ExternalAppCommunicationServer : NamedPipeServer
    {
        public const string PIPE_NAME = "TouchpointAnalyticsClientService-ExternalApp";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppCommunicationServer));

        public ExternalAppCommunicationServer() : base(PIPE_NAME)
        {
            MessageReceived += OnMessageReceived;
        }

        private string OnMessageReceived(AbstractConnectionService sender, string message)
        {
            string command = message?.Trim().ToLowerInvariant();
            LOG.Info($"{this} :: command '{command}'");
            switch (command)
            {
                case "status":
                    return $"version={TouchpointAnalyticsClientConstants.ApplicationVersion};clientRunning={ClientManagement.IsClientRunning}";
                case "collect":
                    ClientManagement.RunNow();
                    return "started";
                default:
                    return "unknown command";
            }
        }
    }
}
