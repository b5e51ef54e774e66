/*
 * Declares a user lookup by organization ID and password, plus a default organization ID.
 */
using System.Threading.Tasks;
using iChen.Persistence.Server;

namespace welveTo.Services {
    public interface IUserService {
        string defaultOrgId { get; }
        Task<User> GetUser(string orgId, string password);
    }
}
