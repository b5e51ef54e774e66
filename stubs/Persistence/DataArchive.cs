// Stand-in for the cloud storage library, which can't be had: writes queued entries to an
// archive SQLite database, one table per kind of entry (Alarms, CycleData, AuditTrails,
// MoldData, Events), made on first use.
using iChen.Persistence.Server;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace iChen.Persistence.Cloud
{
    public class DataArchive : IDisposable
    {
        public event Action<string> OnDebug;
        public event Action<string> OnLog;
        public event Action<Exception, string> OnError;
        public event Action<EntryBase, string> OnUploadSuccess;
        public event Action<EntryBase, Exception, string> OnUploadError;

        private readonly string connection;
        private readonly EntryQueue queue;
        private readonly HashSet<Type> tablesMade = new HashSet<Type>();

        /// <summary>A SQLite connection string or file name; a relative one is put beside the program.</summary>
        public DataArchive(string connection, int capacity)
        {
            this.connection = SqliteFile.Resolve(connection);
            queue = new EntryQueue(capacity, 500, Write, (ex, msg) => OnError?.Invoke(ex, msg));
        }

        public bool Enqueue(EntryBase entry)
        {
            if (queue.Enqueue(entry)) return true;
            OnLog?.Invoke($"Archive queue full or closed; {entry?.GetType().Name} entry dropped.");
            return false;
        }

        /// <summary>Writes what is queued, then stops.</summary>
        public void Dispose() => queue.Dispose();

        private static string Table(Type type) => type == typeof(Alarm) ? "Alarms" : type == typeof(AuditTrail) ? "AuditTrails" : type == typeof(Event) ? "Events" : type.Name;

        private void Write(List<EntryBase> batch)
        {
            OnDebug?.Invoke($"Archiving {batch.Count} entries.");
            using (var conn = SqliteFile.Open(connection))
            using (var tx = conn.BeginTransaction()) {
                foreach (var entry in batch) {
                    try {
                        Insert(conn, entry);
                        OnUploadSuccess?.Invoke(entry, $"{entry.GetType().Name} of [{entry.Controller}] archived.");
                    } catch (Exception ex) {
                        OnUploadError?.Invoke(entry, ex, $"Archiving {entry.GetType().Name} of [{entry.Controller}] failed: {ex.Message}");
                    }
                }
                tx.Commit();
            }
        }

        private void Insert(SqliteConnection conn, EntryBase entry)
        {
            var type = entry.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (!tablesMade.Contains(type)) {
                var columns = string.Join(", ", props.Select(p => $"\"{p.Name}\" {SqlType(p.PropertyType)}"));
                SqliteFile.Execute(conn, $"CREATE TABLE IF NOT EXISTS {Table(type)} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {columns})");
                tablesMade.Add(type);
            }

            var names = string.Join(", ", props.Select(p => $"\"{p.Name}\""));
            var values = string.Join(", ", props.Select(p => "@" + p.Name));
            SqliteFile.Execute(conn, $"INSERT INTO {Table(type)} ({names}) VALUES ({values})",
                props.SelectMany(p => new[] { "@" + p.Name, ToColumn(p.GetValue(entry)) }).ToArray());
        }

        private static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(uint)) return "INTEGER";
            return type == typeof(double) ? "REAL" : "TEXT";
        }

        /// <summary>Enums and flags as numbers, times as round-trip text, collections as JSON.</summary>
        private static object ToColumn(object value)
        {
            switch (value) {
                case null: return null;
                case Enum e: return Convert.ToInt64(e);
                case bool b: return b ? 1 : 0;
                case uint u: return (long)u;
                case Guid g: return g.ToString();
                case DateTimeOffset t: return t.ToString("o", CultureInfo.InvariantCulture);
                case string s: return s;
                case IEnumerable _: return JsonConvert.SerializeObject(value);
                default: return value;
            }
        }
    }
}
