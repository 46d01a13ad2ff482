/*
 * Appends JSON diagnostic events to a size-capped log under the local application data folder
 * without making callers wait on disk writes. Write stamps each event and queues it under a shared
 * lock. It starts a drain task only when none is running. The drain task takes whole batches and
 * writes them one JSON object per line until the queue is empty. Endpoint builds a device snapshot
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

internal static class AudioDiagnostics
{
    private static readonly object gate = new();
    private static readonly Queue<JObject> pending = new();
    private static readonly string version = typeof(AudioDiagnostics).Assembly.GetName().Version.ToString();
    /// <summary>
    /// True while a drain task owns the queue; it is read and written only under gate, so at most
    /// one Drain loop runs at a time.
    /// </summary>
    private static bool writing;

    internal static void Write(string stage, JObject values)
    {
        // The caller's object is modified in place and queued as is, so the caller should not
        // change it after this call.
        values["event"] = stage;
        values["utc"] = DateTime.UtcNow.ToString("o");
        values["version"] = version;
        lock (gate)
        {
            // At 128 queued events the oldest is dropped first, so a slow disk loses old events
            // instead of growing memory.
            if (pending.Count >= 128) pending.Dequeue();
            pending.Enqueue(values);
            if (writing) return;
            writing = true;
        }
        // Disk I/O happens on one background thread with a bounded queue, so
        // evidence collection cannot block connect, capture, decode or PCM delivery.
        Task.Run(Drain);
    }

    private static void Drain()
    {
        while (true)
        {
            JObject[] batch;
            lock (gate)
            {
                // Clearing writing in the same lock that saw the queue empty means a concurrent
                // Write either had its event taken here or starts a new drain.
                if (pending.Count == 0) { writing = false; break; }
                batch = pending.ToArray();
                pending.Clear();
            }
            // Any exception discards the current batch, and draining continues with whatever was
            // queued since.
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CyvitecWpfComparison", "Diagnostics");
                Directory.CreateDirectory(directory);
                string file = Path.Combine(directory, "audio.jsonl");
                // Past 2 MB the log is renamed to a single .previous file, replacing the older
                // one, so at most two log files exist.
                if (File.Exists(file) && new FileInfo(file).Length > 2 * 1024 * 1024)
                {
                    string previous = file + ".previous";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(file, previous);
                }
                var lines = new StringBuilder();
                foreach (var row in batch) lines.AppendLine(row.ToString(Newtonsoft.Json.Formatting.None));
                File.AppendAllText(file, lines.ToString());
            }
            catch (Exception) { }
        }
    }

    internal static JObject Endpoint(MMDevice device)
    {
        var result = new JObject();
        try
        {
            result["device"] = device.FriendlyName;
            result["engineFormat"] = device.AudioClient.MixFormat.ToString();
            result["masterVolume"] = device.AudioEndpointVolume.MasterVolumeLevelScalar;
            result["muted"] = device.AudioEndpointVolume.Mute;
        }
        catch (Exception exception) { result["snapshotError"] = exception.Message; }
        return result;
    }
}
