namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Marks a program that reports its fatal errors through <see cref="EventLogOnFatalUtils"/>.
    /// </summary>
    public interface IEventLogOnFatal
    {
    }
}
