namespace IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService
{
    /// <summary>
    /// What a generic IoT message carries.
    /// </summary>
    public enum IoTPayloadType
    {
        TPARawData,
        EventHub_Type_GZIP_Format,
        NewDataUpload,
        GenericAction,
        SCHEDULED_JOB_RESPONSE
    }
}
