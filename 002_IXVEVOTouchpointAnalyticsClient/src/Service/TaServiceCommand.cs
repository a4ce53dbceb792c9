/*
 * Numeric command codes for the service, ranging from printing the next execution to running netsh
 * and executing or downloading immediately.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    /// <summary>
    /// Ta service commands
    /// </summary>
    public enum TaServiceCommand : int
    {
        PrintNextExection = 0x96,
        StartNetshNativeCommand = 0xA0,
        StopNetshNativeCommand = 0xA1,
        CleanAndExecuteNow = 0xC8,
        ExecuteNow = 0xC9,
        DownloadConfigAndUploadFailedFiles = 0xCA
    }
}
