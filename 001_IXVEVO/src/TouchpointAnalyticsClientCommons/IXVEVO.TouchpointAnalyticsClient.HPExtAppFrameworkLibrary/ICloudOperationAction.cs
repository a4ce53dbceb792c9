using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it runs a cloud operation an app asks for. <see cref="Action"/> is a
    /// <c>Func&lt;string name, string jobId, string jsonContent, bool&gt;</c>.
    /// </summary>
    public interface ICloudOperationAction
    {
        Delegate Action { get; }
    }
}
