namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor
{
    /// <summary>
    /// An event monitor subscriber plug-in (a public class with a public parameterless constructor).
    /// The publisher it is subscribed to asks it for its data on each change it sees.
    /// </summary>
    public interface IEventMonitorGroup
    {
        /// <summary>
        /// The model it serves; null when it serves none.
        /// </summary>
        MonitorModel MonitorModel { get; }

        /// <summary>
        /// The data as it is now; null when there is none.
        /// </summary>
        object CollectData();
    }
}
