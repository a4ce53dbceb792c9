namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor
{
    /// <summary>
    /// Base of the event monitor subscriber plug-ins: gives them a name.
    /// </summary>
    public abstract class Subscriber
    {
        /// <summary>
        /// The subscriber's name; by default the name of its class.
        /// </summary>
        public virtual string Name => GetType().Name;
    }
}
