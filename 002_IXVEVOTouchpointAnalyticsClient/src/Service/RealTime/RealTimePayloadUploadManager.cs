/*
 * Decides whether a payload goes out in real time and sends it through the Kinesis or IoT
 * uploader. The settings are cached lazily in a static field and rebuilt whenever the
 * provider-configuration publisher notifies this subscriber. Uploads and refreshes share one
 * static lock, so a refresh never overlaps an upload.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.RealTime
{
	public class RealTimePayloadUploadManager : ISubscriber<ProviderConfigResolverPublisher>
	{
		static readonly ILog LOG = LogManager.GetLogger(typeof(RealTimePayloadUploadManager));
		static readonly object _opsMutex = new object();
		/// <summary>
		/// Static and replaced on refresh, so every instance sees the same, most recent settings.
		/// </summary>
		static LazyFunc<RealTimeMgtConfig> _configLazy = null;

		static RealTimePayloadUploadManager()
		{
			_configLazy = new LazyFunc<RealTimeMgtConfig>(() => RealTimeMgtConfig.ReadConfiguration());
		}

		public string Name => "RealTimePayloadUploadManager";

		public void Notified(IPublisher<ProviderConfigResolverPublisher> publisher)
		{
			lock (_opsMutex)
			{
				try
				{
					// Refreshes only an already-loaded value, then reads it at once so the new
					// settings load now rather than on the next upload; any error is swallowed.
					if (_configLazy.IsValueCreated)
						_configLazy = _configLazy.Refresh();

					_ = _configLazy.Value;
				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Returns what the channel uploader returns; false when disabled or on any exception.
		/// </summary>
		public virtual bool UploadPayload(DataUploadChannelType dataUploadType, string dataTobeUpload)
		{
			// This static lock serializes every upload across all instances, including network
			// time.
			lock (_opsMutex)
			{
				try
				{
					bool enabled = _configLazy.Value.Enabled;
					if (!enabled)
					{
						LOG.Debug($"Real-time upload is not enabled");
						return false;
					}

					IUploadPayloadManager uploadRealtimeManager = null;
					// A new uploader is built on every call; the Kinesis one takes the latest
					// cloud config at that moment.
					switch (dataUploadType)
					{
						case DataUploadChannelType.Kinesis:
							uploadRealtimeManager = new UploadDataViaKinesis(AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig(), LOG);
							break;
						case DataUploadChannelType.IoT:
							uploadRealtimeManager = new UploadPayloadViaIoT("incident", LOG);
							break;
						default:
							throw new NotImplementedException($"{dataUploadType} is not implemeneted to upload payload");
					}

					return uploadRealtimeManager.UploadPayload(dataTobeUpload);
				}
				catch (Exception ex)
				{
					LOG.Warn($"Error in UploadPayload. Exception :: {ex.Message}");
				}
				// Reached only after a caught exception.
				return false;
			}
		}
	}
}
