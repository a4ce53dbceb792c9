using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// The hooks of the client that external apps call about scheduled cloud jobs. <see cref="SendPluginResponseAction"/> is a
    /// <c>Action&lt;string name, string id, string state, string result, string jobType&gt;</c> (an app reports a run of a job);
    /// <see cref="DeleteShadowAction"/> is a <c>Action&lt;string jobId, string jobType&gt;</c> (an app asks that a job be
    /// scheduled no more).
    /// </summary>
    public interface IScheduledJobPluginAction
    {
        Delegate SendPluginResponseAction { get; }

        Delegate DeleteShadowAction { get; }
    }
}
