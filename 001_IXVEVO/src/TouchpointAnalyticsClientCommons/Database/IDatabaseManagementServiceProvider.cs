namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    /// <summary>
    /// A database-management plug-in: it creates or maintains a local database when executed.
    /// </summary>
    public interface IDatabaseManagementServiceProvider
    {
        string Name { get; }

        void Execute();
    }
}
