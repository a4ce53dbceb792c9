using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A job executer of an external app: a public class in an external app's library (under the ExternalApps data
    /// folder) that runs the cloud jobs whose configured executer name is its <see cref="Name"/>. <see cref="Action"/> is a
    /// <c>Func&lt;string jobPayload, bool&gt;</c>: it runs the job (the job document) and tells whether it started it.
    /// </summary>
    public interface IJobServiceExecuterAction
    {
        string Name { get; }

        Delegate Action { get; }
    }
}
