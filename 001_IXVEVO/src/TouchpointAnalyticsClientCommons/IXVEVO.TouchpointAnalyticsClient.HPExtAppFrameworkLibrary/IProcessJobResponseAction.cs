using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it reports the state of a cloud job an app ran. <see cref="Action"/> is a
    /// <c>Func&lt;string name, string id, string state, string result, bool&gt;</c>.
    /// </summary>
    public interface IProcessJobResponseAction
    {
        Delegate Action { get; }
    }
}
