using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.Service;
using IXVEVO.TouchpointAnalyticsClient.Core;
using System.ServiceProcess;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core
{

    /// <summary>
    /// Handles interproceess communication. For example comm b/w this Core & the service
    /// </summary>
    internal class InterProcessCommunication : CoreNamedPipeClientWrapper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InterProcessCommunication));
        protected NamedPipeClient NamedPipeClient;
        /// <summary>
        /// Fixed pipe name that the service must also use, so both sides have to change together.
        /// </summary>
        public string NamedPipeID => "10b8fdb8-f6ed-40dd-acb6-2bef02c17daf-GraphicsProvider";
        public bool NamePipeConnected { get; private set; }

        /// <summary>
        /// Static, so the guard is shared across all instances; it stays set while connected,
        /// and is cleared by a failed attempt or in OnDisconnected.
        /// </summary>
        protected static bool tryingToConnect = false;
        /// <summary>
        /// Static retry count that is never reset, so at most three reconnect attempts happen in
        /// the whole process lifetime.
        /// </summary>
        private static int counter = 0;           
        /// <summary>
        /// Default constructor
        /// </summary>
        public InterProcessCommunication()
        {
            InitNamePipe();
        }
        /// <summary>
        /// Initializes the named pipe client
        /// </summary>
        private void InitNamePipe()
        {
            NamedPipeClient = new NamedPipeClient(NamedPipeID, true);
            NamedPipeClient.DisconnectedEvent += OnDisconnected;
            Connect();
        }

        /// <summary>
        /// as Service & Core pass on same machine
        /// so to verify event raised for connection disconnection we have used windowserviceManager
        /// </summary>
        /// <returns></returns>
        public bool IsTAServiceRunning()
        {
            ServiceControllerStatus status = WindowsServiceManager.GetServiceControllerStatus("HpTouchpointAnalyticsService");
            // Any status other than Stopped or StopPending, including start or pause states,
            // counts as running.
            if (status == ServiceControllerStatus.Stopped || status == ServiceControllerStatus.StopPending)
            {
                return (false);
            }
            return true;
        }
        public bool Connect()
        {
            LOG.Info($"Starting to connect via Core-Named-Pipe");

            if (!tryingToConnect)
            {
                tryingToConnect = true;
                try
                {
                    NamePipeConnected = NamedPipeClient.Start();
                    LOG.Info(string.Format("'{0}' Connection status of Client in Core : '{1}'", NamedPipeID, NamedPipeClient.IsConnected));
                    LOG.Info($"Core Named-Pipe has started :: {NamePipeConnected} ");
                }
                catch (Exception ex)
                {
                    // On failure the disconnect handler is unhooked, so this client gets no
                    // further reconnect attempts from disconnect events.
                    NamedPipeClient.DisconnectedEvent -= OnDisconnected;
                    LOG.Error($"Exception during connecting client in Core with process.Error : {ex}");
                }
                // A failed attempt lets the next Connect call try again.
                if (!NamePipeConnected)
                {
                    tryingToConnect = false;
                }
            }
            else
            {
                LOG.Info("Trying to connect the client to the server :: ongoing process ");
            }
            // Returns the last known state; while another connect is in progress, this can be a
            // stale value.
            return NamePipeConnected;
        }



        /// <summary>
        /// In normal process core awaits for service to complete tasks if core completes first it waits for services
        /// so we will need for service process termination so that core can terminate. that is what code is doing
        /// </summary>
        /// <param name="pPipeStream"></param>
        public void OnDisconnected(AbstractConnectionService pPipeStream)
        {
            try
            {
                // Clears the guard so the Connect calls in the loop below actually try again.
                tryingToConnect = false;
                NamePipeConnected = false;
                int MaxCounts = 3;
                if (counter >= MaxCounts)
                {
                    LOG.Info("Max retries exhausted.. not trying to connect to TA service, continuing with data collection..");
                    return;
                }
                // Up to three tries, one second apart, while the service is running; stops at once
                // if the service stops.
                for (; counter < MaxCounts;)
                {
                    counter = counter + 1;
                    System.Threading.Thread.Sleep(1000);
                    if (IsTAServiceRunning())
                    {
                        LOG.Info("TA service is running so trying connecting again.");
                        if (Connect())
                            return;
                    }
                    else
                    {
                        break;
                    }
                }
                //check if service is running by using TA service status then core/uploader should exit
                if (IsTAServiceRunning())
                {
                    LOG.Info("Not able to connect to service via named-pipe, but service is running so continuing with data collection...");
                }
                else
                {
                    //service is not running, so core/uploader should exit.
                    LOG.Info("Exiting core as service is not running...");
                    // Asks other threads to stop, then waits 20 seconds before forcing the exit,
                    // which still reports SUCCESS.
                    SystemManager.Instance.Stop();
                    //sleep for upto 20s so that all other threads can close properly.
                    System.Threading.Thread.Sleep(20000);
                    LOG.Info("All threads didn't stop within 20 seconds, exiting core...");
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS);
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to disconnect the client in core for clientId : '{NamedPipeID}'.Error : {ex.Message}");
            }
            finally
            {
                LOG.Info($"Disconnection between service and core was detected. ");
            }
        }

        /// <summary>
        /// Gets the name of the pipe used by the client
        /// </summary>
        /// <returns></returns>
        public string GetPipeName()
        {
            string pipeName = string.Empty;
            if (NamedPipeClient != null)
            {
                pipeName = NamedPipeClient.ToString();
                if (!string.IsNullOrEmpty(pipeName))
                {
                    // Strips the endpoint prefix from ToString to leave the bare pipe name; empty
                    // when there is no client.
                    pipeName = pipeName.Replace("Namedpipe endpoint", "")?.Trim();
                }
            }
            return pipeName;

        }
    }
}
