/*
 * Holds the service's on-change data classes, keyed without case, and records which ones the
 * service has collected so its regular collection can skip them.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// The on-change data classes the service collects.
    /// </summary>
    public class ServiceOnChangeDataClassesToCollect : AbsOnChangeDataClassesToCollect
    {
        public ServiceOnChangeDataClassesToCollect(IDictionary<string, OnChangeTriggerDataClassModel> dataClasses) : base(dataClasses)
        {
        }

        /// <summary>
        /// Because nameof is used, renaming the class also renames the set and its sender.
        /// </summary>
        public override string Name => nameof(ServiceOnChangeDataClassesToCollect);
    }
}
