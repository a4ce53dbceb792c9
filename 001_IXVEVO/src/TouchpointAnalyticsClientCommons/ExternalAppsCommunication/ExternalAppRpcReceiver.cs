using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// Receives the arguments handed to the service: each message is a signed token (JWT). A trusted token's
    /// arguments start a Core run with them; the reply is "accepted" or "rejected".
    /// </summary>
    public class ExternalAppRpcReceiver : NamedPipeServer
    {
        public const string PIPE_NAME = "TouchpointAnalyticsClientService-ArgumentReceiver";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppRpcReceiver));

        public ExternalAppRpcReceiver() : base(PIPE_NAME)
        {
            MessageReceived += OnMessageReceived;
        }

        private string OnMessageReceived(AbstractConnectionService sender, string token)
        {
            string[] args = JwtSecurityTokenParser.GetValidatedArguments(token);
            if (args == null)
            {
                return "rejected";
            }
            LOG.Info($"Running the client with the {args.Length} argument(s) received");
            ClientManagement.RunNow(args, true);
            return "accepted";
        }
    }
}
