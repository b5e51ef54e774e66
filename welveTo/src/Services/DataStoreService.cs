/*
 * Wraps the static DataStore calls for organizations, controllers and molds. Most methods catch
 * and log any exception, then return null, 0 or a partly filled dictionary instead of throwing, so
 * callers must check those values. Join and the two mold writers look a record up first, then add
 * or update it. Every controller lookup casts the uint serial to int, so unchecked values above
 * int.MaxValue wrap negative, e.g. 4294967295 becomes -1. Job mode names come from a JSON file
 * loaded on first use into a static dictionary keyed by language.
 */
namespace welveTo.Services {
    using iChen.OpenProtocol;
    using iChen.Persistence.Server;
    using Controller = iChen.Persistence.Server.Controller;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class DataStoreService : BaseDO, IDataStoreService {
        /// <summary>
        /// A job mode display name starting with this marker is treated as countable by
        /// GetJobModeCountable.
        /// </summary>
        private const string CountablePrefix = "*";

        private IConfig config;

        private static IReadOnlyDictionary<Languages, IReadOnlyDictionary<JobModes, string>> JobModesDict;

        public DataStoreService(ILogger log, IConfig config) : base(log) {
            this.config = config;
        }

        public async System.Threading.Tasks.Task<Organization> GetOrg(string orgId) {
            try {
                return await DataStore.GetOrgAsync(orgId).ConfigureAwait(false);
            } catch (Exception e) {
                log.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Returns a Controller reflecting the caller's type, version, model and IP, or whatever
        /// was built before an exception, possibly null.
        /// </summary>
        public async System.Threading.Tasks.Task<Controller> Join(uint serialId, ControllerTypes controllerType, string version, string model, string ip) {
            Controller controller = null;
            try {
                controller = await DataStore.GetControllerAsync((int)serialId).ConfigureAwait(false);
                //If not already in DB add to the DB
                if (controller == null) {
                    // The add runs on the thread pool and is not awaited, so the method returns
                    // before the row is written; the object built below mirrors the values passed
                    // to the add.
                    System.Threading.Tasks.Task.Run(() => DataStore.AddControllerAsync((int)serialId, "default", serialId.ToString(), controllerType, version, model, ip, true));

                    controller = new Controller();
                    controller.ID = (int)serialId;
                    controller.OrgId = "default";
                    controller.Name = serialId.ToString();
                    controller.Type = controllerType;
                    controller.Version = version;
                    controller.Model = model;
                    controller.IP = ip;
                    controller.IsEnabled = true;
                } else {
                    // The update also runs unawaited and keeps the stored IsEnabled and Name while
                    // writing the new type, version, model and IP, which are copied onto the
                    // returned object.
                    System.Threading.Tasks.Task.Run(() => DataStore.UpdateControllerAsync((int)serialId, controller.IsEnabled, controller.Name, controllerType, version, model, ip));
                    controller.Type = controllerType;
                    controller.Version = version;
                    controller.Model = model;
                    controller.IP = ip;
                }
            } catch (Exception e) {
                log.Error(e);
            }
            return controller;
        }

        /// <summary>
        /// If two controllers share an ID, Add throws; the exception is caught, and the dictionary
        /// comes back holding only the entries added before it.
        /// </summary>
        public async System.Threading.Tasks.Task<IDictionary<int, Controller>> GetControllers(string orgId) {
            var controllersDict = new Dictionary<int, Controller>();

            try {
                var controllers = await DataStore.GetAllControllersAsync(orgId).ConfigureAwait(false);
                foreach (var controller in controllers) {
                    // Add the controller to the cache
                    controllersDict.Add(controller.ID, controller);
                }
            } catch (Exception e) {
                log.Error(e);
            }

            return controllersDict;
        }

        /// <summary>
        /// Returns the new mold's ID, the existing mold's ID after its settings are replaced, or 0
        /// on any exception.
        /// </summary>
        public async System.Threading.Tasks.Task<int> WriteMold(uint serialId, string moldName, IList<ushort> data) {
            try {
                // Find mold in DB
                var mold = await DataStore.GetMoldByControllerAndNameAsync((int)serialId, moldName).ConfigureAwait(false);

                if (mold == null) {
                    // Add mold to DB
                    return await DataStore.AddMoldAsync(moldName, (int)serialId, true, data).ConfigureAwait(false);
                } else {
                    // Re-saves the mold with its own current fields before its settings are
                    // replaced.
                    await DataStore.UpdateMoldAsync(mold.ID, mold.IsEnabled, mold.Name, mold.ControllerId).ConfigureAwait(false);

                    // Update existing mold in DB
                    await DataStore.ReplaceMoldSettingsAsync(mold.ID, data).ConfigureAwait(false);
                    return mold.ID;
                }
            } catch (Exception e) {
                log.Error(e);
            }

            return 0;
        }

        /// <summary>
        /// Same flow as WriteMold, but the settings are a sparse offset-to-value map rather than a
        /// list.
        /// </summary>
        public async System.Threading.Tasks.Task<int> WriteRawMold(uint serialId, string moldName, IReadOnlyDictionary<ushort, ushort> data) {
            try {
                // Find mold in DB
                var mold = await DataStore.GetMoldByControllerAndNameAsync((int)serialId, moldName).ConfigureAwait(false);

                if (mold == null) {
                    // Add mold to DB
                    return await DataStore.AddMoldAsync(moldName, (int)serialId, true, data).ConfigureAwait(false);
                } else {
                    await DataStore.UpdateMoldAsync(mold.ID, mold.IsEnabled, mold.Name, mold.ControllerId).ConfigureAwait(false);

                    // Update existing mold in DB
                    await DataStore.ReplaceMoldSettingsAsync(mold.ID, data).ConfigureAwait(false);
                    return mold.ID;
                }
            } catch (Exception e) {
                log.Error(e);
            }

            return 0;
        }

        public async System.Threading.Tasks.Task<Mold> GetMold(int moldId) {
            try {
                return await DataStore.GetMoldAsync(moldId).ConfigureAwait(false);
            } catch (Exception e) {
                log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// The list holds at most one mold, the one matching the controller and exact name; it is
        /// empty when none matches and null on an exception.
        /// </summary>
        public async System.Threading.Tasks.Task<IList<Mold>> GetMoldList(uint serialId, string moldName) {
            try {
                var mold = await DataStore.GetMoldByControllerAndNameAsync((int)serialId, moldName).ConfigureAwait(false);
                var list = new List<Mold>();
                if (mold != null)
                    list.Add(mold);
                return list;
            } catch (Exception e) {
                log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// GetMoldListByPattern semantic name "search". Related to startSearch request of Open Protocol.
        /// </summary>
        public async System.Threading.Tasks.Task<IList<Mold>> GetMoldListByPattern(uint serialId, string pattern) {
            try {
                ICollection<Mold> moldCollection;

                // A null or empty pattern returns every mold of the controller instead of running
                // a keyword search.
                if (string.IsNullOrEmpty(pattern))
                    moldCollection = await DataStore.GetAllMoldsAsync((int)serialId).ConfigureAwait(false);
                else
                    moldCollection = await DataStore.SearchMoldsByControllerAndKeywordAsync((int)serialId, pattern).ConfigureAwait(false);

                return moldCollection.ToList<Mold>();
            } catch (Exception e) {
                log.Error(e);
                return null;
            }
        }

        public async System.Threading.Tasks.Task<ushort[]> GetMoldSettings(int moldId) {
            try {
                return await DataStore.GetMoldSettingsAsync(moldId).ConfigureAwait(false);
            } catch (Exception e) {
                log.Error(e);
            }
            return null;
        }

        public async System.Threading.Tasks.Task<IReadOnlyDictionary<ushort, ushort>> GetRawMoldSettings(int moldId) {
            try {
                var setting = await DataStore.GetMoldSettingsDataAsync(moldId).ConfigureAwait(false);
                // Each record's Offset becomes a ushort key; duplicate offsets make ToDictionary
                // throw, which is caught and yields null.
                return setting.ToDictionary(ss => (ushort)ss.Offset, ss => ss.RawData);
            } catch (Exception e) {
                log.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Loads the job mode names lazily; the null check is inside the lock, so a caller that
        /// waited while another loaded the file returns without reading it again. File or JSON
        /// errors are not caught and reach the callers of GetJobModeList.
        /// </summary>
        private void EnsureJobModesDict() {
            lock (this) {
                if (JobModesDict != null)
                    return;

                var fileContent = File.ReadAllText(config.JobModesFile);
                JobModesDict = JsonConvert.DeserializeObject<IReadOnlyDictionary<Languages, IReadOnlyDictionary<JobModes, string>>>(fileContent);
            }
        }

        public bool GetJobModeCountable(JobModes jobmode, Languages language) {
            var dict = GetJobModeList(language);
            // A mode missing for the language gives false; otherwise a name such as "*X" gives
            // true.
            return dict.ContainsKey(jobmode) ? dict[jobmode].StartsWith(CountablePrefix) : false;
        }

        public IReadOnlyDictionary<JobModes, string> GetJobModeList(Languages language) {
            EnsureJobModesDict();
            // Falls back to Languages.en when the requested language is absent; if English is also
            // missing, the indexer throws KeyNotFoundException.
            return JobModesDict[!JobModesDict.ContainsKey(language) ? Languages.en : language];
        }
    }
}
