namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// What the cloud tells the client to do when it authenticates.
    /// </summary>
    public enum ControlInterventionLevel
    {
        /// <summary>Go on as usual.</summary>
        NONE,
        /// <summary>Stop uploading, for good.</summary>
        DisableTransmissions,
        /// <summary>Stop running, for good.</summary>
        DisabledByConfiguration,
        /// <summary>Uninstall the client.</summary>
        UnableToUninstall
    }
}
