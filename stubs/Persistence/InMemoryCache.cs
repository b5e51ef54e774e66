// Stand-in for the cache library, which can't be had: a shared cache of fields per id, kept in
// this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace iChen.Persistence
{
    /// <summary>
    /// Fields of values under a numeric id. A field may hold a dictionary of doubles whose items
    /// can be set one at a time.
    /// </summary>
    public interface ISharedCache
    {
        Task SetAsync<T>(uint id, string field, T value);
        Task SetAsync(uint id, string field, string key, double value);
        /// <summary>default(T) when the field is missing.</summary>
        Task<T> GetAsync<T>(uint id, string field);
        /// <summary>Throws KeyNotFoundException when the item is missing.</summary>
        Task<double> GetAsync(uint id, string field, string key);
        /// <summary>All fields of the id, or null when there are none.</summary>
        Task<IReadOnlyDictionary<string, object>> GetAsync(uint id);
    }

    public class InMemoryCache : ISharedCache, IDisposable
    {
        private readonly Dictionary<uint, Dictionary<string, object>> data = new Dictionary<uint, Dictionary<string, object>>();

        public Task SetAsync<T>(uint id, string field, T value)
        {
            lock (data) {
                if (!data.TryGetValue(id, out var fields)) data[id] = fields = new Dictionary<string, object>();
                fields[field] = Copy(value);
            }
            return Task.CompletedTask;
        }

        public Task SetAsync(uint id, string field, string key, double value)
        {
            lock (data) {
                if (!data.TryGetValue(id, out var fields)) data[id] = fields = new Dictionary<string, object>();
                if (!(fields.TryGetValue(field, out var old) && old is Dictionary<string, double> dict)) fields[field] = dict = new Dictionary<string, double>();
                dict[key] = value;
            }
            return Task.CompletedTask;
        }

        public Task<T> GetAsync<T>(uint id, string field)
        {
            object value;
            lock (data) value = (data.TryGetValue(id, out var fields) && fields.TryGetValue(field, out var v)) ? Copy(v) : null;
            return Task.FromResult(value == null ? default(T) : value is T t ? t : (T)Convert.ChangeType(value, typeof(T)));
        }

        public Task<double> GetAsync(uint id, string field, string key)
        {
            lock (data) {
                if (data.TryGetValue(id, out var fields) && fields.TryGetValue(field, out var v) && v is Dictionary<string, double> dict && dict.TryGetValue(key, out var value))
                    return Task.FromResult(value);
            }
            return Task.FromException<double>(new KeyNotFoundException($"No [{key}] in field [{field}] of [{id}]."));
        }

        public Task<IReadOnlyDictionary<string, object>> GetAsync(uint id)
        {
            lock (data) {
                if (!data.TryGetValue(id, out var fields)) return Task.FromResult<IReadOnlyDictionary<string, object>>(null);
                return Task.FromResult<IReadOnlyDictionary<string, object>>(fields.ToDictionary(kv => kv.Key, kv => Copy(kv.Value)));
            }
        }

        /// <summary>Dictionaries are copied in and out so nobody shares the stored one.</summary>
        private static object Copy(object value) =>
            value is IEnumerable<KeyValuePair<string, double>> dict ? dict.ToDictionary(kv => kv.Key, kv => kv.Value) : value;

        public void Dispose() { lock (data) data.Clear(); }
    }
}
