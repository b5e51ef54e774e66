/*
 * Declares the persistence calls, all asynchronous but the two job-mode lookups: fetching an
 * organization, joining a controller by serial ID, type, version, model and IP, listing an
 * organization's controllers, and storing and fetching molds and their settings.
 */
using iChen.OpenProtocol;
using System.Threading.Tasks;
using System.Collections.Generic;
using iChen.Persistence.Server;

namespace welveTo.Services {
    using Controller = iChen.Persistence.Server.Controller;

    public interface IDataStoreService {
        Task<Organization> GetOrg(string orgId);
        Task<Controller> Join(uint serialId, ControllerTypes controllerType, string version, string model, string ip);
        /// <summary>
        /// Controller here is the Persistence type, by the alias above, and the results are keyed
        /// by int.
        /// </summary>
        Task<IDictionary<int, Controller>> GetControllers(string orgId);
        /// <summary>
        /// WriteMold takes settings as an ordered list and WriteRawMold as a ushort-to-ushort map;
        /// GetMoldSettings and GetRawMoldSettings return the same two shapes for a mold ID.
        /// </summary>
        Task<int> WriteMold(uint serialId, string moldName, IList<ushort> data);
        Task<int> WriteRawMold(uint serialId, string moldName, IReadOnlyDictionary<ushort, ushort> data);
        Task<Mold> GetMold(int moldId);
        Task<IList<Mold>> GetMoldList(uint serialId, string moldName);
        Task<IList<Mold>> GetMoldListByPattern(uint serialId, string pattern);
        Task<ushort[]> GetMoldSettings(int moldId);
        Task<IReadOnlyDictionary<ushort, ushort>> GetRawMoldSettings(int moldId);
        IReadOnlyDictionary<JobModes, string> GetJobModeList(Languages language);
        bool GetJobModeCountable(JobModes jobmode, Languages language);
    }
}
