// Stand-in for the cloud cache library, which can't be had: the same shared cache as
// InMemoryCache, kept in Redis hashes. Key "cache:{id}" holds one "{type}|{json}" entry per
// field; a dictionary field is marked "dict|" and its items live in the hash "cache:{id}:{field}".
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace iChen.Persistence.Cloud
{
    public class CloudCache : ISharedCache, IDisposable
    {
        private const string DictTag = "dict";
        private readonly ConnectionMultiplexer redis;
        private bool disposed;

        /// <summary>A StackExchange.Redis configuration string such as "127.0.0.1:6379".</summary>
        public CloudCache(string connection) { redis = ConnectionMultiplexer.Connect(connection); }

        private IDatabase Db => redis.GetDatabase();
        private static string Key(uint id) => "cache:" + id;
        private static string SubKey(uint id, string field) => "cache:" + id + ":" + field;

        public async Task SetAsync<T>(uint id, string field, T value)
        {
            var tx = Db.CreateTransaction();
            var sub = SubKey(id, field);
            _ = tx.KeyDeleteAsync(sub);
            if (value is IEnumerable<KeyValuePair<string, double>> dict) {
                var items = dict.Select(kv => new HashEntry(kv.Key, kv.Value.ToString("R", CultureInfo.InvariantCulture))).ToArray();
                if (items.Length > 0) _ = tx.HashSetAsync(sub, items);
                _ = tx.HashSetAsync(Key(id), field, DictTag + "|");
            } else if (value == null) {
                _ = tx.HashSetAsync(Key(id), field, "null|");
            } else {
                var type = value.GetType();
                var tag = type.Assembly == typeof(object).Assembly ? type.FullName : type.AssemblyQualifiedName;
                _ = tx.HashSetAsync(Key(id), field, tag + "|" + JsonConvert.SerializeObject(value));
            }
            await tx.ExecuteAsync().ConfigureAwait(false);
        }

        public async Task SetAsync(uint id, string field, string key, double value)
        {
            var tx = Db.CreateTransaction();
            _ = tx.HashSetAsync(SubKey(id, field), key, value.ToString("R", CultureInfo.InvariantCulture));
            _ = tx.HashSetAsync(Key(id), field, DictTag + "|");
            await tx.ExecuteAsync().ConfigureAwait(false);
        }

        public async Task<T> GetAsync<T>(uint id, string field)
        {
            var stored = await Db.HashGetAsync(Key(id), field).ConfigureAwait(false);
            var value = stored.IsNull ? null : await DecodeAsync(id, field, stored).ConfigureAwait(false);
            return value == null ? default(T) : value is T t ? t : (T)Convert.ChangeType(value, typeof(T));
        }

        public async Task<double> GetAsync(uint id, string field, string key)
        {
            var stored = await Db.HashGetAsync(SubKey(id, field), key).ConfigureAwait(false);
            if (stored.IsNull) throw new KeyNotFoundException($"No [{key}] in field [{field}] of [{id}].");
            return double.Parse(stored, CultureInfo.InvariantCulture);
        }

        public async Task<IReadOnlyDictionary<string, object>> GetAsync(uint id)
        {
            var entries = await Db.HashGetAllAsync(Key(id)).ConfigureAwait(false);
            if (entries.Length == 0) return null;

            var result = new Dictionary<string, object>();
            foreach (var entry in entries) result[entry.Name] = await DecodeAsync(id, entry.Name, entry.Value).ConfigureAwait(false);
            return result;
        }

        private async Task<object> DecodeAsync(uint id, string field, string stored)
        {
            int bar = stored.IndexOf('|');
            string tag = stored.Substring(0, bar), json = stored.Substring(bar + 1);

            if (tag == "null") return null;
            if (tag != DictTag) return JsonConvert.DeserializeObject(json, Type.GetType(tag, true));

            var items = await Db.HashGetAllAsync(SubKey(id, field)).ConfigureAwait(false);
            return items.ToDictionary(e => (string)e.Name, e => double.Parse(e.Value, CultureInfo.InvariantCulture));
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            redis.Dispose();
        }
    }
}
