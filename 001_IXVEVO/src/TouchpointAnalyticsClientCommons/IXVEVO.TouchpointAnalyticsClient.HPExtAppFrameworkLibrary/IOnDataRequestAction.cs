using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it answers an app's request for a value of the client. <see cref="Action"/> is a
    /// <c>Func&lt;string sender, string key, object&gt;</c>.
    /// </summary>
    public interface IOnDataRequestAction
    {
        Delegate Action { get; }
    }
}
