namespace IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService
{
    /// <summary>
    /// Turns a queued file's content into the message sent on one channel.
    /// </summary>
    public interface IIncidentPayloadManager
    {
        string PrepareIncidentPayload(string data);
    }
}
