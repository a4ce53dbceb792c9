using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A plug-in command executer of an external app: a public class in an external app's library (under the ExternalApps
    /// data folder) whose commands other apps may run. <see cref="Action"/> is a
    /// <c>Func&lt;string command, string parameters, object&gt;</c>.
    /// </summary>
    public interface IPluginCommandExecuterAction
    {
        string Name { get; }

        Delegate Action { get; }
    }
}
