using System;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    public static class OnChangeExtension
    {
        /// <summary>
        /// The value of the [DataClassKey] attribute of a data class type; null when it has none.
        /// </summary>
        public static string GetDataClassKeyValue(this Type dataClassType)
        {
            return dataClassType?.GetCustomAttribute<DataClassKey>()?.value;
        }
    }
}
