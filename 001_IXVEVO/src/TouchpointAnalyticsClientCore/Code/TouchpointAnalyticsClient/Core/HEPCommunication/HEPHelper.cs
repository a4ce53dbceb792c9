using System;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication
{
    public class HEPHelper
    {
        #region Constants     

        private static readonly ILog LOG = LogManager.GetLogger(typeof(HEPHelper));

        /// <summary>
        /// Milliseconds to wait for a reply, connection or disconnect before carrying on without
        /// one.
        /// </summary>
        private static int NAMED_PIPE_TIMEOUT = 5000;

        #endregion

        #region Instance Fields

        private NamedPipeClient _NamedPipeClient;

        /// <summary>
        /// Signalled by a received message or a disconnect; both Connect and SendMessage wait on
        /// it, so one Set releases whichever wait is pending.
        /// </summary>
        private AutoResetEvent _AutoResetEvent = new AutoResetEvent(false);

        private HEPMessagesEnum _LastReceivedMessage = HEPMessagesEnum.Error;

        private bool _IsConnecting;

        #endregion

        #region Methods        

        /// <summary>
        /// Connect to the correct Named Pipe Server
        /// </summary>
        /// <param name="pGuid"></param>
        /// <returns></returns>
        public bool Connect(string pGuid)
        {
            bool result = false;
            if (!_IsConnecting)
            {
                // A reply from an earlier call must not count for this one.
                _LastReceivedMessage = HEPMessagesEnum.Error;
                // Launch connection process in task
                Task.Run(new Action(() =>
                {
                    // The flag is set inside the task, so a second Connect issued before the task
                    // runs can start another connection.
                    _IsConnecting = true;
                    try
                    {
                        // A client of an earlier Connect is unhooked first, so its disconnect does
                        // not end this wait, and then closed.
                        if (_NamedPipeClient != null)
                        {
                            _NamedPipeClient.MessageReceived -= OnMessageReceived;
                            _NamedPipeClient.DisconnectedEvent -= OnDisconnected;
                            _NamedPipeClient.Stop();
                        }
                        _NamedPipeClient = new NamedPipeClient(pGuid, true);

                        _NamedPipeClient.MessageReceived += OnMessageReceived;
                        _NamedPipeClient.DisconnectedEvent += OnDisconnected;

                        _NamedPipeClient.Start();
                    }
                    catch (Exception ex)
                    {
                        // The client is still null when its constructor threw on a first Connect.
                        if (_NamedPipeClient != null)
                        {
                            _NamedPipeClient.MessageReceived -= OnMessageReceived;
                            _NamedPipeClient.DisconnectedEvent -= OnDisconnected;
                        }
                        // Nothing observes this task, so the error is logged here; with no reply
                        // parsed, Connect reports failure.
                        LOG.Error("Exception during connecting process", ex);
                    }
                }));
                // Wait for services started
                bool signalled = _AutoResetEvent.WaitOne(NAMED_PIPE_TIMEOUT);
                _IsConnecting = false;
                // Error is the reset value, so true is returned only when the server answered
                // with another message; a timeout, a disconnect or an Error reply gives false.
                if(signalled && _LastReceivedMessage != HEPMessagesEnum.Error)
                {
                    result = true;
                }
            }
            else
            {
                LOG.Info("Connection process is already on going");
            }

            return result;
        }

        /// <summary>
        /// Suspend monitoring
        /// </summary>
        /// <returns></returns>
        public bool SuspendMonitoring()
        {
            // Throws if Connect has not yet created the client, because _NamedPipeClient is null
            // until then.
            return SendMessage($"{_NamedPipeClient.PipeName}:{HEPMessagesEnum.Suspend}:");
        }

        /// <summary>
        /// Resume monitoring
        /// </summary>
        /// <returns></returns>
        public bool ResumeMonitoring()
        {
            return SendMessage($"{_NamedPipeClient.PipeName}:{HEPMessagesEnum.Resume}:");
        }

        /// <summary>
        /// Send a message to the HEP named pipe server
        /// </summary>
        /// <param name="pMessage"></param>
        /// <returns></returns>
        private bool SendMessage(string pMessage)
        {
            bool result = false;

            if (_NamedPipeClient.IsConnected)
            {
                _LastReceivedMessage = HEPMessagesEnum.Error;
                _NamedPipeClient.SendMessage(pMessage);

                //wait for reply
                result = _AutoResetEvent.WaitOne(NAMED_PIPE_TIMEOUT) //wait for confirmation
                    && _LastReceivedMessage != HEPMessagesEnum.Error;
            }

            return result;
        }

        /// <summary>
        /// Process the HEP Named pipe server's disconnection.
        /// </summary>
        /// <param name="pPipeStream"></param>
        private void OnDisconnected(AbstractConnectionService pPipeStream)
        {
            LOG.InfoFormat($"Named Pipe server disconnected {pPipeStream}");
            _AutoResetEvent.Set();
        }

        /// <summary>
        /// Process the HEP Named pipe server's response.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="pMessage"></param>
        /// <returns></returns>
        private string OnMessageReceived(AbstractConnectionService sender, string pMessage)
        {
            // Expected format is "pipeName:command:", for example "abc:Resume:" gives
            // ["abc","Resume",""]; the pipe name is compared case-insensitively.
            string[] _SplittedMessage = pMessage.Split(':');
            if (_SplittedMessage.Length > 1 && !string.IsNullOrEmpty(_SplittedMessage[0]) && _SplittedMessage[0].ToLower() == _NamedPipeClient.PipeName.ToLower())
            {
                // It is the last received message along with the associated command; a command
                // that is not known counts as Error.
                _LastReceivedMessage = Enum.TryParse(_SplittedMessage[1], true, out HEPMessagesEnum command) ? command : HEPMessagesEnum.Error;
            }
            else
            {
                LOG.InfoFormat($"Message received is invalid: {pMessage}");
            }

            // Set for valid and invalid messages alike, so any reply ends the current wait.
            _AutoResetEvent.Set();
            LOG.InfoFormat($"Message received from Server Named Pipe: {pMessage}");

            return pMessage;
        }

        #endregion
    }
}
