/*
 * Gives the database providers' enrollment cache its own file; AbsOnEnrollmentCaching does the
 * rest, with one lock for all instances of this class.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The enrollment cache of the database providers.
    /// </summary>
    public class OnEnrollmentDBProviderCaching : AbsOnEnrollmentCaching
    {
        /// <summary>
        /// The path is resolved once for each instance, when it is constructed.
        /// </summary>
        protected override FileInfo CacheFile { get; } =
            new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo.FullName, "db_provider_caching.json"));
    }
}
