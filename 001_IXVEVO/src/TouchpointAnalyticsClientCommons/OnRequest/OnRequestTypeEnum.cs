namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// The kind of on-request collection an executer does; its name (lower case) also names the
    /// executer's queue files and IoT topic.
    /// </summary>
    public enum OnRequestTypeEnum
    {
        ONCHANGE,
        ONDM,
        OnEnrollee,
        ONJOBSERVICE,
        SCHEDULED_JOBS
    }
}
