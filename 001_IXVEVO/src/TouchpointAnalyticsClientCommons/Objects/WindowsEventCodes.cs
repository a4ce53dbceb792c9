/*
 * Gives each event-log entry the client writes a fixed numeric event id. The members are plain
 * enum values, so the numbers, not the names, are what identify an entry in the log. Most ids run
 * without gaps from 1000 to 1033, and four members keep small ids outside that range.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Event identifiers of the entries the client writes to the Windows event log.
    /// </summary>
    public enum WindowsEventCodes
    {
        /// <summary>
        /// The ids from here to ServiceProviderTaskCancelRequestedInternuptionUnknownException are
        /// consecutive, so a new code added to this block takes 1034 to keep every id unique.
        /// </summary>
        OTHER_ERROR = 1000,
        AnalyticInsightsExited = 1001,
        ConsentInvalid = 1002,
        CoreCollectionDisabled = 1003,
        DataPullException = 1004,
        EventLogCorruption = 1005,
        GpuDetailed = 1006,
        HpLogUnhandledException = 1007,
        HpLogUnresolvedResource = 1008,
        NoUploadFileFound = 1009,
        UploadExceptionInCore = 1010,
        PROVIDER_LOAD_FAILED = 1011,
        PROVIDER_REGISTRY_FLAGS_FAILED = 1012,
        TYPES_LOADING_FAILED = 1013,
        TouchpointCommonErrorFatal = 1014,
        ClientDataCollectorOperationHasBeenAborted = 1015,
        ModelLoadingException = 1016,
        MonitorAmbientTransientError = 1017,
        M365OS_Intialize_ConnectionMonitor = 1018,
        MiniDumpWatcher_Blocked = 1019,
        MiniDumpWatcher_CreateDataFolderFailed = 1020,
        MiniDumpWatcher_GetMiniDumpPathhRegistryFailed = 1021,
        MiniDumpWatcher_TriggerInitFailed = 1022,
        MiniDumpWatcher_TriggerLoggingFailed = 1023,
        ProviderOrchestratorInternalError = 1024,
        ProviderOrchestratorLoadError = 1025,
        ProviderOrchestratorModuleLoadWarning = 1026,
        ProviderOrchestratorStartError = 1027,
        Provider_Information = 1028,
        ProvidersThatCanBeQueryed = 1029,
        ProvidersThatNeedToBeStopped = 1030,
        RetrievePrevMonitorGroupEvent = 1031,
        ServiceProviderTaskCancelRequestedInternuptionException = 1032,
        ServiceProviderTaskCancelRequestedInternuptionUnknownException = 1033,
        /// <summary>
        /// Each of these four has the number in its own name as its value, so renumbering one
        /// changes the id the log shows while its name still reads the old number.
        /// </summary>
        WindowsEventCode_43 = 43,
        WindowsEventCode_44 = 44,
        WindowsEventCode_86 = 86,
        WindowsEventCode_116 = 116
    }
}
