using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Whether data may be uploaded in real time: the setting "realTimeUploadManagement.v0.enabled"
    /// (off when absent).
    /// </summary>
    public sealed class RealtimeUtilsHelper
    {
        private static readonly Lazy<RealtimeUtilsHelper> _instance = new Lazy<RealtimeUtilsHelper>(() => new RealtimeUtilsHelper());

        private RealtimeUtilsHelper()
        {
        }

        public static RealtimeUtilsHelper Instance => _instance.Value;

        public bool IsRealtimeAllowed => TaConfigurationFile.Instance.ReadBool("realTimeUploadManagement.v0.enabled") ?? false;
    }
}
