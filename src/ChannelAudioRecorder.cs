/*
 * Mixes 16-bit 48 kHz stereo PCM from many keyed sources into one WAV file, and can convert that
 * file to MP3 when recording ends. Start opens the writer and a 20 ms timer. Add queues each
 * source's audio in its own buffer. Tick sums one 20 ms slice from every buffer, applies Gain,
 * updates the Left/Right peak meters and appends the slice to disk. Stop or Dispose closes the
 * file; gate guards the writer, buffers and timer, while diskGate keeps file writes and closing
 * from overlapping.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitec.Wpf;

internal sealed class ChannelAudioRecorder : IDisposable {
    private readonly object gate = new(), diskGate = new();
    private volatile WaveFileWriter? writer;
    private readonly Dictionary<string, BufferedWaveProvider> streams = new();
    private Timer? timer; private DateTime start; private string? path; private bool mp3;
    /// <summary>
    /// 3840 bytes is one 20 ms tick: 48000 Hz × 0.02 s = 960 frames, × 2 channels × 2 bytes. sum
    /// holds those 1920 samples as int so a mix of several sources can exceed the 16-bit range
    /// before clamping.
    /// </summary>
    private readonly byte[] temp = new byte[3840], mixed = new byte[3840];
    private readonly int[] sum = new int[960 * 2];
    /// <summary>
    /// Set to 1 while a Tick runs, so a timer callback that fires during a slow disk write returns
    /// at once instead of running alongside it.
    /// </summary>
    private int ticking;
    internal float Gain = 1f;
    /// <summary>
    /// Peak level of the last mixed slice per channel, from 0 to 1, reset to 0 by Stop.
    /// </summary>
    internal double Left, Right;
    internal bool Recording { get { lock (gate) return writer != null; } }
    internal double Seconds => (DateTime.UtcNow - start).TotalSeconds;
    internal static string Folder => TestFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Cyvitec");
    internal static string? TestFolder;
    internal event Action<string>? Error;

    internal void Start(bool useMp3) {
        lock (gate) {
            if (writer != null) return;
            Directory.CreateDirectory(Folder);
            // The millisecond timestamp plus six hex characters of a new GUID keep two recordings
            // started close together from sharing a name.
            path = Path.Combine(Folder, "cyvitec-rec-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".wav");
            writer = new WaveFileWriter(path, new(48000, 16, 2)); mp3 = useMp3; streams.Clear(); start = DateTime.UtcNow;
            timer = new Timer(_ => Tick(), null, 20, 20);
        }
    }
    internal void Add(string id, byte[] bytes, int channels) {
        lock (gate) {
            if (writer == null) return;
            if (!streams.TryGetValue(id, out var b)) {
                // At most 128 sources are mixed; audio from further new ids is dropped while
                // existing sources continue.
                if (streams.Count >= 128) return;
                streams[id] = b = new(new(48000, 16, 2)) { BufferDuration = TimeSpan.FromMilliseconds(250), DiscardOnBufferOverflow = true, ReadFully = false };
            }
            // A backlog above 120 ms is discarded so a source that delivers in bursts cannot drift
            // far behind the others.
            if (b.BufferedDuration.TotalMilliseconds > 120) b.ClearBuffer();
            if (channels == 2) b.AddSamples(bytes, 0, bytes.Length);
            else {
                var stereo = new byte[bytes.Length * 2];
                for (int i = 0; i < bytes.Length; i += 2) { stereo[i*2]=stereo[i*2+2]=bytes[i];stereo[i*2+1]=stereo[i*2+3]=bytes[i+1]; }
                b.AddSamples(stereo, 0, stereo.Length);
            }
        }
    }
    private void Tick() {
        if (Interlocked.Exchange(ref ticking, 1) != 0) return;
        try {
        lock (gate) {
            if (writer == null) return;
            try {
                Array.Clear(sum, 0, sum.Length);
                // ReadFully is off, so a source with less than 20 ms queued adds only what it has
                // and the rest of its slice stays silent.
                foreach (var b in streams.Values) { int n = b.Read(temp, 0, temp.Length); for (int i=0;i<n/2;i++) sum[i]+=BitConverter.ToInt16(temp,i*2); }
                double l=0,r=0;
                // Each sum is scaled by Gain and clamped to the short range: two sources at 20000
                // with Gain 1 give 40000, written as 32767. Even indices are left, odd are right.
                for (int i=0;i<sum.Length;i++) { short v=(short)Math.Max(short.MinValue,Math.Min(short.MaxValue,sum[i]*Gain)); mixed[i*2]=(byte)v; mixed[i*2+1]=(byte)(v>>8); if (i%2==0) l=Math.Max(l,Math.Abs((double)v)/32768.0); else r=Math.Max(r,Math.Abs((double)v)/32768.0); }
                Left=l;Right=r; var stream = writer;
                // The gate is released during the disk write so Add is not blocked by I/O. The
                // check against writer under diskGate skips the write if Stop or Dispose closed
                // the file meanwhile, and the finally re-enters the gate so the enclosing lock
                // exits balanced.
                Monitor.Exit(gate);
                try { lock(diskGate) if (stream != null && stream == writer) stream.Write(mixed,0,mixed.Length); }
                finally { Monitor.Enter(gate); }
            } catch (Exception ex) {
                // Any failure stops the timer and closes the file, then reports through Error,
                // after which Recording reads false.
                timer?.Dispose(); timer=null; var f = writer; writer=null;
                try { f?.Dispose(); } catch { }
                Error?.Invoke("Rekaman dihentikan: " + ex.Message);
            }
        }
        }
        finally { Volatile.Write(ref ticking, 0); }
    }
    internal async Task<string?> Stop() {
        string? saved; bool convert;
        lock(gate) { timer?.Dispose(); timer=null; if(writer==null)return null;
            // Closing under diskGate waits for any in-flight Tick write to finish before the file
            // is released.
            var f=writer;writer=null; lock(diskGate) { try{f.Dispose();}catch(Exception ex){Error?.Invoke("Penyimpanan rekaman: "+ex.Message);} }
            streams.Clear(); saved=path;convert=mp3;Left=Right=0;
        }
        if (!convert) return saved;
        // Encoding runs on the thread pool at 192 kbit/s. An output under 128 bytes counts as
        // failure; the partial MP3 is then deleted and the WAV path is returned instead.
        return await Task.Run(() => {
            string output = Path.ChangeExtension(saved!, ".mp3");
            try {
                using (var reader = new WaveFileReader(saved!))
                    MediaFoundationEncoder.EncodeToMp3(reader, output, 192000);
                if (new FileInfo(output).Length < 128) throw new InvalidOperationException("Hasil encoder kosong.");
                File.Delete(saved!); return output;
            } catch (Exception ex) {
                if (File.Exists(output)) File.Delete(output);
                Error?.Invoke("Encoder MP3 tidak tersedia; rekaman tetap disimpan sebagai WAV. " + ex.Message);
                return saved;
            }
        });
    }
    public void Dispose(){
        lock(gate){timer?.Dispose();timer=null;var f=writer;writer=null;lock(diskGate){f?.Dispose();}streams.Clear();}
    }
}
