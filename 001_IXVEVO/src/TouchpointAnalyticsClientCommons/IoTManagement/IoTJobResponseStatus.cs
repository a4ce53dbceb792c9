namespace IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement
{
    /// <summary>
    /// The state of a one-time cloud job received over IoT (see <see cref="IoTJobResponseTable"/>).
    /// </summary>
    public enum IoTJobResponseStatus
    {
        NEW,
        INPROCESS,
        CANCELED,
        ERROR,
        FINISHED
    }
}
