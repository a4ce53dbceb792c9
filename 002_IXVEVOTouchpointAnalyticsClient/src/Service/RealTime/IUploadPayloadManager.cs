/*
 * Upload contract; StartUploadFiles treats false as failure and requeues the file.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service.RealTime
{
    public interface IUploadPayloadManager
    {
        bool UploadPayload(string payload);
    }
}
