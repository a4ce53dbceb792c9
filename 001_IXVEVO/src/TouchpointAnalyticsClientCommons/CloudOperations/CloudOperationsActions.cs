using System;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations
{
    /// <summary>
    /// The actions of the client's scheduled-job executer (see <see cref="IScheduledJobCloudOpsAction"/>) that the job
    /// scheduler calls; each one attached replaces the one before. Attaching the forward action starts the scheduler.
    /// </summary>
    public class CloudOperationsActions
    {
        private readonly object _lock = new object();
        private Delegate _getAuthTokenAction;
        private Delegate _sendResponseAction;
        private Delegate _forwardScheduleJobToPluginAction;

        public void AttachGetAuthTokenAction(Delegate action)
        {
            lock (_lock) _getAuthTokenAction = action;
        }

        public void AttachSendResponseAction(Delegate action)
        {
            lock (_lock) _sendResponseAction = action;
        }

        public void AttachForwardScehduleJobToPluginAction(Delegate action)
        {
            lock (_lock) _forwardScheduleJobToPluginAction = action;
            CloudOperationsJobSchedulerManager.Instance.Start();
        }

        public void DetachActions()
        {
            lock (_lock)
            {
                _getAuthTokenAction = null;
                _sendResponseAction = null;
                _forwardScheduleJobToPluginAction = null;
            }
        }

        /// <summary>The client's authentication token; null when no action is attached.</summary>
        public string GetAuthToken() => Invoke(Current(ref _getAuthTokenAction)) as string;

        /// <summary>Sends the job response; false when no action is attached.</summary>
        public bool SendResponse(string jobResponse) => Run(Current(ref _sendResponseAction), jobResponse);

        /// <summary>Hands the due job to its plug-in; false when no action is attached.</summary>
        public bool ForwardScehduleJobToPlugin(string jobPayload) => Run(Current(ref _forwardScheduleJobToPluginAction), jobPayload);

        private Delegate Current(ref Delegate action)
        {
            lock (_lock) return action;
        }

        private static bool Run(Delegate action, params object[] args)
        {
            if (action == null) return false;
            Invoke(action, args);
            return true;
        }

        private static object Invoke(Delegate action, params object[] args)
        {
            try
            {
                return action?.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }
    }
}
