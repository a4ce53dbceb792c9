namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// How the client was installed: by its Windows Installer package, by a driver (INF) package into the
    /// driver store, or by copying its files (neither).
    /// </summary>
    public enum InstallerType
    {
        Standalone,
        MSI,
        INF
    }
}
