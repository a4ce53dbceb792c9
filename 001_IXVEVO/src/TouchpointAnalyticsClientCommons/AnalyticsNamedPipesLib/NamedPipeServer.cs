/*
 * Accepts clients on a local named pipe, relays their messages and tracks who is connected. Start
 * launches a background thread that loops in Listen, opening a fresh pipe instance and waiting for
 * a client. Accept wraps each connected pipe in a NamedPipeServerConnection, adds it to the shared
 * list and forwards its events through this server's events. Stop cancels the listener and closes
 * every connection. Both the list and the cancellation source are guarded by one lock, and callers
 * iterate over copies of the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    /// <summary>
    /// A local named-pipe server (byte mode, one UTF-8 line per message) that accepts any number of clients.
    /// Each client's messages are raised as <see cref="MessageReceived"/>; a non-null value returned by the
    /// handler is sent back to that client as the reply. Communication servers derive from it or own one.
    /// </summary>
    public class NamedPipeServer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NamedPipeServer));

        /// <summary>
        /// Guards _connections and _cancellation, which the listener thread, disconnect handlers
        /// and callers all touch.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<NamedPipeServerConnection> _connections = new List<NamedPipeServerConnection>();
        /// <summary>
        /// Non-null exactly while running. Each Start creates a new source, so a Stop followed by a
        /// Start gets a fresh token.
        /// </summary>
        private CancellationTokenSource _cancellation;

        public NamedPipeServer(string pipeName)
        {
            PipeName = pipeName;
        }

        public string PipeName { get; }

        public bool IsRunning => _cancellation != null;

        public event MessageReceivedHandler MessageReceived;

        public event ConnectionChangedHandler ClientConnected;

        public event ConnectionChangedHandler DisconnectedEvent;

        /// <summary>
        /// The clients connected now.
        /// </summary>
        public List<NamedPipeServerConnection> Connections
        {
            get
            {
                // A copy lets callers iterate without holding the lock while disconnect handlers
                // remove entries.
                lock (_lock) return new List<NamedPipeServerConnection>(_connections);
            }
        }

        /// <summary>
        /// Starts listening; true when the server is listening.
        /// </summary>
        public virtual bool Start()
        {
            lock (_lock)
            {
                // A second Start returns true without creating a second listener thread.
                if (_cancellation != null)
                {
                    return true;
                }
                _cancellation = new CancellationTokenSource();
            }
            // The listener receives the token, not the source, so it still sees the cancellation
            // after Stop clears the field.
            CancellationToken token = _cancellation.Token;
            var listener = new Thread(() => Listen(token)) { IsBackground = true, Name = ToString() };
            listener.Start();
            LOG.Info($"{this} :: listening");
            return true;
        }

        /// <summary>
        /// Stops listening and closes every client's connection.
        /// </summary>
        public virtual void Stop()
        {
            lock (_lock)
            {
                _cancellation?.Cancel();
                _cancellation = null;
            }
            // Iterates over a snapshot, because the disconnect handler added in Accept removes
            // entries from the list.
            foreach (NamedPipeServerConnection connection in Connections)
            {
                connection.Close();
            }
            LOG.Info($"{this} :: stopped");
        }

        /// <summary>
        /// Sends <paramref name="message"/> to every connected client; returns how many got it.
        /// </summary>
        public int Broadcast(string message)
        {
            int sent = 0;
            foreach (NamedPipeServerConnection connection in Connections)
            {
                // Only sends that return true are counted.
                if (connection.SendMessage(message)) sent++;
            }
            return sent;
        }

        private void Listen(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // A new server instance is needed for each client. MaxAllowedServerInstances lets
                // earlier clients stay connected while the next instance waits.
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    // Wait wraps failures in an AggregateException, and GetBaseException in the
                    // log unwraps it.
                    pipe.WaitForConnectionAsync(token).Wait();
                }
                catch (Exception ex)
                {
                    pipe.Dispose();
                    // Cancellation from Stop ends the loop. Other failures are retried after one
                    // second, so a repeating error does not spin the thread.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    LOG.Warn($"{this} :: unable to accept a client :: {ex.GetBaseException().Message}");
                    Thread.Sleep(1000);
                    continue;
                }
                Accept(pipe);
            }
        }

        private void Accept(NamedPipeServerStream pipe)
        {
            var connection = new NamedPipeServerConnection(PipeName, pipe);
            // The sender passed on is the connection itself, so handlers can tell which client
            // sent the message.
            connection.MessageReceived += (sender, message) => MessageReceived?.Invoke(sender, message);
            connection.DisconnectedEvent += sender =>
            {
                // Removes the connection captured in this closure, not whatever the sender
                // argument is.
                lock (_lock) _connections.Remove(connection);
                LOG.Debug($"{this} :: a client disconnected");
                DisconnectedEvent?.Invoke(sender);
            };
            // The connection is added before ClientConnected and Start, so handlers already find
            // it in Connections and reading only begins once it is registered.
            lock (_lock) _connections.Add(connection);
            LOG.Debug($"{this} :: a client connected");
            ClientConnected?.Invoke(connection);
            connection.Start();
        }

        public override string ToString()
        {
            return $"Namedpipe server {PipeName}";
        }
    }
}
