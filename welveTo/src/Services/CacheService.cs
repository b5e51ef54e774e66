/*
 * Stores and reads per-controller values in a shared cache whose hash 0 maps each serial ID, as
 * decimal text, to its organization, while every other hash is keyed by a controller's serial ID
 * and holds named fields. Most typed setters and getters pass values straight through, but strings
 * carry a marker for null and dates are kept as round-trip text. GetAllControllers walks hash 0,
 * filters by organization, reads each controller's fields and last cycle data, and builds
 * Controller objects for those that are online. Disposing this service disposes the cache it was
 * given.
 */
using iChen.OpenProtocol;
using iChen.Persistence;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace welveTo.Services
{
  using Controller = iChen.OpenProtocol.Controller;

  public class CacheService : ICacheService, IDisposable
  {
    /// <summary>
    /// Stored in place of a null string so that a null can be written and read back; a real string
    /// equal to this text also reads back as null.
    /// </summary>
    const string NullStringMarker = "__NULL__";

    private readonly ISharedCache cache;

    public CacheService(IConfig config, ISharedCache cache)
    {
      this.cache = cache;
    }


    public void Dispose() { ((IDisposable)cache).Dispose(); }


    /// <summary>
    /// Hash 0 is the registry that GetAllControllers reads: each key is a serial ID as decimal
    /// text, and each value is the organization.
    /// </summary>
    public Task SetSerialId(uint serialId, string orgId) => cache.SetAsync(0, serialId.ToString(), orgId);

    /// <summary>
    /// The entry stays with an empty organization instead of being deleted, and GetAllControllers
    /// skips such entries whenever an orgId filter is given.
    /// </summary>
    public Task RemoveSerialId(uint serialId) => cache.SetAsync(0, serialId.ToString(), string.Empty);


    public Task SetFieldBool(uint serialId, string field, bool value) => cache.SetAsync(serialId, field, value);

    public Task SetFieldUint(uint serialId, string field, uint value) => cache.SetAsync(serialId, field, value);

    public Task SetFieldInt(uint serialId, string field, int value) => cache.SetAsync(serialId, field, value);

    public Task SetFieldDouble(uint serialId, string field, double value) => cache.SetAsync(serialId, field, value);

    public Task SetFieldString(uint serialId, string field, string value) => cache.SetAsync(serialId, field, (value ?? NullStringMarker));

    /// <summary>
    /// The "O" round-trip format keeps the full ticks and the Kind, so GetFieldDateTime can rebuild
    /// the same value.
    /// </summary>
    public Task SetFieldDateTime(uint serialId, string field, DateTime value) => cache.SetAsync(serialId, field, value.ToString("O"));

    public Task SetFieldDictionary(uint serialId, string field, IReadOnlyDictionary<string, double> value) => cache.SetAsync(serialId, field, value);

    public Task SetFieldDictionaryItem(uint serialId, string field, string key, double value) => cache.SetAsync(serialId, field, key, value);


    public Task<bool> GetFieldBool(uint serialId, string field) => cache.GetAsync<bool>(serialId, field);

    public Task<uint> GetFieldUint(uint serialId, string field) => cache.GetAsync<uint>(serialId, field);

    public Task<int> GetFieldInt(uint serialId, string field) => cache.GetAsync<int>(serialId, field);

    public Task<double> GetFieldDouble(uint serialId, string field) => cache.GetAsync<double>(serialId, field);

    public async Task<string> GetFieldString(uint serialId, string field)
    {
      var val = await cache.GetAsync<string>(serialId, field).ConfigureAwait(false);

      return (val == NullStringMarker) ? null : val;
    }

    public async Task<DateTime> GetFieldDateTime(uint serialId, string field)
    {
      var text = await cache.GetAsync<string>(serialId, field).ConfigureAwait(false);

      // RoundtripKind restores the Kind written by SetFieldDateTime, so a UTC value comes back as
      // UTC rather than converted to local time.
      return (DateTime.Parse(text, null, System.Globalization.DateTimeStyles.RoundtripKind));
    }

    public Task<IReadOnlyDictionary<string, double>> GetFieldDictionary(uint serialId, string field) => cache.GetAsync<IReadOnlyDictionary<string, double>>(serialId, field);

    public Task<double> GetFieldDictionaryItem(uint serialId, string field, string key) => cache.GetAsync(serialId, field, key);


    /// <summary>
    /// Helper to get value with default
    /// </summary>
    private static T GetFieldValue<T>(IReadOnlyDictionary<string, object> dict, string field, T defValue = default(T))
    {
      // The stored object must unbox to T exactly, so a boxed int read as uint would throw; this
      // is why Port and OperatorId are read as object and then converted.
      return (dict.ContainsKey(field) ? (T)dict[field] : defValue);
    }

    public async Task<IEnumerable<Controller>> GetAllControllers(string orgId, IReadOnlyDictionary<uint, string> namesDict)
    {
      List<Controller> controllerList = new List<Controller>();

      // Reads the whole registry hash, and a null result returns the empty list.
      var controllers = await cache.GetAsync(0).ConfigureAwait(false);
      if (controllers == null) return (controllerList);

      foreach (var kv in controllers)
      {
        string org = kv.Value as string;

        // With a null orgId every registered controller is included, even one whose organization
        // is empty; otherwise the comparison ignores case.
        if (orgId != null)
        {
          if (string.IsNullOrEmpty(org)) continue;

          if (!org.Equals(orgId, StringComparison.InvariantCultureIgnoreCase)) continue;
        }


        uint serialId = UInt32.Parse(kv.Key);
        // Serial 0 names the registry hash itself, not a controller.
        if (serialId == 0) continue;

        var values = await cache.GetAsync(serialId).ConfigureAwait(false);
        // A registered serial that has no field hash is left out.
        if (values == null) continue;


        var cycleData = await cache.GetAsync<IReadOnlyDictionary<string, double>>(serialId, "LastCycleData").ConfigureAwait(false);


        // Enums are stored as int, and a missing field takes the default given here.
        ControllerTypes controllerType = (ControllerTypes)GetFieldValue(values, "OP_ControllerType", (int)ControllerTypes.Unknown);

        OpModes opmode = (OpModes)GetFieldValue(values, "OP_Opmode", (int)OpModes.Unknown);
        JobModes jobmode = (JobModes)GetFieldValue(values, "OP_Jobmode", (int)JobModes.Offline);

        // A controller with no OP_Opmode field defaults to Unknown, so it is left out along with
        // offline ones.
        if ((opmode == OpModes.Offline) || (opmode == OpModes.Unknown)) continue;


        string version = GetFieldValue(values, "Version", "Unknown");
        string model = GetFieldValue(values, "Model", "Unknown");

        string ip = GetFieldValue(values, "IP", "0.0.0.0");
        uint port = Convert.ToUInt32(GetFieldValue(values, "Port", (object)0));
        // The port is appended only when it is nonzero; for example, port 5788 adds ":5788" to the
        // IP text.
        if (port != 0) ip += ":" + port;


        // A name in namesDict wins over the cached DisplayId, which in turn falls back to the
        // serial ID as text, so serial 1234 gives "1234".
        string displayId = (namesDict?.ContainsKey(serialId) == true) ? namesDict[serialId] : GetFieldValue(values, "DisplayId", serialId.ToString());

        string jobcard = GetFieldValue<string>(values, "JobCardId", null);
        uint op = Convert.ToUInt32(GetFieldValue<Object>(values, "OperatorId", 0));


        string mold = GetFieldValue<string>(values, "MoldName", null);

        // With no stored time, the default text parses to DateTime.MinValue, 0001-01-01 with
        // Unspecified kind.
        DateTime lastConnect = DateTime.Parse(GetFieldValue(values, "LastConnectionTime", default(DateTime).ToString("o")), null, System.Globalization.DateTimeStyles.RoundtripKind);


        Controller controller = new Controller(
          serialId,
          controllerType,
          version,
          model,
          ip,
          opmode,
          jobmode,
          jobcard,
          displayId,
          cycleData,
          lastConnect,
          op,
          mold);

        controllerList.Add(controller);
      }

      return (controllerList);
    }
  }
}
