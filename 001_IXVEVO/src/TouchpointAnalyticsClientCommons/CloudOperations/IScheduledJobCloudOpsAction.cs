using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations
{
    /// <summary>
    /// What the job scheduler (<see cref="CloudOperationsJobSchedulerManager"/>) reaches the client's scheduled-job
    /// executer through (<see cref="CloudOperationsActions"/>): <see cref="GetAuthTokenAction"/> is a <c>Func&lt;string&gt;</c>
    /// (the client's authentication token), <see cref="SendResponseAction"/> an <c>Action&lt;string jobResponse&gt;</c> (a job
    /// response to send to the cloud) and <see cref="ForwardScehduleJobToPluginAction"/> an <c>Action&lt;string jobPayload&gt;</c>
    /// (a scheduled job that is due, to run on its plug-in).
    /// </summary>
    public interface IScheduledJobCloudOpsAction
    {
        Delegate GetAuthTokenAction { get; }

        Delegate SendResponseAction { get; }

        Delegate ForwardScehduleJobToPluginAction { get; }
    }
}
