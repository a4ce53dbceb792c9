using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// What the logs and the collection files name a provider by: its name and the key of the data class it
    /// collects. The key is the <see cref="Objects.Attributes.DataClassKey"/> attribute of the provider's class.
    /// </summary>
    public abstract class ProviderLogInfoUtils
    {
        public abstract string Name { get; }

        public virtual string DataClassKey => GetType().GetCustomAttribute<DataClassKey>(true)?.value;

        public override string ToString() => $"[{Name}][{DataClassKey}]";
    }
}
