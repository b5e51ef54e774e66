// Stand-in for the data-store library, which can't be had: controllers, molds, users,
// organizations and texts in one SQLite file, named by the running program's config file
// (connectionStrings "DataStore"; welveTo.db beside the program when it is missing).
using iChen.OpenProtocol;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace iChen.Persistence.Server
{
    public static class DataStore
    {
        private static readonly object sync = new object();
        private static string connection;
        private static string prefix = "";
        private static ushort version = 1;
        private static string tablesMadeFor;

        /// <summary>
        /// The schema becomes a prefix of every table name ("abc" gives abc_Controllers).
        /// </summary>
        public static void SetSchema(string schema)
        {
            if (!Regex.IsMatch(schema ?? "", "^[A-Za-z_][A-Za-z0-9_]*$")) throw new ArgumentException("Bad schema name [" + schema + "].", nameof(schema));
            lock (sync) prefix = schema + "_";
        }

        public static void SetVersion(ushort databaseVersion) { lock (sync) version = databaseVersion; }

        // Controllers

        /// <summary>A null orgId lists the controllers of every organization.</summary>
        public static Task<ICollection<Controller>> GetAllControllersAsync(string orgId) => Run(conn =>
            (ICollection<Controller>)Query(conn, $"SELECT * FROM {T("Controllers")} WHERE @org IS NULL OR OrgId = @org ORDER BY ID", ReadController, "@org", orgId));

        public static Task<Controller> GetControllerAsync(int id) => Run(conn =>
            Query(conn, $"SELECT * FROM {T("Controllers")} WHERE ID = @id", ReadController, "@id", id).FirstOrDefault());

        /// <summary>A controller that is already there is left as it is.</summary>
        public static Task AddControllerAsync(int id, string orgId, string name, ControllerTypes type, string version, string model, string ip, bool isEnabled) => Run(conn =>
            SqliteFile.Execute(conn, $"INSERT OR IGNORE INTO {T("Controllers")} (ID, OrgId, Name, Type, Version, Model, IP, IsEnabled, Created) VALUES (@id, @org, @name, @type, @ver, @model, @ip, @on, @now)",
                "@id", id, "@org", orgId, "@name", name, "@type", Convert.ToInt64(type), "@ver", version, "@model", model, "@ip", ip, "@on", isEnabled, "@now", Now()));

        public static Task UpdateControllerAsync(int id, bool isEnabled, string name, ControllerTypes type, string version, string model, string ip) => Run(conn =>
            SqliteFile.Execute(conn, $"UPDATE {T("Controllers")} SET IsEnabled = @on, Name = @name, Type = @type, Version = @ver, Model = @model, IP = @ip, Modified = @now WHERE ID = @id",
                "@id", id, "@on", isEnabled, "@name", name, "@type", Convert.ToInt64(type), "@ver", version, "@model", model, "@ip", ip, "@now", Now()));

        public static Task<Organization> GetOrgAsync(string orgId) => Run(conn =>
            Query(conn, $"SELECT * FROM {T("Organizations")} WHERE ID = @id", r => new Organization {
                ID = (string)r["ID"],
                RestrictMoldsToJobCards = Convert.ToInt64(r["RestrictMoldsToJobCards"]) != 0,
                TimeZoneOffset = r["TimeZoneOffset"] is DBNull ? (double?)null : Convert.ToDouble(r["TimeZoneOffset"]),
            }, "@id", orgId).FirstOrDefault());

        // Molds (names match without regard to ASCII case)

        public static Task<Mold> GetMoldAsync(int id) => Run(conn =>
            Query(conn, $"SELECT * FROM {T("Molds")} WHERE ID = @id", ReadMold, "@id", id).FirstOrDefault());

        public static Task<Mold> GetMoldByControllerAndNameAsync(int controllerId, string name) => Run(conn =>
            Query(conn, $"SELECT * FROM {T("Molds")} WHERE ControllerId = @c AND Name = @name", ReadMold, "@c", controllerId, "@name", name).FirstOrDefault());

        public static Task<ICollection<Mold>> GetAllMoldsAsync(int controllerId) => Run(conn =>
            (ICollection<Mold>)Query(conn, $"SELECT * FROM {T("Molds")} WHERE ControllerId = @c ORDER BY Name", ReadMold, "@c", controllerId));

        /// <summary>Molds of the controller whose name contains the keyword.</summary>
        public static Task<ICollection<Mold>> SearchMoldsByControllerAndKeywordAsync(int controllerId, string keyword)
        {
            var pattern = "%" + Regex.Replace(keyword ?? "", @"[\\%_]", @"\$0") + "%";
            return Run(conn => (ICollection<Mold>)Query(conn, $"SELECT * FROM {T("Molds")} WHERE ControllerId = @c AND Name LIKE @k ESCAPE '\\' ORDER BY Name", ReadMold, "@c", controllerId, "@k", pattern));
        }

        /// <summary>Adds a mold with its settings (index = offset) and returns its new ID.</summary>
        public static Task<int> AddMoldAsync(string name, int controllerId, bool isEnabled, IList<ushort> data) => AddMold(name, controllerId, isEnabled, Dense(data));

        public static Task<int> AddMoldAsync(string name, int controllerId, bool isEnabled, IReadOnlyDictionary<ushort, ushort> data) => AddMold(name, controllerId, isEnabled, data);

        public static Task UpdateMoldAsync(int id, bool isEnabled, string name, int controllerId) => Run(conn =>
            SqliteFile.Execute(conn, $"UPDATE {T("Molds")} SET IsEnabled = @on, Name = @name, ControllerId = @c, Modified = @now WHERE ID = @id",
                "@id", id, "@on", isEnabled, "@name", name, "@c", controllerId, "@now", Now()));

        /// <summary>Every offset of the list is stored, zeros included.</summary>
        public static Task ReplaceMoldSettingsAsync(int moldId, IList<ushort> data) => ReplaceMoldSettings(moldId, Dense(data));

        public static Task ReplaceMoldSettingsAsync(int moldId, IReadOnlyDictionary<ushort, ushort> data) => ReplaceMoldSettings(moldId, data);

        /// <summary>Index = offset, up to the highest stored offset; gaps are zero.</summary>
        public static async Task<ushort[]> GetMoldSettingsAsync(int moldId)
        {
            var rows = await GetMoldSettingsDataAsync(moldId).ConfigureAwait(false);
            var result = new ushort[rows.Count == 0 ? 0 : rows.Max(r => r.Offset) + 1];
            foreach (var row in rows) result[row.Offset] = row.RawData;
            return result;
        }

        public static Task<ICollection<MoldSetting>> GetMoldSettingsDataAsync(int moldId) => Run(conn =>
            (ICollection<MoldSetting>)Query(conn, $"SELECT * FROM {T("MoldSettings")} WHERE MoldId = @m ORDER BY \"Offset\"", r => new MoldSetting {
                MoldId = Convert.ToInt32(r["MoldId"]),
                Offset = Convert.ToInt32(r["Offset"]),
                RawData = Convert.ToUInt16(r["RawData"]),
            }, "@m", moldId));

        // Users (looked up by password within an organization; disabled users are not found)

        public static Task<User> GetUserAsync(string orgId, string password) => Run(conn =>
            Query(conn, $"SELECT * FROM {T("Users")} WHERE OrgId = @org AND Password = @pwd AND IsEnabled <> 0", r => new User {
                ID = Convert.ToInt32(r["ID"]),
                OrgId = (string)r["OrgId"],
                Password = (string)r["Password"],
                Name = r["Name"] as string,
                Filters = (Filters)Enum.ToObject(typeof(Filters), Convert.ToInt64(r["Filters"])),
                AccessLevel = Convert.ToByte(r["AccessLevel"]),
                IsEnabled = true,
            }, "@org", orgId, "@pwd", password).FirstOrDefault());

        /// <summary>A user with the same organization and password already there is left as it is.</summary>
        public static Task AddUserAsync(string orgId, string password, string name, Filters filters, byte accessLevel, bool isEnabled) => Run(conn =>
            SqliteFile.Execute(conn, $"INSERT OR IGNORE INTO {T("Users")} (OrgId, Password, Name, Filters, AccessLevel, IsEnabled) VALUES (@org, @pwd, @name, @f, @level, @on)",
                "@org", orgId, "@pwd", password, "@name", name, "@f", Convert.ToInt64(filters), "@level", (int)accessLevel, "@on", isEnabled));

        // Plumbing

        internal static string T(string table) => prefix + table;

        /// <summary>One call at a time, each on its own connection; tables are made on first use.</summary>
        internal static Task<R> Run<R>(Func<SqliteConnection, R> work) => Task.Run(() => {
            lock (sync) {
                if (connection == null) connection = SqliteFile.FromProgramConfig();
                using (var conn = SqliteFile.Open(connection)) {
                    if (tablesMadeFor != connection + "|" + prefix) {
                        MakeTables(conn);
                        tablesMadeFor = connection + "|" + prefix;
                    }
                    return work(conn);
                }
            }
        });

        private static void MakeTables(SqliteConnection conn)
        {
            SqliteFile.Execute(conn, $@"
                CREATE TABLE IF NOT EXISTS {T("Organizations")} (ID TEXT PRIMARY KEY COLLATE NOCASE, Name TEXT,
                    RestrictMoldsToJobCards INTEGER NOT NULL DEFAULT 0, TimeZoneOffset REAL);
                CREATE TABLE IF NOT EXISTS {T("Controllers")} (ID INTEGER PRIMARY KEY, OrgId TEXT NOT NULL COLLATE NOCASE, Name TEXT,
                    Type INTEGER NOT NULL, Version TEXT, Model TEXT, IP TEXT, IsEnabled INTEGER NOT NULL,
                    TimeZoneOffset REAL, Created TEXT NOT NULL, Modified TEXT);
                CREATE TABLE IF NOT EXISTS {T("Molds")} (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL COLLATE NOCASE,
                    ControllerId INTEGER NOT NULL, IsEnabled INTEGER NOT NULL, Guid TEXT NOT NULL, Created TEXT NOT NULL, Modified TEXT,
                    UNIQUE (ControllerId, Name));
                CREATE TABLE IF NOT EXISTS {T("MoldSettings")} (MoldId INTEGER NOT NULL, ""Offset"" INTEGER NOT NULL, RawData INTEGER NOT NULL,
                    PRIMARY KEY (MoldId, ""Offset""));
                CREATE TABLE IF NOT EXISTS {T("Users")} (ID INTEGER PRIMARY KEY AUTOINCREMENT, OrgId TEXT NOT NULL COLLATE NOCASE,
                    Password TEXT NOT NULL, Name TEXT, Filters INTEGER NOT NULL, AccessLevel INTEGER NOT NULL, IsEnabled INTEGER NOT NULL,
                    UNIQUE (OrgId, Password));
                CREATE TABLE IF NOT EXISTS {T("Texts")} (ID INTEGER PRIMARY KEY AUTOINCREMENT, Text TEXT NOT NULL UNIQUE);");
        }

        private static Task<int> AddMold(string name, int controllerId, bool isEnabled, IEnumerable<KeyValuePair<ushort, ushort>> data) => Run(conn => {
            using (var tx = conn.BeginTransaction()) {
                SqliteFile.Execute(conn, $"INSERT INTO {T("Molds")} (Name, ControllerId, IsEnabled, Guid, Created) VALUES (@name, @c, @on, @guid, @now)",
                    "@name", name, "@c", controllerId, "@on", isEnabled, "@guid", Guid.NewGuid().ToString(), "@now", Now());
                int id;
                using (var cmd = SqliteFile.Command(conn, "SELECT last_insert_rowid()")) id = Convert.ToInt32(cmd.ExecuteScalar());
                WriteSettings(conn, id, data);
                tx.Commit();
                return id;
            }
        });

        private static Task ReplaceMoldSettings(int moldId, IEnumerable<KeyValuePair<ushort, ushort>> data) => Run(conn => {
            using (var tx = conn.BeginTransaction()) {
                SqliteFile.Execute(conn, $"DELETE FROM {T("MoldSettings")} WHERE MoldId = @m", "@m", moldId);
                WriteSettings(conn, moldId, data);
                tx.Commit();
                return 0;
            }
        });

        private static void WriteSettings(SqliteConnection conn, int moldId, IEnumerable<KeyValuePair<ushort, ushort>> data)
        {
            using (var cmd = SqliteFile.Command(conn, $"INSERT INTO {T("MoldSettings")} (MoldId, \"Offset\", RawData) VALUES (@m, @o, @v)", "@m", moldId, "@o", 0, "@v", 0)) {
                foreach (var kv in data ?? Enumerable.Empty<KeyValuePair<ushort, ushort>>()) {
                    cmd.Parameters["@o"].Value = (int)kv.Key;
                    cmd.Parameters["@v"].Value = (int)kv.Value;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static IEnumerable<KeyValuePair<ushort, ushort>> Dense(IList<ushort> data) =>
            (data ?? new ushort[0]).Select((value, offset) => new KeyValuePair<ushort, ushort>((ushort)offset, value));

        private static List<R> Query<R>(SqliteConnection conn, string sql, Func<IDataRecord, R> read, params object[] nameValuePairs)
        {
            var list = new List<R>();
            using (var cmd = SqliteFile.Command(conn, sql, nameValuePairs))
            using (var reader = cmd.ExecuteReader()) {
                while (reader.Read()) list.Add(read(reader));
            }
            return list;
        }

        private static Controller ReadController(IDataRecord r) => new Controller {
            ID = Convert.ToInt32(r["ID"]),
            OrgId = (string)r["OrgId"],
            Name = r["Name"] as string,
            Type = (ControllerTypes)Enum.ToObject(typeof(ControllerTypes), Convert.ToInt64(r["Type"])),
            Version = r["Version"] as string,
            Model = r["Model"] as string,
            IP = r["IP"] as string,
            IsEnabled = Convert.ToInt64(r["IsEnabled"]) != 0,
            TimeZoneOffset = r["TimeZoneOffset"] is DBNull ? (double?)null : Convert.ToDouble(r["TimeZoneOffset"]),
            Created = ToTime(r["Created"]).Value,
            Modified = ToTime(r["Modified"]),
        };

        private static Mold ReadMold(IDataRecord r) => new Mold {
            ID = Convert.ToInt32(r["ID"]),
            Name = (string)r["Name"],
            ControllerId = Convert.ToInt32(r["ControllerId"]),
            IsEnabled = Convert.ToInt64(r["IsEnabled"]) != 0,
            Guid = Guid.Parse((string)r["Guid"]),
            Created = ToTime(r["Created"]).Value,
            Modified = ToTime(r["Modified"]),
        };

        /// <summary>Times are the server's local time, kept as round-trip text.</summary>
        private static string Now() => DateTime.Now.ToString("o", CultureInfo.InvariantCulture);

        private static DateTime? ToTime(object value) =>
            value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : (DateTime?)null;
    }

    /// <summary>
    /// Gives each text a stable positive ID, kept in the data store's Texts table.
    /// </summary>
    public class TextMapCache
    {
        /// <summary>A null or empty text has no ID: 0.</summary>
        public Task<int> GetTextIdAsync(string text)
        {
            if (string.IsNullOrEmpty(text)) return Task.FromResult(0);
            return DataStore.Run(conn => {
                SqliteFile.Execute(conn, $"INSERT OR IGNORE INTO {DataStore.T("Texts")} (Text) VALUES (@t)", "@t", text);
                using (var cmd = SqliteFile.Command(conn, $"SELECT ID FROM {DataStore.T("Texts")} WHERE Text = @t", "@t", text))
                    return Convert.ToInt32(cmd.ExecuteScalar());
            });
        }

        /// <summary>Null for an unknown ID.</summary>
        public Task<string> GetTextAsync(int id) => DataStore.Run(conn => {
            using (var cmd = SqliteFile.Command(conn, $"SELECT Text FROM {DataStore.T("Texts")} WHERE ID = @id", "@id", id))
                return cmd.ExecuteScalar() as string;
        });
    }
}
