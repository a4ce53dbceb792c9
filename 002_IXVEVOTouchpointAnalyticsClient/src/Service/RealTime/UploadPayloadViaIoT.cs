/*
 * Publishes a payload to IoT under the topic key set at construction.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.RealTime
{
	public class UploadPayloadViaIoT : IUploadPayloadManager
	{
		readonly ILog _log;
		readonly string _eventTopicKey = string.Empty;

		public UploadPayloadViaIoT(string eventTopicKey, ILog log)
		{
			_eventTopicKey = eventTopicKey;
			_log = log;
		}

		public bool UploadPayload(string payload)
		{
			return IoTPublishEventManager.Instance.PublishData(payload, _eventTopicKey);
		}
	}
}
