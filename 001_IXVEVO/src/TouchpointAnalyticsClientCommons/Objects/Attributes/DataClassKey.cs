using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    /// <summary>
    /// The data-class key ("7.50", ...) of a data class or of a provider that collects it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class DataClassKey : Attribute
    {
        public readonly string value;

        public DataClassKey(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;
    }
}
