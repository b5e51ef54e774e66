/*
 * Declares a configuration service with a single Init call.
 */
namespace welveTo.Services {
    public interface IConfigService {
        void Init();
    }
}
