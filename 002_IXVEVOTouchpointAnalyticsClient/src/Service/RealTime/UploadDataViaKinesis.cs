/*
 * Sends one payload to Kinesis through the cloud upload handler, and reports failure as false
 * instead of throwing. The handler is authenticated first and then processes the payload under the
 * given cloud config, and it is disposed after each upload.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.RealTime
{
	public class UploadDataViaKinesis : IUploadPayloadManager
	{
		readonly ILog _log;
		readonly ICloudConfig _cloudConfig;

		public UploadDataViaKinesis(ICloudConfig cloudConfig, ILog log)
		{
			_cloudConfig = cloudConfig;
			_log = log;
		}

		public bool UploadPayload(string payload)
		{
			try
			{
				_log?.Debug($"Start uploading data via kinesis");
				using (API.Cloud.CloudUploaderHandler CloudUploaderHandler = new API.Cloud.CloudUploaderHandler())
				{
					// The intervention level is only logged; it does not stop the upload.
					ControlInterventionLevel controlInterventionLevel = CloudUploaderHandler.Authenticate();
					_log?.Debug($"ControlInterventionLevel: {controlInterventionLevel}");
					
					return CloudUploaderHandler.Process(_cloudConfig,payload);
				}
			}
			catch (Exception e)
			{
				_log?.Warn($"Error in UploadPayload. Exception :: {e.Message}");
			}
			return false;
		}
	}
}
