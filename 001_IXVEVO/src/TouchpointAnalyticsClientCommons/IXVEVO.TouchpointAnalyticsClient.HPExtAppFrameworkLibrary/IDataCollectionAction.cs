using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it collects the data classes an app asks for. <see cref="Action"/> is a
    /// <c>Action&lt;string sender, IEnumerable&lt;string&gt; dataClasses&gt;</c>.
    /// </summary>
    public interface IDataCollectionAction
    {
        Delegate Action { get; }
    }
}
