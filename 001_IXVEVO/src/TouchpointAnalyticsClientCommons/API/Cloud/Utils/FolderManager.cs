namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// Names of the upload folders under the transfer folder (TouchpointAnalyticsClientConstants.TransferInterfaceFolder).
    /// </summary>
    public static class FolderManager
    {
        /// <summary>
        /// Monitor data that could not be uploaded; the service merges it and uploads it again every hour.
        /// </summary>
        public const string FOLDER_RETRY_MONITOR_LATER = "RetryMonitorLater";

        /// <summary>
        /// Data files that could not be uploaded; the cloud uploader sends them again on its next upload.
        /// </summary>
        public const string FOLDER_RETRY_LATER = "RetryLater";
    }
}
