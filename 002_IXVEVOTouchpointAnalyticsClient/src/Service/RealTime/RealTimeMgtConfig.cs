/*
 * Loads the real-time upload settings from the analytics configuration file and falls back to
 * defaults when reading fails. Reads are serialized by a static lock, and the resulting settings
 * are logged before they are returned.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Service.RealTime
{
	public class RealTimeMgtConfig
	{
		static readonly ILog LOG = LogManager.GetLogger(typeof(RealTimeMgtConfig));
		static readonly object _opsMutex = new object();

		private RealTimeMgtConfig()
		{ }

		/// <summary>
		/// The JsonProperty attribute lets Json.NET populate this private setter from the "enabled"
		/// key.
		/// </summary>
		[JsonProperty("enabled")]
		public bool Enabled { get; private set; }

		// --------------- STATIC METHODS ------------
		public static RealTimeMgtConfig ReadConfiguration()
		{
			lock (_opsMutex)
			{
				RealTimeMgtConfig realTimeMgtConfig = null;
				try
				{
					realTimeMgtConfig = TaConfigurationFile.Instance.ReadObject<RealTimeMgtConfig>("realTimeUploadManagement.v0");
				}
				catch (Exception e)
				{
					LOG?.Error("Error while reading configuration for RealTime . Exception :: " + e.Message);
					LOG?.Debug(e);
				}

				// On a read error or a missing section, a default instance is used, so Enabled is
				// false and real-time upload stays off.
				realTimeMgtConfig ??= new RealTimeMgtConfig();

				LOG?.Info($"Realtime-mgt service configuration :: {realTimeMgtConfig.LogString()}");
				return realTimeMgtConfig;
			}
		}

		public string LogString()
		{
			StringBuilder returnString = new StringBuilder();
			returnString.Append($"{nameof(Enabled)} :: {Enabled}, ");

			return returnString.ToString();
		}
	}
}
