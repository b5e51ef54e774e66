// Stand-in for the cloud storage service, which can't be had: each "uploaded" batch of entries
// is written as one JSON file into a local folder named by the account, beside the program.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace iChen.Persistence.Cloud
{
    public class CloudStore : IDisposable
    {
        private const int Uploaded = 200;
        private const int Failed = 500;

        public event Action<string> OnDebug;
        public event Action<string> OnLog;
        public event Action<Exception, string> OnError;
        public event Action<int, ICollection<EntryBase>, string> OnUploadSuccess;
        public event Action<int, ICollection<EntryBase>, string> OnUploadError;

        private readonly string folder;
        private readonly string signature;
        private readonly EntryQueue queue;
        private int batches;

        /// <summary>The signature is kept but not checked: there is no service to check it.</summary>
        public CloudStore(string account, string signature, int capacity)
        {
            var name = new string((account ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name.Length > 0 ? name : "_");
            this.signature = signature;
            queue = new EntryQueue(capacity, 1000, Upload, (ex, msg) => OnError?.Invoke(ex, msg));
        }

        public bool Enqueue(EntryBase entry)
        {
            if (queue.Enqueue(entry)) return true;
            OnLog?.Invoke($"Cloud store queue full or closed; {entry?.GetType().Name} entry dropped.");
            return false;
        }

        /// <summary>Uploads what is queued, then stops.</summary>
        public void Dispose() => queue.Dispose();

        private void Upload(List<EntryBase> batch)
        {
            var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Interlocked.Increment(ref batches)}.json");
            OnDebug?.Invoke($"Uploading {batch.Count} entries to [{file}].");
            try {
                Directory.CreateDirectory(folder);
                File.WriteAllText(file, JsonConvert.SerializeObject(batch.Select(e => new { Type = e.GetType().Name, Entry = e }), Formatting.Indented));
            } catch (Exception ex) {
                OnUploadError?.Invoke(Failed, batch, $"Upload of {batch.Count} entries to [{file}] failed: {ex.Message}");
                return;
            }
            OnUploadSuccess?.Invoke(Uploaded, batch, $"{batch.Count} entries uploaded to [{file}].");
        }
    }
}
