namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    /// <summary>
    /// Tells which providers' data, and execution details, may be kept in the local database.
    /// </summary>
    public interface IProviderSQLiteStorage
    {
        bool CanSaveToSQLite(Provider provider);

        bool CanSaveExecutionDetailsToSQLite(Provider provider);
    }
}
