/*
 * Gives the core providers' enrollment cache its own file; AbsOnEnrollmentCaching does the
 * loading, saving and locking.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The enrollment cache of the core providers.
    /// </summary>
    public class OnEnrollmentCoreProviderCaching : AbsOnEnrollmentCaching
    {
        /// <summary>
        /// This name differs from db_provider_caching.json, so core and database entries are kept
        /// in separate files.
        /// </summary>
        protected override FileInfo CacheFile { get; } =
            new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo.FullName, "core_provider_caching.json"));
    }
}
