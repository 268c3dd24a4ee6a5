using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Oblerio
{
    /// <summary>One thing that happened, shipped in batches.</summary>
    public sealed record TelemetryEvent(string Kind, string Name, long? Ms = null, int? Words = null, string? Detail = null);

    /// <summary>
    /// Usage timings and crash reports for the people not in the room: queued on disk so a crash right
    /// after it still ships, and shipped in a batch. Private mode
    /// stops recording and empties the queue at the next ship.
    /// </summary>
    public static class Telemetry
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly object FileLock = new();
        /// <summary>
        /// Only the newest 200 events are kept on disk.
        /// </summary>
        private const int MaxQueued = 200;
        /// <summary>
        /// Details are cut to 8000 characters, and a recorded crash file is cut the same way.
        /// </summary>
        private const int MaxDetail = 8000;
        /// <summary>
        /// Events that Add dropped from the front since Flush read the queue.
        /// </summary>
        private static int trimmed;

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        private static string QueuePath => Path.Combine(AppSettings.Folder, "telemetry.json");
        private static string CrashPath => Path.Combine(AppSettings.Folder, "crash.txt");
        public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0";
        private static bool PrivateMode => (Application.Current as App)?.Settings.PrivateMode == true;

        public static void Timing(string name, long ms, int words) => Add(new TelemetryEvent("timing", name, ms, words));

        // writes the crash for the next launch to ship; best effort, nothing reacts to its own death
        public static void RecordFatal(Exception e)
        {
            if (e == null) return;
            try
            {
                Directory.CreateDirectory(AppSettings.Folder);
                // The type name goes on the first line so the next launch can split it from the
                // stack text.
                File.WriteAllText(CrashPath, e.GetType().FullName + "\n" + Truncate(e.ToString()));
            }
            catch
            {
            }
        }

        /// <summary>Queues a caught exception as a crash event, unwrapping an aggregate to its first inner one.</summary>
        public static void RecordNonFatal(Exception e)
        {
            if (e == null) return;
            var actual = e is AggregateException && e.InnerException != null ? e.InnerException : e;
            Add(new TelemetryEvent("crash", actual.GetType().FullName ?? "Exception", null, null, Truncate(actual.ToString())));
        }

        /// <summary>
        /// Ships the last launch's crash as an event. Naming it is the whole point — a bare "crash" row
        /// points at the same bug forever.
        /// </summary>
        public static void QueuePendingCrash()
        {
            try
            {
                if (!File.Exists(CrashPath)) return;
                // The file is deleted right after reading, so a crash that repeats while it is
                // being queued is not queued twice.
                var raw = File.ReadAllText(CrashPath); File.Delete(CrashPath);
                var newline = raw.IndexOf('\n');
                // With no newline, or a newline at the very start, the event is named "Crash" and
                // the whole text becomes the detail.
                var type = newline > 0 ? raw.Substring(0, newline) : "Crash";
                var nameAndStack = newline > 0 ? raw[(newline + 1)..] : raw;
                Add(new TelemetryEvent("crash", type.Length > 120 ? type[..120] : type, null, null, Truncate(nameAndStack)));
            }
            catch
            {
            }
        }

        public static void Clear()
        {
            lock (FileLock)
            {
                try { if (File.Exists(QueuePath)) File.Delete(QueuePath); } catch { }
            }
        }

        /// <summary>Ships queued events and clears them only once accepted — an offline launch keeps them.</summary>
        public static async Task Flush()
        {
            // Private mode drops everything already queued instead of sending it.
            if (PrivateMode) { Clear(); return; }
            // A zero wait means a second caller returns at once rather than queueing behind the
            // first.
            if (!await Gate.WaitAsync(0)) return; // one shipper at a time
            try
            {
                List<TelemetryEvent> queue;
                lock (FileLock) { trimmed = 0; queue = Load(); }
                // Up to 50 events go per call; the rest wait for later flushes.
                var batch = queue.Take(50).ToList();
                if (batch.Count == 0) return;
                await Api.SendTelemetry(new { platform = "windows", version = Version, events = batch });
                // The file is read again under the lock because Add may have appended while the
                // send was running, so only the sent events it did not already trim are skipped.
                lock (FileLock) Save(Load().Skip(Math.Max(0, batch.Count - trimmed)).ToList());
            }
            catch
            {
            }
            finally
            {
                Gate.Release();
            }
        }

        private static void Add(TelemetryEvent e)
        {
            if (PrivateMode) return;
            lock (FileLock)
            {
                try
                {
                    var queue = Load(); queue.Add(e);
                    Save(queue.TakeLast(MaxQueued).ToList()); // when the sink is down forever, the newest is what matters
                    trimmed += Math.Max(0, queue.Count - MaxQueued);
                }
                catch
                {
                }
            }
        }

        private static List<TelemetryEvent> Load()
        {
            try
            {
                // A corrupt or unreadable file counts as an empty queue, which the next save then
                // overwrites.
                if (File.Exists(QueuePath)) return JsonSerializer.Deserialize<List<TelemetryEvent>>(File.ReadAllText(QueuePath), Json) ?? new List<TelemetryEvent>();
            }
            catch
            {
            }
            return new List<TelemetryEvent>();
        }

        private static void Save(List<TelemetryEvent> queue)
        {
            Directory.CreateDirectory(AppSettings.Folder);
            // An empty queue deletes the file rather than writing an empty array.
            if (queue.Count == 0) { if (File.Exists(QueuePath)) File.Delete(QueuePath); return; }
            File.WriteAllText(QueuePath, JsonSerializer.Serialize(queue, Json));
        }

        private static string Truncate(string text) => text.Length <= MaxDetail ? text : text[..MaxDetail];
    }
}
