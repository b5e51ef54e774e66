// Stand-in for the analytics library, which can't be had: Init keeps the settings it is given;
// nothing else of the engine is used.
using iChen.Analytics;

namespace iChen
{
    public static class AnalyticsEngine
    {
        /// <summary>Null until Init is called.</summary>
        public static AnalyticsSettings Settings { get; private set; }

        public static void Init(string dataStore, string account, string key) =>
            Settings = new AnalyticsSettings(dataStore, account, key);
    }
}

namespace iChen.Analytics
{
    /// <summary>Where the analytics engine reads its data: the archive database and the cloud account.</summary>
    public sealed class AnalyticsSettings
    {
        public AnalyticsSettings(string dataStore, string account, string key)
        {
            DataStore = dataStore;
            Account = account;
            Key = key;
        }

        public string DataStore { get; }
        public string Account { get; }
        public string Key { get; }
    }
}
