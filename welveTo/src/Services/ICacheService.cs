/*
 * Declares a disposable, asynchronous cache keyed by controller serial ID: a serial ID is bound to
 * an organization ID, then named fields of one type each (bool, uint, int, double, string,
 * DateTime, or a string-to-double dictionary) are written and read under it. GetAllControllers
 * returns OpenProtocol controllers for an organization, given a map of serial IDs to names.
 */
using iChen.OpenProtocol;
using SuperSocket.SocketBase;

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace welveTo.Services {
    using Controller = iChen.OpenProtocol.Controller;

    public interface ICacheService : IDisposable {
        Task SetSerialId(uint serialId, string orgId);
        Task RemoveSerialId(uint serialId);

        Task SetFieldBool(uint serialId, string field, bool value);
        Task SetFieldUint(uint serialId, string field, uint value);
        Task SetFieldInt(uint serialId, string field, int value);
        Task SetFieldDouble(uint serialId, string field, double value);
        Task SetFieldString(uint serialId, string field, string value);
        Task SetFieldDateTime(uint serialId, string field, DateTime value);
        Task SetFieldDictionary(uint serialId, string field, IReadOnlyDictionary<string,double> value);
        /// <summary>
        /// The item variants address one key inside a dictionary field rather than the whole
        /// dictionary.
        /// </summary>
        Task SetFieldDictionaryItem(uint serialId, string field, string key, double value);

        Task<bool> GetFieldBool(uint serialId, string field);
        Task<uint> GetFieldUint(uint serialId, string field);
        Task<int> GetFieldInt(uint serialId, string field);
        Task<double> GetFieldDouble(uint serialId, string field);
        Task<string> GetFieldString(uint serialId, string field);
        Task<DateTime> GetFieldDateTime(uint serialId, string field);
        Task<IReadOnlyDictionary<string, double>> GetFieldDictionary(uint serialId, string field);
        Task<double> GetFieldDictionaryItem(uint serialId, string field, string key);
        /// <summary>
        /// Controller here is the OpenProtocol type, set by the alias at the top of the namespace;
        /// IDataStoreService uses the same name for the Persistence type.
        /// </summary>
        Task<IEnumerable<Controller>> GetAllControllers(string orgId, IReadOnlyDictionary<uint, string> namesDict);
    }
}
