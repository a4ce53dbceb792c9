namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor
{
    /// <summary>
    /// The monitor model an event monitor subscriber serves; publisher settings name it.
    /// </summary>
    public class MonitorModel
    {
        public MonitorModel(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
