using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// Collects the Core's on-change data classes from the providers the Core loaded, and names the
    /// data classes the Core's regular collection must then leave out.
    /// </summary>
    public interface ICoreDataCollection
    {
        void CollectCoreProviderData(Dictionary<string, Provider> providerPairs);

        IEnumerable<string> ProviderSkipToCollectData { get; }
    }
}
