/*
 * Gives the AbsOnEnrollmentCaching base its service-provider cache file,
 * service_provider_caching.json under the enrollment directory, which is fixed once when the
 * object is created.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The enrollment cache of the service providers.
    /// </summary>
    public class OnEnrollmentServiceProviderCaching : AbsOnEnrollmentCaching
    {
        protected override FileInfo CacheFile { get; } =
            new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo.FullName, "service_provider_caching.json"));
    }
}
