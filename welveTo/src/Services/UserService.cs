/*
 * Looks up users through the data store by organization and password, logging any exception and
 * returning null instead of throwing; defaultOrgId is always the fixed "default" organization.
 */
namespace welveTo.Services {
    using iChen.OpenProtocol;
    using iChen.Persistence.Server;
    using System;
    using System.Threading.Tasks;

    public class UserService : BaseDO, IUserService {
        public string defaultOrgId {
            get {
                return "default";
            }
        }
        public UserService(ILogger log) : base(log) {
        }

        public async Task<User> GetUser(string orgId, string password) {
            try {
                return await DataStore.GetUserAsync(orgId, password).ConfigureAwait(false);
            } catch(Exception e) {
                log.Error(e);
            }

            return null;
        }
    }
}
