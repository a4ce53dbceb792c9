using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it uploads data an app collected. <see cref="Action"/> is a
    /// <c>Func&lt;string sender, Dictionary&lt;string, IEnumerable&lt;JObject&gt;&gt; data, bool&gt;</c>.
    /// </summary>
    public interface IDataUploadAction
    {
        Delegate Action { get; }
    }
}
