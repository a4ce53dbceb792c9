using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Mono.Data.Sqlite;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    /// <summary>
    /// The client's local SQLite database file in the data folder. The Core and the service share it, so
    /// a connection waits for the other's writes instead of failing at once.
    /// </summary>
    public static class SQLiteDatabase
    {
        public static string DatabaseFilePath => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Database", "TouchpointAnalyticsClient.db");

        /// <summary>
        /// An open connection to the database, made (with its folder) when absent.
        /// </summary>
        public static SqliteConnection Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DatabaseFilePath));
            var connection = new SqliteConnection($"Data Source={DatabaseFilePath};Version=3;");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout = 10000;";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>The name as an SQL identifier in double quotes.</summary>
        public static string Quote(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) throw new ArgumentException("Empty SQL identifier");
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
