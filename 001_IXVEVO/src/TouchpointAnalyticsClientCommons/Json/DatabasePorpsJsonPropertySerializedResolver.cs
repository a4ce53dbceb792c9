using System;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Serializes data classes and row models by their JSON property names, leaving out the local database's
    /// bookkeeping columns (row id, store and update times), which are not data.
    /// </summary>
    public class DatabasePorpsJsonPropertySerializedResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            if (string.Equals(property.PropertyName, SQLiteDataTable.EventIdColumn, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(property.PropertyName, SQLiteDataTable.EventStoreDateColumn, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(property.PropertyName, SQLiteDataTable.EventUpdateDateColumn, StringComparison.OrdinalIgnoreCase))
            {
                property.Ignored = true;
            }
            return property;
        }
    }
}
