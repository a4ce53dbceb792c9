using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    public static class SQLiteDataExtension
    {
        /// <summary>
        /// Stores the records an on-change provider collected in the table of its data model; false when the
        /// provider names no table or nothing was stored.
        /// </summary>
        public static bool SaveOnChangeMonitorTriggerDataToDB(IOnChangeTriggerDataCollection provider, IEnumerable<JObject> data, ILog log)
        {
            SQLiteDataTable table = provider?.DataTable.GetSqliteDataTableAttribute();
            if (table == null)
            {
                log?.Debug($"{provider?.Name} names no database table");
                return false;
            }
            return table.AddEvents(data);
        }
    }
}
