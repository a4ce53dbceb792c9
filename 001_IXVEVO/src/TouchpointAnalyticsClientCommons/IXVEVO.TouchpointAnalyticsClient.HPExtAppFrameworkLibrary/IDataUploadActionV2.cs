using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it uploads data an app collected for a cloud job. <see cref="Action"/> is a
    /// <c>Func&lt;string sender, string jobId, Dictionary&lt;string, IEnumerable&lt;JObject&gt;&gt; data, bool&gt;</c>.
    /// </summary>
    public interface IDataUploadActionV2
    {
        Delegate Action { get; }
    }
}
