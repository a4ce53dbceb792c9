using System;
using System.IO;
using System.Text;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    /// <summary>
    /// One end of a connection carrying text messages: each message is one UTF-8 line ending in "\n"
    /// (the stream is read in byte mode, so lines delimit the messages). A reader thread raises
    /// <see cref="MessageReceived"/> per line and <see cref="DisconnectedEvent"/> once the other end is gone.
    /// </summary>
    public abstract class AbstractConnectionService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AbstractConnectionService));
        private static readonly Encoding UTF8 = new UTF8Encoding(false);

        private readonly object _writeLock = new object();
        private Stream _stream;
        private StreamWriter _writer;

        public event MessageReceivedHandler MessageReceived;

        public event ConnectionChangedHandler DisconnectedEvent;

        public abstract bool IsConnected { get; }

        /// <summary>
        /// Whether the value returned by a <see cref="MessageReceived"/> handler is sent back as the reply.
        /// </summary>
        protected virtual bool RepliesToMessages => false;

        /// <summary>
        /// Sends <paramref name="message"/> as one line; false when the connection is closed or broken.
        /// </summary>
        public bool SendMessage(string message)
        {
            lock (_writeLock)
            {
                if (_writer == null || !IsConnected)
                {
                    return false;
                }
                try
                {
                    _writer.Write(message + "\n");
                    _writer.Flush();
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    LOG.Warn($"{this} :: unable to send a message :: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts exchanging messages over the connected <paramref name="stream"/>.
        /// </summary>
        protected void BeginReading(Stream stream)
        {
            lock (_writeLock)
            {
                _stream = stream;
                _writer = new StreamWriter(stream, UTF8);
            }
            var reader = new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = ToString() };
            reader.Start();
        }

        /// <summary>
        /// Closes the connection; the reader thread then raises <see cref="DisconnectedEvent"/>.
        /// </summary>
        protected void CloseStream()
        {
            Stream stream;
            lock (_writeLock)
            {
                stream = _stream;
            }
            stream?.Dispose();
        }

        private void ReadLoop(Stream stream)
        {
            try
            {
                using (var reader = new StreamReader(stream, UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string reply = null;
                        try
                        {
                            reply = MessageReceived?.Invoke(this, line);
                        }
                        catch (Exception ex)
                        {
                            LOG.Error($"{this} :: message handler failed :: {ex.Message}");
                        }
                        if (RepliesToMessages && reply != null)
                        {
                            SendMessage(reply);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                LOG.Debug($"{this} :: connection ended :: {ex.Message}");
            }
            lock (_writeLock)
            {
                if (_stream == stream)
                {
                    _writer = null;
                    _stream = null;
                }
            }
            stream.Dispose();
            DisconnectedEvent?.Invoke(this);
        }
    }
}
