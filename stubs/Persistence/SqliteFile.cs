// Stand-in for the data-store library, which can't be had: finds and opens the one SQLite file.
using Mono.Data.Sqlite;
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;

namespace iChen.Persistence.Server
{
    internal static class SqliteFile
    {
        public const string DefaultFileName = "welveTo.db";

        /// <summary>
        /// The running program's own config file names the database: connectionStrings "DataStore".
        /// </summary>
        public static string FromProgramConfig()
        {
            var setting = ConfigurationManager.ConnectionStrings["DataStore"];
            return Resolve(string.IsNullOrWhiteSpace(setting?.ConnectionString) ? DefaultFileName : setting.ConnectionString);
        }

        /// <summary>
        /// Takes a connection string or a bare file name; a relative Data Source is put beside the
        /// running program.
        /// </summary>
        public static string Resolve(string connection)
        {
            if (!connection.Contains("=")) connection = "Data Source=" + connection;

            var builder = new DbConnectionStringBuilder { ConnectionString = connection };
            if (!builder.TryGetValue("Data Source", out var source)) throw new ArgumentException("No Data Source in [" + connection + "].");

            var path = ((string)source).Replace('\\', Path.DirectorySeparatorChar);
            if (path != ":memory:" && !Path.IsPathRooted(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

            builder["Data Source"] = path;
            return builder.ConnectionString;
        }

        public static SqliteConnection Open(string connection)
        {
            var conn = new SqliteConnection(connection);
            try { conn.Open(); } catch { conn.Dispose(); throw; }
            return conn;
        }

        public static SqliteCommand Command(SqliteConnection conn, string sql, params object[] nameValuePairs)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < nameValuePairs.Length; i += 2)
                cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
            return cmd;
        }

        public static int Execute(SqliteConnection conn, string sql, params object[] nameValuePairs)
        {
            using (var cmd = Command(conn, sql, nameValuePairs)) return cmd.ExecuteNonQuery();
        }
    }
}
