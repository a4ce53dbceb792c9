using System;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// A hook of the client that external apps call; it runs a command of another app's plug-in command executer
    /// (<see cref="IPluginCommandExecuterAction"/>) when the calling app may. <see cref="Action"/> is a
    /// <c>Func&lt;string callerName, string executerName, string command, string parameters, object&gt;</c>.
    /// </summary>
    public interface IPluginCommandRegisterAction
    {
        Delegate Action { get; }
    }
}
