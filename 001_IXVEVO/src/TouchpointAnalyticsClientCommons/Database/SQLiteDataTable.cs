/*
 * Maps JSON objects and row models onto one table of the shared SQLite database and adds columns
 * as new properties appear. AddEvents and UpdateEvents open a connection and a transaction, call
 * EnsureTable to create the table and any missing columns, write one parameterized statement per
 * row, then commit. GetEvents reads every row back as column-value JSON. A single static lock
 * covers each database call of this type. Failures are logged and become false or an empty list
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    /// <summary>
    /// A table of the local database. On a row model it names the model's table. Each row has an id and the
    /// times it was stored and last updated (event_id, event_store_dt, event_update_dt), then one column per
    /// property of the stored JSON objects or models; a property not seen before adds its column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class SQLiteDataTable : Attribute
    {
        /// <summary>
        /// Only this class writes the three bookkeeping columns. Data properties with these names,
        /// compared ignoring case, are dropped, so stored data cannot set its own id or times.
        /// </summary>
        public const string EventIdColumn = "event_id";
        public const string EventStoreDateColumn = "event_store_dt";
        public const string EventUpdateDateColumn = "event_update_dt";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(SQLiteDataTable));
        /// <summary>
        /// Static, so it is shared by every table instance in the process. Another process waits
        /// through the busy_timeout set by SQLiteDatabase.Open.
        /// </summary>
        private static readonly object _dbMutex = new object();

        public SQLiteDataTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        /// <summary>Stores the row models; false when nothing was stored.</summary>
        public bool AddEvents(params IAbsDataModel[] events)
        {
            // Json.NET turns each model into a JObject, so the columns take the models' JSON
            // property names. Null models are skipped, and a null array counts as empty.
            return AddEvents((events ?? new IAbsDataModel[0]).Where(e => e != null).Select(e => JObject.FromObject(e)));
        }

        /// <summary>Stores the JSON objects, one row each, in one transaction; false when nothing was stored.</summary>
        public bool AddEvents(IEnumerable<JObject> events)
        {
            // When no non-empty object remains, the call returns false without opening the
            // database.
            var rows = (events ?? Enumerable.Empty<JObject>()).Where(e => e != null && e.HasValues).ToList();
            if (rows.Count == 0) return false;
            try
            {
                lock (_dbMutex)
                {
                    using (var connection = SQLiteDatabase.Open())
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Columns for all rows are added before the first insert, so a property
                        // seen only in a later row already has its column. The map ignores case,
                        // so a property "Name" writes to an existing column "name".
                        var columns = EnsureTable(connection, rows.SelectMany(r => r.Properties().Select(p => p.Name)));
                        // One timestamp per call: every row of the batch gets the same store and
                        // update time, in round-trip format.
                        string now = DateTime.UtcNow.ToString("o");
                        foreach (JObject row in rows)
                        {
                            // Names that differ only in case would hit one column, and the first
                            // of them wins. For example, an object with "a" then "A" stores only
                            // the value of "a".
                            var properties = row.Properties().Where(p => !IsBookkeeping(p.Name))
                                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                            using (var command = connection.CreateCommand())
                            {
                                // Parameters follow the order of names: @p0 and @p1 are the two
                                // times and property i is @p(i+2). For example, two properties
                                // give @p0 to @p3, which matches the VALUES list built from the
                                // same names.
                                var names = new List<string> { EventStoreDateColumn, EventUpdateDateColumn };
                                command.Parameters.Add(new SqliteParameter("@p0", now));
                                command.Parameters.Add(new SqliteParameter("@p1", now));
                                for (int i = 0; i < properties.Count; i++)
                                {
                                    names.Add(columns[properties[i].Name]);
                                    command.Parameters.Add(new SqliteParameter("@p" + (i + 2), ToDbValue(properties[i].Value)));
                                }
                                command.CommandText = $"INSERT INTO {SQLiteDatabase.Quote(TableName)} ({string.Join(", ", names.Select(SQLiteDatabase.Quote))}) " +
                                    $"VALUES ({string.Join(", ", names.Select((n, i) => "@p" + i))});";
                                command.ExecuteNonQuery();
                            }
                        }
                        // Commit comes after the last row. An exception before it leaves the
                        // transaction uncommitted, so disposal rolls back the whole batch, and the
                        // call returns false.
                        transaction.Commit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to store {rows.Count} rows in '{TableName}' :: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes the row models over their stored rows (found by their event_id) and sets the rows' update time; false
        /// when no row was updated.
        /// </summary>
        public bool UpdateEvents(params IAbsDataModel[] events)
        {
            // A model can be matched to its row only when its JSON has a non-null event_id; the
            // others are dropped without notice.
            var rows = (events ?? new IAbsDataModel[0]).Where(e => e != null).Select(e => JObject.FromObject(e))
                .Where(r => r[EventIdColumn] != null && r[EventIdColumn].Type != JTokenType.Null).ToList();
            if (rows.Count == 0) return false;
            try
            {
                int updated = 0;
                lock (_dbMutex)
                {
                    using (var connection = SQLiteDatabase.Open())
                    using (var transaction = connection.BeginTransaction())
                    {
                        // An update can also add columns, for properties the table has not seen
                        // before.
                        var columns = EnsureTable(connection, rows.SelectMany(r => r.Properties().Select(p => p.Name)));
                        string now = DateTime.UtcNow.ToString("o");
                        foreach (JObject row in rows)
                        {
                            var properties = row.Properties().Where(p => !IsBookkeeping(p.Name))
                                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                            using (var command = connection.CreateCommand())
                            {
                                // Here @p0 is the update time and property i is @p(i+1), while the
                                // id has its own @id. event_store_dt is never changed.
                                var assignments = new List<string> { $"{SQLiteDatabase.Quote(EventUpdateDateColumn)} = @p0" };
                                command.Parameters.Add(new SqliteParameter("@p0", now));
                                command.Parameters.Add(new SqliteParameter("@id", ToDbValue(row[EventIdColumn])));
                                for (int i = 0; i < properties.Count; i++)
                                {
                                    assignments.Add($"{SQLiteDatabase.Quote(columns[properties[i].Name])} = @p{i + 1}");
                                    command.Parameters.Add(new SqliteParameter("@p" + (i + 1), ToDbValue(properties[i].Value)));
                                }
                                command.CommandText = $"UPDATE {SQLiteDatabase.Quote(TableName)} SET {string.Join(", ", assignments)} " +
                                    $"WHERE {SQLiteDatabase.Quote(EventIdColumn)} = @id;";
                                // The count is 0 for an id that matches no row. Because the result
                                // tests only the sum, true means at least one model found its row,
                                // not every model.
                                updated += command.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                }
                return updated > 0;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to update {rows.Count} rows in '{TableName}' :: {ex.Message}");
                return false;
            }
        }

        /// <summary>The rows of the table as JSON objects (column: value); empty when the table is missing or unreadable.</summary>
        public List<JObject> GetEvents()
        {
            var rows = new List<JObject>();
            try
            {
                lock (_dbMutex)
                {
                    using (var connection = SQLiteDatabase.Open())
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = $"SELECT * FROM {SQLiteDatabase.Quote(TableName)};";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var row = new JObject();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // Columns keep their stored names, and a SQL NULL becomes a
                                    // JSON null.
                                    row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(reader.GetValue(i));
                                }
                                rows.Add(row);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing table makes the SELECT throw, which ends here and returns an empty
                // list. A failure partway through returns the rows read so far.
                LOG.Warn($"Unable to read the rows of '{TableName}' :: {ex.Message}");
            }
            return rows;
        }

        private static bool IsBookkeeping(string column) =>
            string.Equals(column, EventIdColumn, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(column, EventStoreDateColumn, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(column, EventUpdateDateColumn, StringComparison.OrdinalIgnoreCase);

        // Creates the table when absent and adds the missing columns; gives each column's name as stored.
        private Dictionary<string, string> EnsureTable(SqliteConnection connection, IEnumerable<string> wanted)
        {
            // This runs on every write, so the first write to a table creates it with only the id
            // and the two time columns. AUTOINCREMENT keeps event_id from reusing the id of a
            // deleted row.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteDatabase.Quote(TableName)} (" +
                    $"{SQLiteDatabase.Quote(EventIdColumn)} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    $"{SQLiteDatabase.Quote(EventStoreDateColumn)} TEXT, {SQLiteDatabase.Quote(EventUpdateDateColumn)} TEXT);";
                command.ExecuteNonQuery();
            }
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"PRAGMA table_info({SQLiteDatabase.Quote(TableName)});";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader["name"].ToString();
                        columns[name] = name;
                    }
                }
            }
            // Added columns have no declared type, so SQLite keeps each value in the type it was
            // given.
            foreach (string column in wanted.Where(c => !IsBookkeeping(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (columns.ContainsKey(column)) continue;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"ALTER TABLE {SQLiteDatabase.Quote(TableName)} ADD COLUMN {SQLiteDatabase.Quote(column)};";
                    command.ExecuteNonQuery();
                }
                columns[column] = column;
            }
            return columns;
        }

        /// <summary>
        /// Null and undefined become DBNull, objects and arrays become their compact JSON text, and
        /// dates become round-trip text. Any other value passes its raw CLR value.
        /// </summary>
        private static object ToDbValue(JToken token)
        {
            switch (token?.Type)
            {
                case null:
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return DBNull.Value;
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Formatting.None);
                case JTokenType.Date:
                    return ((DateTime)token).ToString("o");
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
