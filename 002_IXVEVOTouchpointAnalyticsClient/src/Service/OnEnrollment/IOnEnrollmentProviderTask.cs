/*
 * Contract for enrollment providers that build work items from an OnEnrollmentConfig and an output
 * directory and add them to caller-owned critical and non-critical task lists, passed by ref.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnEnrollment
{
    public interface IOnEnrollmentProviderTask
    {
        void CreateTasks(OnEnrollmentConfig config, DirectoryInfo outputDataDir,
               ref List<CustomTask<OnEnrollmentCachingModel>> criticalTasks,
               ref List<CustomTask<OnEnrollmentCachingModel>> nonCriticalTasks);
    }
}
