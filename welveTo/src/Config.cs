/*
 * Loads the appSettings section of a named config file beside the executing assembly and exposes
 * each setting as a property that reads that collection on every access. Numeric and boolean
 * properties go through GetConfigValue, which falls back to a default when the key is absent or
 * will not convert. String properties read the raw value directly, some with a default path.
 * Feature switches such as cloud cache, data store, cloud store, cloud log and OPC UA come from
 * whether their required strings are non-empty.
 */
using iChen.OpenProtocol;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace welveTo
{
    public class Config : BaseDO, IConfig
    {
        private string configFile;

        /// <summary>
        /// A missing key makes the indexer return null, so IP is null rather than throwing.
        /// </summary>
        public string IP { get { return config["IP"]?.Value; } }
        /// <summary>
        /// Falls back to 34954 when the key is absent or unparseable; a value such as "70000"
        /// overflows ushort, throws inside GetConfigValue, is logged and also yields 34954.
        /// </summary>
        public ushort Port { get { return GetConfigValue("Port", (ushort)34954); } }
        public ushort Terminal_Ws_Port { get { return GetConfigValue("Terminal_Ws_Port", (ushort)5788); } }
        public ushort OpcUa_Port { get { return GetConfigValue("OpcUa_Port", (ushort)5789); } }

        public string DatabaseSchema { get { return config["DatabaseSchema"]?.Value; } }
        public ushort DatabaseVersion { get { return GetConfigValue("DatabaseVersion", (ushort)1); } }
        public int InThread_Num { get { return GetConfigValue("InThread_Num", 5); } }
        public int OutThread_Num { get { return GetConfigValue("OutThread_Num", 5); } }
        public int SendAliveCounter { get { return GetConfigValue("SendAliveCounter", 10); } }
        public int RecvAliveCounter { get { return GetConfigValue("RecvAliveCounter", 20); } }

        /// <summary>
        /// The fallback applies only to a missing key; a key present with an empty value returns
        /// "".
        /// </summary>
        public string JobModesFile { get { return config["JobModesFile"]?.Value ?? "welveToJobModes.json"; } }

        /* iChenweb related configuration */
        public ushort iChenWeb_Port { get { return GetConfigValue("iChenWeb_Port", (ushort)5757); } }
        public string iChenWeb_WWW { get { return config["iChenWeb_WWW"]?.Value ?? @".\www"; } }
        public string iChenWeb_TerminalConfigFile { get { return config["iChenWeb_TerminalConfigFile"]?.Value ?? @".\terminal\config.js"; } }
        public string iChenWeb_ServerLogs_Path { get { return config["iChenWeb_ServerLogs_Path"]?.Value ?? @".logs"; } }
        public int iChenWeb_Timeout { get { return GetConfigValue("iChenWeb_Timeout", 15); } }

        /// <summary>
        /// The string converts like bool parsing, so "True" or "false" work but "1" throws, is
        /// logged and gives false.
        /// </summary>
        public bool RestrictMoldsToJobCards { get { return GetConfigValue("RestrictMoldsToJobCards", false); } }

        /* Cloud related configuration */
        public bool EnableCloudCache { get { return !string.IsNullOrEmpty(CloudCache_Connection); } }
        /// <summary>
        /// A key present but empty gives "", which EnableCloudCache also treats as disabled.
        /// </summary>
        public string CloudCache_Connection { get { return GetConfigValue<string>("CloudCache_Connection", null); } }

        public bool EnableDataStore { get { return !string.IsNullOrEmpty(DataStore); } }
        public string DataStore { get { return GetConfigValue<string>("DataStore", null); } }

        /// <summary>
        /// CloudStore_Key is not part of this check; only the account and signature decide.
        /// </summary>
        public bool EnableCloudStore { get { return !string.IsNullOrEmpty(CloudStore_Account) && !string.IsNullOrEmpty(CloudStore_Signature); } }
        public string CloudStore_Account { get { return GetConfigValue<string>("CloudStore_Account", null); } }
        public string CloudStore_Key { get { return GetConfigValue<string>("CloudStore_Key", null); } }
        public string CloudStore_Signature { get { return GetConfigValue<string>("CloudStore_Signature", null); } }
        public bool EnableCloudLog { get { return !string.IsNullOrEmpty(CloudLog_Account) && !string.IsNullOrEmpty(CloudLog_Key); } }
        public string CloudLog_Account { get { return GetConfigValue<string>("CloudLog_Account", null); } }
        public string CloudLog_Key { get { return GetConfigValue<string>("CloudLog_Key", null); } }

        /// <summary>
        /// OpcUa_Port defaults to 5789, so the port test fails only when it is explicitly set to 0
        /// or cannot be read as a ushort.
        /// </summary>
        public bool EnableOpcUa { get { return !string.IsNullOrEmpty(OpcUa_Key) && (OpcUa_Port > 0); } }
        public string OpcUa_Key { get { return GetConfigValue<string>("OpcUa_Key", null); } }

        // App setting
        private KeyValueConfigurationCollection config = null;

        /// <summary>
        /// The settings collection is read once here; later edits to the file are not seen by an
        /// existing instance.
        /// </summary>
        public Config(ILogger log, string configFile) : base(log)
        {
            this.configFile = configFile;
            var fileMap = new ExeConfigurationFileMap();
            // The file is looked up next to the executing assembly, not the working directory. For
            // example, "C:\app" + "\welveTo.config" gives "C:\app\welveTo.config".
            fileMap.ExeConfigFilename = Path.GetDirectoryName((Assembly.GetExecutingAssembly().Location)) + $"\\{configFile}";
            var conf = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            AppSettingsSection section = (AppSettingsSection)conf.GetSection("appSettings");
            this.config = section.Settings;
        }

        private T GetConfigValue<T>(string Name, T defValue = default(T))
        {
            // Key matching uses ordinal, case-sensitive string equality.
            if (!config.AllKeys.Any(k => k == Name))
                return defValue;
            else
            {
                try
                {
                    // For T of string the raw value is returned unchanged; for int, "5" becomes 5
                    // using the current culture.
                    return (T)Convert.ChangeType(config[Name].Value, typeof(T));
                }
                catch (Exception ee)
                {
                    // Conversion errors are logged and the method then returns the default below.
                    log.Error(ee);
                }
            }
            return defValue;
        }
    }
}
