namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A record about the monitors themselves (a monitor group, ...): a data class that also names its class
    /// identifier ("7.45", ...).
    /// </summary>
    public abstract class MonitorDataClass : DataClass
    {
        public abstract string ClassID { get; }
    }
}
