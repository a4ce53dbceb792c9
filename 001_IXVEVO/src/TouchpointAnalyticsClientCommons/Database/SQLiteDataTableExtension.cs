using System;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    public static class SQLiteDataTableExtension
    {
        /// <summary>
        /// The table a row model (or a data class model) is stored in; null when the type names none.
        /// </summary>
        public static SQLiteDataTable GetSqliteDataTableAttribute(this Type type)
        {
            return type?.GetCustomAttribute<SQLiteDataTable>(true);
        }
    }
}
