using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Hands the arguments the service exe was started with to the running service: the first argument, a
    /// signed token (JWT), is sent over the named pipe of the <see cref="ExternalAppRpcReceiver"/>, which
    /// checks it.
    /// </summary>
    public static class ArgumentParsingHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ArgumentParsingHelper));
        private static readonly TimeSpan REPLY_TIMEOUT = TimeSpan.FromSeconds(10);

        /// <summary>
        /// True when the service replied; <paramref name="model"/> holds the token sent and the reply.
        /// </summary>
        public static bool SendArgument(string[] args, out InputAgrsModel model)
        {
            model = new InputAgrsModel { Token = args != null && args.Length > 0 ? args[0] : null };
            if (string.IsNullOrWhiteSpace(model.Token))
            {
                return false;
            }
            var client = new NamedPipeClient(ExternalAppRpcReceiver.PIPE_NAME, true);
            string reply = null;
            using (var replied = new ManualResetEventSlim(false))
            {
                client.MessageReceived += (sender, message) =>
                {
                    reply = message;
                    replied.Set();
                    return null;
                };
                try
                {
                    if (!client.Start() || !client.SendMessage(model.Token))
                    {
                        LOG.Warn($"Unable to send the arguments to the service over '{ExternalAppRpcReceiver.PIPE_NAME}'");
                        return false;
                    }
                    replied.Wait(REPLY_TIMEOUT);
                }
                finally
                {
                    client.Stop();
                }
            }
            model.Reply = reply;
            LOG.Debug($"The service replied :: {reply}");
            return reply != null;
        }
    }
}
