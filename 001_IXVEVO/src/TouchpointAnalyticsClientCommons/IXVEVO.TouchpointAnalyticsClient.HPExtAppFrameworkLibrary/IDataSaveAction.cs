using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it saves data an app gives. <see cref="Action"/> is a
    /// <c>Func&lt;string appName, Dictionary&lt;string, IEnumerable&lt;JObject&gt;&gt; data, bool&gt;</c>.
    /// </summary>
    public interface IDataSaveAction
    {
        Delegate Action { get; }
    }
}
