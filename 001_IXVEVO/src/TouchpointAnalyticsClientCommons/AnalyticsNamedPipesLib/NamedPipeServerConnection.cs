using System.IO.Pipes;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    /// <summary>
    /// The server end of one client's connection to a <see cref="NamedPipeServer"/>: the value a
    /// <see cref="AbstractConnectionService.MessageReceived"/> handler returns is sent back as the reply.
    /// </summary>
    public class NamedPipeServerConnection : AbstractConnectionService
    {
        private readonly NamedPipeServerStream _pipe;

        internal NamedPipeServerConnection(string pipeName, NamedPipeServerStream pipe)
        {
            PipeName = pipeName;
            _pipe = pipe;
        }

        public string PipeName { get; }

        public override bool IsConnected => _pipe.IsConnected;

        protected override bool RepliesToMessages => true;

        internal void Start()
        {
            BeginReading(_pipe);
        }

        /// <summary>
        /// Closes this client's connection.
        /// </summary>
        public void Close()
        {
            CloseStream();
        }

        public override string ToString()
        {
            return $"Namedpipe endpoint {PipeName} (server)";
        }
    }
}
