/*
 * Declares a disposable sink for controller events: alarms, cycle data, audit changes, molds, and
 * join, disconnect, job-card, mode and user changes. Every method returns void, takes the
 * organization ID and serial ID first, and carries a DateTimeOffset event time.
 */
using System;
using System.Collections.Generic;

using iChen.OpenProtocol;

namespace welveTo.Services {
    public interface ICloudStoreService : IDisposable {
        /// <summary>
        /// WriteAlarm takes the event time third; every other method takes it last.
        /// </summary>
        void WriteAlarm(string orgId, uint serialId, DateTimeOffset eventtime, string varname, uint value);
        /// <summary>
        /// OpModes and JobModes are OpenProtocol types, not this namespace's OPMODE and JOBMODE
        /// enums.
        /// </summary>
        void WriteCycleData(string orgId, uint serialId, OpModes opmode, JobModes jobmode, int userId, string jobcardName, string moldName, IReadOnlyDictionary<string, double> data, DateTimeOffset eventtime);
        void WriteAudit(string orgId, uint serialId, string varname, double value, double oldvalue, int userId, DateTimeOffset eventtime);
        void WriteMold(string orgId, uint serialId, Guid guid, string moldName, IList<ushort> data, DateTimeOffset eventtime);

        /// <summary>
        /// These six methods also share an ip string and an int userId right after the serial ID.
        /// </summary>
        void WriteControllerJoin(string orgId, uint serialId, string ip, int userId, OpModes opmode, JobModes jobmode, DateTimeOffset eventtime);
        void WriteControllerDisconnect(string orgId, uint serialId, string ip, int userId, OpModes opmode, JobModes jobmode, DateTimeOffset eventtime);
        void WriteJobCardChange(string orgId, uint serialId, string ip, int userId, string jobCard, Guid mold, DateTimeOffset eventtime);
        void WriteOpModeChange(string orgId, uint serialId, string ip, int userId, OpModes opmode, DateTimeOffset eventtime);
        void WriteJobModeChange(string orgId, uint serialId, string ip, int userId, JobModes jobmode, DateTimeOffset eventtime);
        void WriteUserChange(string orgId, uint serialId, string ip, int userId, DateTimeOffset eventtime);
    }
}
