using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LiveKit.Rtc;
using NAudio.Wave;

namespace Cyvitec.Wpf;

/// <summary>
/// Records the microphone in audio_record rooms to a local WAV and plays it back to the speaker
/// after a one second wait. Phases reported through ProgressDetails: "recording", "waiting",
/// "playback", and null when idle. Every Start or Cancel takes a new generation, so callbacks and
/// waits of an older run drop out.
/// </summary>
sealed class LocalRecorder : IDisposable
{
    /// <summary>
    /// Reads the recorded file for playback, reporting the levels of what it hands out and
    /// noting when the file has run out.
    /// </summary>
    private sealed class Playback : IWaveProvider
    {
        private readonly LocalRecorder owner;
        internal readonly WaveFileReader Reader;
        internal volatile bool Ended;
        internal Playback(LocalRecorder owner, string file) { this.owner = owner; Reader = new WaveFileReader(file); }
        public WaveFormat WaveFormat => Reader.WaveFormat;
        public int Read(byte[] buffer, int offset, int count)
        {
            int read = Reader.Read(buffer, offset, count - count % Reader.WaveFormat.BlockAlign);
            if (read <= 0) { Ended = true; return 0; }
            var samples = new short[read / 2];
            Buffer.BlockCopy(buffer, offset, samples, 0, read);
            owner.Meter(samples, Reader.WaveFormat.Channels);
            return read;
        }
    }

    private readonly object gate = new();
    private readonly StereoInputProcessor processor = new();
    private SharedAudioCapture capture;
    private NativeAudioProcessing processing;
    private WaveFileWriter writer;
    private int channels;
    private long limitBytes;
    private string file;
    private DateTime started;
    private double maxSeconds;
    private bool expired;
    private int generation;
    private Timer progress;
    private Playback playback;
    private TaskCompletionSource<bool> finish;
    /// <summary>
    /// The playback device: a SharedAudioOutput while playing, null otherwise.
    /// </summary>
    private IDisposable output;
    private int speaker = -1;
    private volatile float gain = 1, volume = 1;

    internal event Action<double> MicrophoneLevel;
    internal event Action<double> AudioLevel;
    internal event Action<double, double> StereoLevel;
    internal event Action<string, double, double> ProgressDetails;
    internal event Action<string> Error;
    internal event Action Finished;
    internal event Action Expired;

    internal StereoInputSettings InputProcessing { get; set; } = new();
    public bool Recording { get { lock (gate) return writer != null; } }
    public bool Playing { get { lock (gate) return output != null; } }
    public bool Waiting { get; private set; }

    internal void SetGain(float value) => gain = Math.Max(0f, value);

    internal void SetVolume(float value)
    {
        volume = Math.Max(0f, Math.Min(1f, value));
        lock (gate) if (output is SharedAudioOutput shared) shared.Volume = volume;
    }

    /// <summary>
    /// Starts a new recording of at most maxSeconds from the winmm input device (negative for the
    /// default), mono or stereo, with noise suppression and automatic gain when asked. Anything
    /// still recording, waiting or playing is cancelled first.
    /// </summary>
    internal void Start(int device, int maxSeconds, float inputGain, bool stereo, bool noise, bool agc, int outputDevice)
    {
        Cancel();
        gain = Math.Max(0f, inputGain); speaker = outputDevice;
        var path = Path.Combine(Path.GetTempPath(), "cyvitec-local-" + Guid.NewGuid().ToString("N") + ".wav");
        var opened = new Opened();
        try
        {
            opened.Processing = noise || agc ? new NativeAudioProcessing(noise, agc, false) : null;
            opened.Capture = new SharedAudioCapture(device, stereo ? 2 : 1);
            opened.Writer = new WaveFileWriter(path, opened.Capture.WaveFormat);
        }
        catch { Close(opened); Delete(path); throw; }
        int run;
        lock (gate)
        {
            run = generation;
            (capture, processing, writer) = (opened.Capture, opened.Processing, opened.Writer);
            file = path; channels = stereo ? 2 : 1;
            this.maxSeconds = Math.Max(1, maxSeconds);
            limitBytes = (long)(this.maxSeconds * capture.WaveFormat.AverageBytesPerSecond);
            expired = false; started = DateTime.UtcNow;
        }
        var source = opened.Capture;
        source.DataAvailable += (s, e) => Captured(source, e.Buffer, e.BytesRecorded);
        source.RecordingStopped += (s, e) => { if (e.Exception != null && generation == run) Error?.Invoke("Rekam lokal: " + e.Exception.Message); };
        try { source.StartRecording(); }
        catch { Cancel(); throw; }
        lock (gate) if (run == generation) progress = new Timer(_ => Tick(run), null, 100, 100);
    }

    /// <summary>
    /// Each 10 ms that SharedAudioCapture hands over goes through noise suppression and gain
    /// control, then the stereo processor and microphone gain, then the file, as in NativeVoice.
    /// The meters are raised outside the lock.
    /// </summary>
    private void Captured(SharedAudioCapture source, byte[] bytes, int count)
    {
        try
        {
            short[] samples; int layout;
            lock (gate)
            {
                if (!ReferenceEquals(source, capture) || writer == null) return;
                layout = channels;
                samples = new short[count / 2];
                if (samples.Length == 0) return;
                Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
                processing?.Process(samples, layout);
                processor.Process(samples, layout, InputProcessing, gain);
                // Nothing past the limit is written; Expired then ends the recording.
                long room = limitBytes - writer.Length;
                int keep = (int)Math.Max(0, Math.Min(samples.Length * 2L, room - room % (2 * layout)));
                if (keep > 0)
                {
                    var data = new byte[keep];
                    Buffer.BlockCopy(samples, 0, data, 0, keep);
                    writer.Write(data, 0, keep);
                }
            }
            double rms = Meter(samples, layout);
            // Voice activation takes the RMS level, 0..100 of full scale, as MicrophoneProbe does.
            MicrophoneLevel?.Invoke(Math.Min(100, rms));
        }
        catch (Exception ex)
        {
            Error?.Invoke("Rekam lokal: " + ex.Message);
        }
    }

    /// <summary>
    /// Raises the peak levels and returns the RMS level, all from NativeVoice.Levels on the
    /// 0..100 scale of NativeVoice's meter; stereo samples are interleaved.
    /// </summary>
    private double Meter(short[] samples, int channels)
    {
        var (left, right, rms) = NativeVoice.Levels(samples, channels);
        AudioLevel?.Invoke(Math.Min(100, Math.Max(left, right)));
        StereoLevel?.Invoke(Math.Min(100, left), Math.Min(100, right));
        return rms;
    }

    /// <summary>
    /// Every 100 ms: reports progress, raises Expired once the limit is reached, and ends a
    /// playback whose file has run out and whose device has drained.
    /// </summary>
    private void Tick(int run)
    {
        string phase; double elapsed, duration; bool expire = false, done = false;
        lock (gate)
        {
            if (run != generation) return;
            if (writer != null)
            {
                phase = "recording"; duration = maxSeconds;
                elapsed = Math.Min(maxSeconds, (DateTime.UtcNow - started).TotalSeconds);
                if (elapsed >= maxSeconds && !expired) expire = expired = true;
            }
            else if (playback != null && output is SharedAudioOutput shared)
            {
                phase = "playback"; duration = playback.Reader.TotalTime.TotalSeconds;
                elapsed = Math.Min(duration, playback.Reader.CurrentTime.TotalSeconds);
                done = playback.Ended && shared.PlaybackState == PlaybackState.Stopped;
            }
            else return;
        }
        if (done) { EndPlayback(run); return; }
        ProgressDetails?.Invoke(phase, elapsed, duration);
        if (expire) Expired?.Invoke();
    }

    /// <summary>
    /// Ends the recording and returns its WAV file, or null when nothing was recording. The
    /// file is kept until the next Start, Cancel or Dispose, which delete it.
    /// </summary>
    internal string Stop()
    {
        Opened old; string recorded;
        lock (gate)
        {
            if (writer == null) return null;
            progress?.Dispose(); progress = null;
            old = Detach(); recorded = file;
        }
        Close(old);
        return recorded;
    }

    /// <summary>
    /// Stops recording, waits one second, then plays the recording on the given winmm output
    /// device. The task ends when playback has finished or was cancelled.
    /// </summary>
    internal async Task StopAndPlay(int device, float level)
    {
        string recorded = Stop();
        if (recorded == null) return;
        int run; TaskCompletionSource<bool> done;
        lock (gate) { run = generation; Waiting = true; finish = done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); }
        speaker = device; SetVolume(level);
        ProgressDetails?.Invoke("waiting", 0, 1);
        await Task.Delay(1000);
        double duration;
        lock (gate)
        {
            if (run != generation || !Waiting) return;
            Waiting = false;
            try
            {
                playback = new Playback(this, recorded);
                var shared = new SharedAudioOutput(speaker) { Volume = volume };
                output = shared;
                shared.Init(playback);
                shared.Play();
                progress = new Timer(_ => Tick(run), null, 100, 100);
                duration = playback.Reader.TotalTime.TotalSeconds;
            }
            catch
            {
                StopPlayback();
                finish = null;
                throw;
            }
        }
        ProgressDetails?.Invoke("playback", 0, duration);
        await done.Task;
    }

    private void EndPlayback(int run)
    {
        TaskCompletionSource<bool> done; string played;
        lock (gate)
        {
            if (run != generation) return;
            generation++;
            StopPlayback();
            played = file; file = null;
            done = finish; finish = null;
        }
        Delete(played);
        ProgressDetails?.Invoke(null, 0, 0);
        Finished?.Invoke();
        done?.TrySetResult(true);
    }

    /// <summary>
    /// Moves playback to another winmm output device, continuing where it was; the next
    /// playback uses it too. A device that fails to open leaves playback where it was.
    /// </summary>
    internal void SwitchOutput(int device)
    {
        speaker = device;
        lock (gate)
        {
            if (playback == null || output is not SharedAudioOutput old) return;
            SharedAudioOutput next = null;
            try { next = new SharedAudioOutput(device) { Volume = volume }; next.Init(playback); }
            catch (Exception ex) { next?.Dispose(); Error?.Invoke("Speaker rekam lokal: " + ex.Message); return; }
            old.Stop(); old.Dispose();
            output = next;
            next.Play();
        }
    }

    /// <summary>
    /// Drops whatever runs: the recording is discarded, the wait and playback end without
    /// Finished. A StopAndPlay still awaiting completes.
    /// </summary>
    internal void Cancel()
    {
        TaskCompletionSource<bool> done; bool active; Opened old; string discard;
        lock (gate)
        {
            generation++;
            active = writer != null || output != null || Waiting;
            old = Detach();
            StopPlayback();
            Waiting = false;
            discard = file; file = null;
            done = finish; finish = null;
        }
        Close(old);
        Delete(discard);
        if (active) ProgressDetails?.Invoke(null, 0, 0);
        done?.TrySetResult(false);
    }

    /// <summary>What one recording opened; closed outside the lock, capture first.</summary>
    private sealed class Opened { internal SharedAudioCapture Capture; internal NativeAudioProcessing Processing; internal WaveFileWriter Writer; }

    /// <summary>
    /// Detaches the recording under the lock, so Captured writes nothing more to it.
    /// </summary>
    private Opened Detach()
    {
        var old = new Opened { Capture = capture, Processing = processing, Writer = writer };
        capture = null; processing = null; writer = null;
        return old;
    }

    /// <summary>
    /// Runs outside the lock: disposing the capture joins its thread, which may be waiting for
    /// the lock in Captured.
    /// </summary>
    private void Close(Opened old)
    {
        try { old.Capture?.Dispose(); }
        catch (Exception ex) { Error?.Invoke("Rekam lokal: " + ex.Message); }
        finally
        {
            old.Processing?.Dispose();
            try { old.Writer?.Dispose(); }
            catch (Exception ex) { Error?.Invoke("Penyimpanan rekaman lokal: " + ex.Message); }
        }
    }

    private void StopPlayback()
    {
        progress?.Dispose(); progress = null;
        var player = output; output = null;
        var reader = playback; playback = null;
        try { player?.Dispose(); }
        finally { reader?.Reader.Dispose(); }
    }

    private static void Delete(string path)
    {
        if (path == null) return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Dispose() => Cancel();
}
