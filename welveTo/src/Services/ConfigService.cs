/*
 * Seeds the data store with a fixed set of users in the "default" organization. Init blocks on
 * CreateDefaultUser, which adds one admin with AllJobs and the number 10, then seven numbered
 * users, each with a different job filter and numbers 0 to 6.
 */
namespace welveTo.Services {
    using iChen.Persistence.Server;
    using System;

    public class ConfigService : BaseDO, IConfigService {
        private IConfig config;

        public ConfigService(ILogger log, IConfig config) : base(log) {
            this.config = config;
        }

        public void Init() {
            // Wait holds the caller until every add has finished, and any failure surfaces here
            // wrapped in an AggregateException.
            CreateDefaultUser().Wait();
        }

        /// <summary>
        /// Each add is awaited before the next starts, so if one throws, the users after it are not
        /// added.
        /// </summary>
        public async System.Threading.Tasks.Task CreateDefaultUser() {
            await DataStore.AddUserAsync("default", "8888", "Admin", iChen.OpenProtocol.Filters.AllJobs, 10, true);

            await DataStore.AddUserAsync("default", "0000", "User000", iChen.OpenProtocol.Filters.NoJobs, 0, true);

            await DataStore.AddUserAsync("default", "1111", "User001", iChen.OpenProtocol.Filters.BasicJobs, 1, true);

            await DataStore.AddUserAsync("default", "2222", "User002", iChen.OpenProtocol.Filters.DownloadabeJobs, 2, true);

            await DataStore.AddUserAsync("default", "3333", "User003", iChen.OpenProtocol.Filters.BasicAndSpecialJobs, 3, true);

            await DataStore.AddUserAsync("default", "4444", "User004", iChen.OpenProtocol.Filters.BasicAndDownloadbaleJobs, 4, true);

            await DataStore.AddUserAsync("default", "5555", "User005", iChen.OpenProtocol.Filters.BasicAndControlJobs, 5, true);

            await DataStore.AddUserAsync("default", "6666", "User006", iChen.OpenProtocol.Filters.BasicAndDownloadbaleAndControlJobs, 6, true);

        }

    }
}
