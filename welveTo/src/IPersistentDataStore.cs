/*
 * Declares the lookups a persistent store offers: display IDs by serial ID, users by password or
 * password ID, terminal users, job-mode countability, and job-mode names by language ID.
 */
using System.Collections.Generic;
using iChen.Persistence.Server;

namespace welveTo {
    public interface IPersistentDataStore {
        string GetDisplayId(uint serialId);
        uint GetUser(string password, ref uint passwordId, ref string userName, ref bool bAutoFlag);
        uint GetUser(uint passwordId, ref string userName);
        uint GetTerminalUser(string password, ref uint passwordId, ref string userName);
        bool IsJobCountable(int jobmode);
        IList<string> GetJobModeList(uint langId);
    }
}
