using System;
using System.IO.Pipes;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    /// <summary>
    /// The client end of a local named pipe (byte mode, one UTF-8 line per message).
    /// </summary>
    public class NamedPipeClient : AbstractConnectionService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NamedPipeClient));

        /// <summary>
        /// Milliseconds <see cref="Start"/> waits for the server to accept the connection.
        /// </summary>
        public const int CONNECT_TIMEOUT = 5000;

        private readonly PipeOptions _options;
        private NamedPipeClientStream _pipe;

        /// <param name="pipeName">The name the server listens on.</param>
        /// <param name="asynchronous">Whether the pipe is opened for asynchronous (overlapped) I/O.</param>
        public NamedPipeClient(string pipeName, bool asynchronous)
        {
            PipeName = pipeName;
            _options = asynchronous ? PipeOptions.Asynchronous : PipeOptions.None;
        }

        public string PipeName { get; }

        public override bool IsConnected => _pipe?.IsConnected ?? false;

        /// <summary>
        /// Connects to the server; false when no server accepted the connection within <see cref="CONNECT_TIMEOUT"/>.
        /// </summary>
        public bool Start()
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, _options);
            try
            {
                pipe.Connect(CONNECT_TIMEOUT);
            }
            catch (TimeoutException)
            {
                LOG.Info($"{this} :: no server answered within {CONNECT_TIMEOUT} ms");
                pipe.Dispose();
                return false;
            }
            _pipe = pipe;
            BeginReading(pipe);
            LOG.Debug($"{this} :: connected");
            return true;
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Stop()
        {
            CloseStream();
        }

        public override string ToString()
        {
            return $"Namedpipe endpoint {PipeName}";
        }
    }
}
