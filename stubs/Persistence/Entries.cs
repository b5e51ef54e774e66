// Stand-in for the cloud storage library, which can't be had: the entries queued to the archive
// and the cloud store, and the queue that hands them to a background writer.
using iChen.OpenProtocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace iChen.Persistence.Cloud
{
    public abstract class EntryBase
    {
        protected EntryBase(string orgId, uint controller, DateTimeOffset time) { OrgId = orgId; Controller = controller; Time = time; }

        public string OrgId { get; }
        public uint Controller { get; }
        public DateTimeOffset Time { get; }
    }

    public class Alarm : EntryBase
    {
        public Alarm(string orgId, uint controller, string key, bool state, DateTimeOffset time) : base(orgId, controller, time) { Key = key; State = state; }

        public string Key { get; }
        public bool State { get; }
    }

    public class CycleData : EntryBase
    {
        public CycleData(string orgId, uint controller, OpModes opMode, JobModes jobMode, int operatorId, string jobCard, string mold, IReadOnlyDictionary<string, double> data, DateTimeOffset time) : base(orgId, controller, time)
        {
            OpMode = opMode; JobMode = jobMode; Operator = operatorId; JobCard = jobCard; Mold = mold;
            Data = data?.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public OpModes OpMode { get; }
        public JobModes JobMode { get; }
        public int Operator { get; }
        public string JobCard { get; }
        public string Mold { get; }
        public IReadOnlyDictionary<string, double> Data { get; }
    }

    public class AuditTrail : EntryBase
    {
        public AuditTrail(string orgId, uint controller, string key, double value, double oldValue, int operatorId, DateTimeOffset time) : base(orgId, controller, time)
        {
            Key = key; Value = value; OldValue = oldValue; Operator = operatorId;
        }

        public string Key { get; }
        public double Value { get; }
        public double OldValue { get; }
        public int Operator { get; }
    }

    public class MoldData : EntryBase
    {
        public MoldData(string orgId, uint controller, Guid moldGuid, string moldName, IList<ushort> data, DateTimeOffset time) : base(orgId, controller, time)
        {
            MoldGuid = moldGuid; MoldName = moldName; Data = data?.ToArray();
        }

        public Guid MoldGuid { get; }
        public string MoldName { get; }
        public IList<ushort> Data { get; }
    }

    /// <summary>A join (Connected true), a disconnect (false) or a change of the fields that are set.</summary>
    public class Event : EntryBase
    {
        public Event(string orgId, uint controller, bool? connected, string ip, OpModes? opMode, JobModes? jobMode, string jobCard, int operatorId, Guid? mold, DateTimeOffset time) : base(orgId, controller, time)
        {
            Connected = connected; IP = ip; OpMode = opMode; JobMode = jobMode; JobCard = jobCard; Operator = operatorId; Mold = mold;
        }

        public bool? Connected { get; }
        public string IP { get; }
        public OpModes? OpMode { get; }
        public JobModes? JobMode { get; }
        public string JobCard { get; }
        public int Operator { get; }
        public Guid? Mold { get; }
    }

    /// <summary>
    /// A bounded queue emptied in batches by one background task; Dispose writes what is left.
    /// </summary>
    internal sealed class EntryQueue : IDisposable
    {
        private readonly BlockingCollection<EntryBase> queue;
        private readonly Task worker;
        private int disposed;

        public EntryQueue(int capacity, int batchSize, Action<List<EntryBase>> write, Action<Exception, string> onError)
        {
            queue = new BlockingCollection<EntryBase>(Math.Max(1, capacity));
            worker = Task.Factory.StartNew(() => {
                foreach (var first in queue.GetConsumingEnumerable()) {
                    var batch = new List<EntryBase> { first };
                    while (batch.Count < batchSize && queue.TryTake(out var next)) batch.Add(next);
                    try {
                        write(batch);
                    } catch (Exception ex) {
                        try { onError(ex, "Writing a batch of entries failed."); } catch { }
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>False when the entry is null, the queue is full or it is closed.</summary>
        public bool Enqueue(EntryBase entry)
        {
            if (entry == null) return false;
            try {
                return queue.TryAdd(entry);
            } catch (InvalidOperationException) {
                return false;
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            queue.CompleteAdding();
            worker.Wait(TimeSpan.FromSeconds(30));
        }
    }
}
