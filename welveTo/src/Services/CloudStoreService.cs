using iChen.OpenProtocol;
using iChen.Persistence.Cloud;
using System;
using System.Collections.Generic;

namespace welveTo.Services
{
  /// <summary>
  /// Cloud Store Service
  /// </summary>
  public class CloudStoreService : ICloudStoreService, IDisposable
  {
    /// <summary>
    /// Logger
    /// </summary>
    private readonly ILogger log = null;

    /// <summary>
    /// Cloud Store
    /// </summary>
    private readonly CloudStore cloud = null;

    /// <summary>
    /// Data Archive Loader
    /// </summary>
    private readonly DataArchive archive = null;


    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="config">Configuration</param>
    /// <param name="log">Log</param>
    public CloudStoreService(IConfig config, ILogger log)
    {
      this.log = log;


      // The archive and cloud store are each optional. When neither is enabled, every Write method
      // returns without doing anything.
      if (config.EnableDataStore)
      {
        log.Info("Archive database = [{0}]", config.DataStore);

        archive = new DataArchive(config.DataStore, 100000);

        // Debug and upload-success handlers are attached only if the level is exactly "DEBUG" at
        // construction. A later change of level does not add them.
        if (log.Level == "DEBUG")
          archive.OnDebug += (string msg) => { log.Debug(msg); };

        archive.OnError += (Exception ex, string msg) => { log.Error(ex, msg); };

        archive.OnLog += (string msg) => { log.Info(msg); };

        archive.OnUploadError += (EntryBase data, Exception ex, string msg) => { log.Error(ex, msg); };

        if (log.Level == "DEBUG")
          archive.OnUploadSuccess += (EntryBase data, string msg) => { log.Debug(msg); };
      }
      else
      {
        log.Info("Archive database not specified.");
      }


      if (config.EnableCloudStore)
      {
        log.Info("Cloud storage account = [{0}]", config.CloudStore_Account);

        cloud = new CloudStore(config.CloudStore_Account, config.CloudStore_Signature, 100000);

        if (log.Level == "DEBUG")
          cloud.OnDebug += (string msg) => { log.Debug(msg); };

        cloud.OnError += (Exception ex, string msg) => { log.Error(ex, msg); };

        cloud.OnLog += (string msg) => { log.Info(msg); };

        // Only the return code and message are logged; the failed entries themselves are not.
        cloud.OnUploadError += (int returnCode, ICollection<EntryBase> data, string msg) => { log.Error($"{returnCode} - {msg}"); };

        if (log.Level == "DEBUG")
          cloud.OnUploadSuccess += (int returnCode, ICollection<EntryBase> data, string msg) => { log.Debug(msg); };
      }
      else
      {
        log.Info("Cloud storage not specified.");
      }
    }


    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
      // Either store may be null when it was not enabled in the configuration.
      if (archive != null) archive.Dispose();
      if (cloud != null) cloud.Dispose();
    }


    /// <summary>
    /// Write Alarm DB
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="eventtime">Date / Time</param>
    /// <param name="varname">Variable</param>
    /// <param name="value">Value</param>
    public void WriteAlarm(string orgId, uint serialId, DateTimeOffset eventtime, string varname, uint value)
    {
      if (archive == null && cloud == null) return;

      // Any non-zero value counts as an active alarm; 0 counts as cleared.
      var entry = new Alarm(orgId, serialId, varname, (value == 0 ? false : true), eventtime);

      // The same entry instance is queued to both stores.
      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write PUD DB
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="eventtime">Date / Time</param>
    /// <param name="data">Data</param>
    public void WriteCycleData(string orgId, uint serialId, OpModes opmode, JobModes jobmode, int userId, string jobcardName, string moldName, IReadOnlyDictionary<string, double> data, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      var entry = new CycleData(orgId, serialId, opmode, jobmode, userId, jobcardName, moldName, data, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write Audit DB
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="varname">Varname</param>
    /// <param name="value">Value</param>
    /// <param name="oldvalue">Old value</param>
    /// <param name="userId">User Id</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteAudit(string orgId, uint serialId, string varname, double value, double oldvalue, int userId, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      var entry = new AuditTrail(orgId, serialId, varname, value, oldvalue, userId, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write Mold Data
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="guid">Mold GUID</param>
    /// <param name="moldName">Mold Name</param>
    /// <param name="data">Mold data</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteMold(string orgId, uint serialId, Guid guid, string moldName, IList<UInt16> data, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      var entry = new MoldData(orgId, serialId, guid, moldName, data, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write Controller Join
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="ip">IP Address</param>
    /// <param name="userId">User Id</param>
    /// <param name="opmode">Operation Mode</param>
    /// <param name="jobmode">Job Mode</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteControllerJoin(string orgId, uint serialId, string ip, int userId, OpModes opmode, JobModes jobmode, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      // The third argument is true for a join and false for a disconnect. Fields that do not apply
      // to this event are passed as null.
      var entry = new Event(orgId, serialId, true, ip, opmode, jobmode, null, userId, null, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write Controller Disconnect
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="ip">IP Address</param>
    /// <param name="userId">User Id</param>
    /// <param name="opmode">Operation Mode</param>
    /// <param name="jobmode">Job Mode</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteControllerDisconnect(string orgId, uint serialId, string ip, int userId, OpModes opmode, JobModes jobmode, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      var entry = new Event(orgId, serialId, false, ip, opmode, jobmode, null, userId, null, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write JobCard Change
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="ip">IP Address</param>
    /// <param name="userId">User Id</param>
    /// <param name="jobCard">JobCard Name</param>
    /// <param name="mold">Mold GUID</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteJobCardChange(string orgId, uint serialId, string ip, int userId, string jobCard, Guid mold, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      // Only the job card, mold and user are set. The join flag, IP and modes are left null.
      var entry = new Event(orgId, serialId, null, null, null, null, jobCard, userId, mold, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write Operation Mode Change
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="ip">IP Address</param>
    /// <param name="userId">User Id</param>
    /// <param name="opmode">Operation Mode</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteOpModeChange(string orgId, uint serialId, string ip, int userId, OpModes opmode, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      var entry = new Event(orgId, serialId, null, null, opmode, null, null, userId, null, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write Job Mode Change
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="ip">IP Address</param>
    /// <param name="userId">User Id</param>
    /// <param name="jobmode">Job Mode</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteJobModeChange(string orgId, uint serialId, string ip, int userId, JobModes jobmode, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      var entry = new Event(orgId, serialId, null, null, null, jobmode, null, userId, null, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }


    /// <summary>
    /// Write User Change
    /// </summary>
    /// <param name="orgId">Organization</param>
    /// <param name="serialId">Serial Id</param>
    /// <param name="ip">IP Address</param>
    /// <param name="userId">User Id</param>
    /// <param name="eventtime">Time of event</param>
    public void WriteUserChange(string orgId, uint serialId, string ip, int userId, DateTimeOffset eventtime)
    {
      if (archive == null && cloud == null) return;

      // Only the user id is recorded; every other event field is null.
      var entry = new Event(orgId, serialId, null, null, null, null, null, userId, null, eventtime);

      cloud?.Enqueue(entry);

      archive?.Enqueue(entry);
    }
  }
}
