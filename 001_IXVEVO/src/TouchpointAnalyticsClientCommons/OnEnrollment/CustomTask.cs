using System;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// A task that is not started yet, with what it is for: its category, the data class it collects, and
    /// the cache that its result updates when <see cref="UpdateCaching"/> is set.
    /// </summary>
    public class CustomTask<T> : Task<T>
    {
        public CustomTask(Func<T> function, string taskCategory, string dataClassKey, AbsOnEnrollmentCaching cachingFile, bool updateCaching)
            : base(function)
        {
            TaskCategory = taskCategory;
            DataClassKey = dataClassKey;
            CachingFile = cachingFile;
            UpdateCaching = updateCaching;
        }

        public string TaskCategory { get; }

        public string DataClassKey { get; }

        public AbsOnEnrollmentCaching CachingFile { get; }

        public bool UpdateCaching { get; }

        public override string ToString()
        {
            return $"{TaskCategory} '{DataClassKey}' (task {Id})";
        }
    }
}
