/*
 * Tests and runtime pieces of the native LiveKit audio path live here. CheckTxStereo publishes
 * synthetic 440/880 Hz frames through the production microphone path and measures whether a
 * second, auto-subscribing room receives independent stereo. CheckMicrophonePublications drives
 * publish, reset and recovery of the microphone publication against a real server. PlayoutTick
 * runs on a timer, prunes receivers of departed participants and retunes its own interval.
 * Receiver buffers decoded remote PCM for a shared output and maps the output's play position back
 * onto queued peak levels. JitterCapture feeds irregular synthetic capture chunks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LiveKit.Proto;
using LiveKit.Rtc;
using LiveKit.Rtc.Internal;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

/// <summary>Native LiveKit audio: one muted microphone track and one independent stream per remote participant.</summary>
public sealed partial class NativeVoice : IDisposable
{
    static async Task CheckTxStereo(string url, int channels)
    {
        // Stress mode is on only when the variable is exactly "1"; it adds the pinning hook,
        // forced compacting collections and two CPU-load threads.
        var stress = Environment.GetEnvironmentVariable("CYVITEC_WPF_AUDIO_STRESS") == "1";
        // The whole probe runs as one task so the caller can abandon it after 35 seconds and still
        // report through the progress file.
        var probe = Task.Run(async () =>
        {
            var voice = new NativeVoice();
            var observer = new Room();
            // Continuations run asynchronously, so awaiting this result does not resume inline on
            // the SDK's event callback.
            var subscribed = new TaskCompletionSource<RemoteTrack>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the first subscribed audio track is kept; TrySetResult ignores later ones.
            observer.TrackSubscribed += (_, e) => { if (e.Track.Kind == TrackKind.KindAudio) subscribed.TrySetResult(e.Track); };
            AudioStream stream = null; using var stop = new CancellationTokenSource(); Task reader = null;
            int frames = 0, independent = 0, pinnedFrames = 0, compactions = 0;
            bool audioPoolThread = false;
            long difference = 0, energy = 0;
            double left440 = 0, left880 = 0, right440 = 0, right880 = 0;
            short[] expected = null; using var loadStop = new CancellationTokenSource();
            var busyThreads = new List<Thread>();
            // The hook property is static and non-public, so it is reached by reflection and must
            // be reset to null in the finally block.
            var boundary = typeof(FfiClient).GetProperty("BeforeNativeRequestForTests", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (stress)
            {
                boundary.SetValue(null, new Action<FfiRequest>(request => {
                    // Force repeated compacting collections until native copying begins.
                    if (request.CaptureAudioFrame == null) return;
                    // Every fifth capture request forces a blocking compacting collection; over
                    // 150 frames, pinnedFrames reaches 0, 5, …, 145 here, giving the 30
                    // compactions the pass check requires.
                    if (pinnedFrames % 5 == 0) { GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true); compactions++; }
                    // Verify the existing PCM was pinned before the request
                    // and still contains its authored pattern while native copying.
                    var held = System.Runtime.InteropServices.GCHandle.Alloc(expected, System.Runtime.InteropServices.GCHandleType.Pinned);
                    try
                    {
                        // The address of the last authored frame must equal the pointer handed to
                        // native code, or the buffer moved.
                        if (held.AddrOfPinnedObject().ToInt64() != request.CaptureAudioFrame.Buffer.DataPtr)
                            throw new Exception("PCM moved before native request");
                        var copy = new short[expected.Length];
                        Marshal.Copy(held.AddrOfPinnedObject(), copy, 0, copy.Length);
                        if (!copy.SequenceEqual(expected)) throw new Exception("Native PCM changed during compacting GC");
                        pinnedFrames++;
                    }
                    finally { held.Free(); }
                }));
            }
            try
            {
                WriteProgress($"connect receiver");
                await observer.ConnectAsync(url, Environment.GetEnvironmentVariable("CYVITEC_WPF_TEST_PEER_TOKEN")!, new RoomOptions { AutoSubscribe = true });
                WriteProgress($"connect sender");
                voice.room = new Room();
                await voice.room.ConnectAsync(
                    url,
                    Environment.GetEnvironmentVariable("CYVITEC_WPF_TEST_TOKEN")!,
                    new RoomOptions { AutoSubscribe = false });
                // Stereo is requested only for the two-channel run; bitrate, DTX and RED settings
                // travel in the same grant object.
                voice.Grant = new JObject { ["audioStereo"] = channels == 2, ["audioBitrateKbps"] = 64, ["audioDtx"] = true, ["audioRed"] = true };
                voice.source = new AudioSource(48_000, channels, 200);
                voice.track = voice.source.CreateTrack("microphone");
                // The track is published muted and unmuted only after PublishMicrophone returns.
                voice.track.Mute();
                WriteProgress($"publish production microphone");
                await voice.PublishMicrophone();
                voice.track.Unmute();
                // Gives the observer ten seconds to subscribe before the probe fails.
                if (await Task.WhenAny(subscribed.Task, Task.Delay(10000)) != subscribed.Task) throw new Exception("Stereo track subscription timed out");
                WriteProgress($"subscribe stream");
                var remote = await subscribed.Task;
                // Two channels are always requested, so a mono source must arrive with identical
                // left and right samples, which the pass check tests as independent == 0.
                stream = ReceiveStream(remote, 2);
                reader = Task.Run(async () =>
                {
                    try { await foreach (var evt in stream.WithCancellation(stop.Token))
                    {
                        var pcm = evt.Frame.Data.ToArray();
                        long d = 0, energyNow = 0;
                        // Samples are interleaved L,R pairs; d sums |L−R| and energyNow sums
                        // |L|+|R| over the frame.
                        for (int n = 0; n + 1 < pcm.Length; n += 2)
                        {
                            d += Math.Abs(pcm[n] - pcm[n + 1]);
                            energyNow += Math.Abs(pcm[n]) + Math.Abs(pcm[n + 1]);
                        }
                        // Quiet frames (energy at most 10000) are skipped entirely, so silence and
                        // DTX gaps never count as received frames.
                        if (energyNow <= 10000) continue;
                        Interlocked.Increment(ref frames);
                        Interlocked.Add(ref difference, d); Interlocked.Add(ref energy, energyNow);
                        // A frame counts as independent when the channel difference exceeds a
                        // tenth of its energy, e.g. energy 4,000,000 needs d above 400,000.
                        if (d > energyNow / 10) Interlocked.Increment(ref independent);
                        // The first 20 loud frames are left out of the tone measurement.
                        if (frames > 20) { left440 += TonePower(pcm, 0, 440); left880 += TonePower(pcm, 0, 880); right440 += TonePower(pcm, 1, 440); right880 += TonePower(pcm, 1, 880); }
                    } }
                    catch (OperationCanceledException) { }
                });
                WriteProgress($"capture independent L440 R880");
                if (stress)
                {
                    for (int n = 0; n < 2; n++)
                    {
                        // Two background threads keep cores busy, each spinning through 9,999 sine
                        // calls and sleeping 1 ms, until loadStop is cancelled.
                        var thread = new Thread(() => {
                            double value = 1;
                            while (!loadStop.IsCancellationRequested) {
                                for (int i = 1; i < 10000; i++) value = Math.Sin(value + i);
                                Thread.Sleep(1);
                            }
                            GC.KeepAlive(value);
                        }) { IsBackground = true, Name = "Audio regression CPU load" };
                        busyThreads.Add(thread); thread.Start();
                    }
                }
                // Records whether the capture loop ran on a thread-pool thread; the test passes
                // only if it did not.
                await AudioScheduling.Run(() =>
                {
                    audioPoolThread = Thread.CurrentThread.IsThreadPoolThread;
                    // 150 frames of 960 samples at 48 kHz are 20 ms each, three seconds of audio
                    // in total.
                    for (int f = 0; f < 150; f++)
                    {
                        var pcm = new short[960 * channels];
                        for (int i = 0; i < 960; i++)
                        {
                            // The sample index f*960+i continues across frames, so each tone's
                            // phase stays continuous at frame boundaries.
                            pcm[i * channels] = (short)(Math.Sin(2 * Math.PI * 440 * (f * 960 + i) / 48_000) * 8000);
                            if (channels == 2) pcm[i * 2 + 1] = (short)(Math.Sin(2 * Math.PI * 880 * (f * 960 + i) / 48_000) * 6000);
                        }
                        // expected is assigned before the capture call so the stress hook compares
                        // against this exact array.
                        expected = pcm;
                        voice.source.CaptureFrameRealtime(new AudioFrame(pcm, 48_000, channels, 960), stop.Token);
                        // Sleeping 20 ms paces the frames at real time.
                        Thread.Sleep(20);
                    }
                });
                // Half a second of drain lets the last frames arrive before the reader is
                // cancelled.
                await Task.Delay(500); stop.Cancel(); if (reader != null) await reader;
                // Tone separation is checked only for stereo: left must carry more than three
                // times as much 440 Hz power as 880 Hz, and right the reverse.
                bool tonesPreserved = channels == 1 || (left440 > left880 * 3 && right880 > right440 * 3);
                // Ratios divide by at least 1 and the energy ratio falls back to 0, so an empty
                // run still yields a finite report.
                var result = new JObject { ["passed"] = frames > 20 && tonesPreserved && !audioPoolThread && (!stress || (pinnedFrames == 150 && compactions == 30)) && (channels == 2 ? independent > 20 : independent == 0), ["sourceChannels"] = channels, ["receivedFrames"] = frames, ["independentStereoFrames"] = independent, ["left440To880PowerRatio"] = left440 / Math.Max(1, left880), ["right880To440PowerRatio"] = right880 / Math.Max(1, right440), ["tonesPreserved"] = tonesPreserved, ["differenceEnergyRatio"] = energy == 0 ? 0.0 : (double)difference / energy, ["productionPublishPath"] = true, ["audioThreadIsThreadPool"] = audioPoolThread, ["pinnedPcmFramesChecked"] = pinnedFrames, ["forcedCompactingGcCount"] = compactions, ["cpuLoadWorkers"] = busyThreads.Count, ["hardwareUsed"] = false };
                File.WriteAllText("stereo-tx-validation.json", result.ToString());
                WriteProgress($"result written");
                if (!(bool)result["passed"]) throw new Exception("WPF TX lost independent stereo channels");
            }
            finally
            {
                // Clearing the hook keeps later native requests free of the test callback.
                if (stress) boundary.SetValue(null, null);
                loadStop.Cancel(); foreach (var thread in busyThreads) thread.Join(1000);
                // The reader gets at most one second to finish after the stream is disposed.
                WriteProgress($"cleanup"); stop.Cancel(); stream?.Dispose(); if (reader != null) await Task.WhenAny(reader, Task.Delay(1000));
                await voice.Disconnect(); await observer.DisconnectAsync(); voice.Dispose(); observer.Dispose();
            }
        });
        // The 35-second cap covers connect, publish, subscribe and three seconds of audio.
        if (await Task.WhenAny(probe, Task.Delay(35000)) != probe) throw new Exception("Stereo TX probe exceeded 35 seconds; see stereo-tx-progress.txt");
        await probe;
    }

    static async Task CheckMicrophonePublications(string server)
    {
        using var api = new PlatformApi(); using var voice = new NativeVoice();
        Room observer = new();
        try
        {
            await api.Login(server, "comparison", "local-test-only", false);
            // Sender and observer grants both name the room wpf-audio-public, with different
            // identities.
            voice.Grant = await api.Call("/v1/test/audio-grant?room=wpf-audio-public&identity=public-sender");
            var watcher = await api.Call("/v1/test/audio-grant?room=wpf-audio-public&identity=audio-receiver");
            voice.room = new();
            try
            {
            await observer.ConnectAsync((string)watcher["url"]!, (string)watcher["token"]!, new() { AutoSubscribe = false });
            await voice.room.ConnectAsync((string)voice.Grant["url"]!, (string)voice.Grant["token"]!, new() { AutoSubscribe = false });
            // StartTransmit(false) with this device index must publish a track yet leave input and
            // captureTask null.
            voice.InputDevice = int.MaxValue;
            await voice.StartTransmit(false);
            await VerifyRemote(1);
            if (voice.input != null || voice.captureTask != null || voice.track == null)
                throw new("Idle preparation opened the microphone");
            await voice.ResetMicrophone();
            await VerifyRemote(0);
            voice.InputDevice = -1;
            var cycles = new JArray();
            // Five publish/reset cycles each require a retained, locally known SID after
            // publishing and no track, source, SID or local publication after reset.
            for (int cycle = 0; cycle < 5; cycle++)
            {
                voice.source = new(48_000, 1, 100); voice.track = voice.source.CreateTrack("microphone"); voice.track.Mute();
                await voice.PublishMicrophone(); await VerifyRemote(1);
                if (string.IsNullOrEmpty(voice.microphonePublicationSid) ||
                    !voice.room.LocalParticipant.TrackPublications.ContainsKey(voice.microphonePublicationSid))
                    throw new("Published SID not retained");
                var sid = voice.microphonePublicationSid;
                await voice.ResetMicrophone(); await VerifyRemote(0);
                if (voice.track != null || voice.source != null || voice.microphonePublicationSid != null ||
                    voice.room.LocalParticipant.TrackPublications.Count != 0)
                    throw new("Microphone cleanup retained resources");
                cycles.Add(new JObject { ["cycle"] = cycle + 1, ["sid"] = sid, ["remotePublicationsAfterCleanup"] = RemoteMicrophoneCount() });
            }
            // Transmission from here on uses the synthetic JitterCapture instead of a device.
            voice.captureFactoryForTests = (_, _) => new JitterCapture();
            await voice.StartTransmit(true);
            await VerifyRemote(1);
            var lostSid = voice.microphonePublicationSid!;
            // Backdates the publication time five seconds before each verification below.
            voice.microphonePublishedAt = DateTime.UtcNow.AddSeconds(-5);
            // An "unknown" server state must keep the same SID and leave transmission running.
            await voice.VerifyMicrophone(new JObject { ["sid"] = lostSid, ["state"] = "unknown" }, lostSid);
            if (voice.microphonePublicationSid != lostSid || !voice.Transmitting) throw new("Unknown server state interrupted TX");
            // Unpublishing directly simulates the server losing the publication; the following
            // "missing" response must republish under a new SID.
            await voice.room.LocalParticipant.UnpublishTrackAsync(lostSid);
            await VerifyRemote(0);
            await voice.VerifyMicrophone(new JObject { ["sid"] = lostSid, ["state"] = "missing" }, lostSid);
            await VerifyRemote(1);
            if (!voice.Transmitting || voice.microphonePublicationSid == lostSid) throw new("Missing microphone publication was not recovered");
            var recoveredSid = voice.microphonePublicationSid;
            // A repeated "missing" answer about the old SID must not replace the recovered
            // publication.
            await voice.VerifyMicrophone(new JObject { ["sid"] = lostSid, ["state"] = "missing" }, lostSid);
            if (voice.microphonePublicationSid != recoveredSid) throw new("Stale response replaced recovered microphone");
            voice.StopTransmit();
            voice.microphonePublishedAt = DateTime.UtcNow.AddSeconds(-5);
            // After StopTransmit, a "missing" report must not start transmission again.
            await voice.VerifyMicrophone(new JObject { ["sid"] = recoveredSid, ["state"] = "missing" }, recoveredSid);
            if (voice.Transmitting) throw new("Publication recovery resurrected stopped PTT");
            File.WriteAllText("microphone-publication-validation.json", new JObject {
                ["passed"] = true, ["realLocalLiveKit"] = true, ["idlePreparationDoesNotOpenDevice"] = true, ["cycles"] = cycles,
                ["missingPublicationRecovered"] = true, ["unknownStateKeepsTx"] = true, ["staleResponseIgnored"] = true,
                ["stoppedPttNotResurrected"] = true, ["microphoneHardwareUsed"] = false, ["productionMutations"] = false }.ToString());
            async Task VerifyRemote(int expected)
            {
                // Polls every 100 ms for up to five seconds until the observer sees the expected
                // number of audio publications.
                var started = DateTime.UtcNow;
                while (RemoteMicrophoneCount() != expected && DateTime.UtcNow - started < TimeSpan.FromSeconds(5)) await Task.Delay(100);
                if (RemoteMicrophoneCount() != expected) throw new($"Remote microphone publication count {RemoteMicrophoneCount()} != {expected}");
            }
            // Counts 0 until public-sender has joined the observer's view of the room.
            int RemoteMicrophoneCount() => observer.RemoteParticipants.TryGetValue("public-sender", out var sender) ? sender.TrackPublications.Values.Count(p => p.Kind == TrackKind.KindAudio) : 0;
            }
            finally
            {
                await voice.Disconnect();
                await observer.DisconnectAsync();
            }
        }
        finally
        {
            observer.Dispose();
        }
    }

    void PlayoutTick(object _)
    {
        // The native buffered source is sampled independently of WPF dispatcher priority.
        if (Interlocked.Exchange(ref playoutTick, 1) != 0) return;
        try
        {
            // Ticks do no work while disconnected or fully idle, though the finally block still
            // retunes the interval.
            if (!Connected || (receivers.IsEmpty && !transmitting && emittedSpeakerId == null))
                return;
            lock (playoutSessionLock)
            {
                // A null room yields an empty identity set, which stops every receiver and drops
                // every playout session.
                var ids = room?.RemoteParticipants.Values.Select(p => p.Identity) ?? Enumerable.Empty<string>();
                var ownerIds = new HashSet<string>(ids);
                // Receivers are keyed by publication sid, so they are matched by their identity.
                foreach (var sid in receivers.Where(r => !ownerIds.Contains(r.Value.Identity)).Select(r => r.Key).ToArray()) StopReceiver(sid);
                foreach (var id in playoutSessions.Keys.Where(id => !ownerIds.Contains(id)).ToArray())
                    playoutSessions.Remove(id);
            }
            UpdateSpeaker(); EmitPlaybackLevels();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { /* Disconnect can invalidate a playout collection. */ }
        finally
        {
            // The poll interval is recomputed from whether receivers, transmission or a current
            // speaker exist, and the timer is changed only when it differs.
            var wanted = PlayoutPollMilliseconds(!receivers.IsEmpty, transmitting, emittedSpeakerId != null);
            if (wanted != playoutInterval)
            {
                playoutInterval = wanted;
                try { playoutTimer.Change(wanted, wanted); }
                catch (ObjectDisposedException) { }
            }
            // The guard is released last, after the timer has been retuned.
            Interlocked.Exchange(ref playoutTick, 0);
        }
    }

    internal static async Task CaptureTestTone(AudioSource source, int frequency)
    {
        // 25 frames of 20 ms give half a second of stereo: the given frequency on the left at
        // amplitude 8000, 300 Hz higher on the right at 5000.
        for (int frame = 0; frame < 25; frame++)
        {
            var pcm = new short[1920];
            for (int i = 0; i < 960; i++)
            {
                pcm[i * 2] = (short)(Math.Sin(2 * Math.PI * frequency * (frame * 960 + i) / 48_000) * 8000);
                pcm[i * 2 + 1] = (short)(Math.Sin(2 * Math.PI * (frequency + 300) * (frame * 960 + i) / 48_000) * 5000);
            }
            await source.CaptureFrameAsync(new AudioFrame(pcm, 48_000, 2, 960));
            await Task.Delay(20);
        }
        // The extra 150 ms lets the last frames leave the source before the caller continues.
        await Task.Delay(150);
    }

    internal static async Task PublishTestTrack(Room target, LocalAudioTrack track)
    {
        // The test track is published muted, with DTX and RED off and a 72,000 bps ceiling.
        track.Mute();
        await target.LocalParticipant.PublishTrackAsync(track, new LiveKit.Rtc.TrackPublishOptions
        {
            Source = LiveKit.Proto.TrackSource.SourceMicrophone,
            Dtx = false,
            Red = false,
            AudioEncoding = new LiveKit.Rtc.AudioEncodingOptions { MaxBitrate = 72_000 }
        });
    }

    internal static void WriteProgress(string message)
    {
        // Each line starts with an ISO 8601 UTC timestamp; this is the file the TX probe's timeout
        // message points to.
        File.AppendAllText("stereo-tx-progress.txt", DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
    }

    /// <summary>
    /// Correlates one channel of interleaved stereo at 48 kHz with a single frequency and returns
    /// the squared magnitude, one DFT bin; a 1920-sample buffer covers 960 samples per channel.
    /// </summary>
    internal static double TonePower(short[] pcm, int channel, double frequency)
    {
        double real = 0, imaginary = 0;
        for (int n = 0; n < pcm.Length / 2; n++)
        {
            double phase = 2 * Math.PI * frequency * n / 48_000;
            real += pcm[n * 2 + channel] * Math.Cos(phase);
            imaginary += pcm[n * 2 + channel] * Math.Sin(phase);
        }
        return real * real + imaginary * imaginary;
    }

    /// <summary>
    /// Per-publication playback state: an AudioStream of decoded frames, a 500 ms jitter buffer, a
    /// shared output, and a queue of peak levels keyed to byte ranges in one running byte timeline.
    /// </summary>
    sealed class Receiver : IDisposable
    {
        public LiveKit.Proto.TrackSource Source;
        public readonly AudioStream Stream;
        public readonly BufferedWaveProvider Buffer;
        public SharedAudioOutput Output; public volatile bool Allowed; public Task Task;
        internal string Identity;
        internal long BytesProvided;
        private bool audible;
        /// <summary>
        /// Each entry holds a start byte, an end byte, a left peak and a right peak.
        /// </summary>
        private readonly Queue<Tuple<long,long,double,double>> levels = new();
        private long positionBase;
        internal long lastPosition;
        internal Func<long> positionForTests;
        public readonly CancellationTokenSource Cancellation = new();
        internal readonly object Sync = new();
        /// <summary>
        /// Builds only the buffer, with no stream or output, so Position falls back to
        /// BytesProvided.
        /// </summary>
        internal Receiver(WaveFormat format) => Buffer = new(format) { BufferDuration = TimeSpan.FromMilliseconds(500), DiscardOnBufferOverflow = true };
        public Receiver(RemoteTrack track, int device, int channels, bool playback = true)
        {
            Stream = new(track, 48_000u, (uint)channels);
            Buffer = new(ReceiveFormat(channels)) { BufferDuration = TimeSpan.FromMilliseconds(500), DiscardOnBufferOverflow = true };
            // If the output fails to start, both output and stream are disposed before the
            // exception is rethrown.
            if (playback) try { Output = new(device, 160); Output.Init(new TrackedWaveProvider(this)); Output.Play(); } catch { Output?.Dispose(); Stream.Dispose(); throw; }
        }
        /// <summary>
        /// Cancellation comes first so any read loop watching it stops before the stream goes away.
        /// </summary>
        public void Dispose() { Cancellation.Cancel(); Stream?.Dispose(); Output?.Stop(); Output?.Dispose(); }

        internal double Enqueue(ReadOnlySpan<short> samples, byte[] bytes)
        {
            lock (Sync)
            {
                // BytesProvided plus BufferedBytes is the global byte offset where these new bytes
                // begin.
                var start = BytesProvided + Buffer.BufferedBytes;
                double peak = 0, rightPeak = 0;
                int channels = Buffer.WaveFormat.Channels;
                for (int n = 0; n < samples.Length; n++)
                {
                    var value = Math.Abs((double)samples[n]) / 32768;
                    // For stereo, even indices feed the left peak and odd ones the right; mono
                    // feeds both.
                    if (channels == 1 || n % 2 == 0) peak = Math.Max(peak, value);
                    if (channels == 1 || n % 2 == 1) rightPeak = Math.Max(rightPeak, value);
                }
                // Accepted bytes are measured before AddSamples, because overflow is discarded
                // silently; at 48 kHz 16-bit stereo the 500 ms buffer holds 96,000 bytes, so with
                // 95,000 buffered a 3,840-byte frame yields 1,000.
                var acceptedGlobal = Math.Min(bytes.Length, Math.Max(0, Buffer.BufferLength - Buffer.BufferedBytes));
                Buffer.AddSamples(bytes, 0, bytes.Length);
                if (acceptedGlobal > 0)
                {
                    // Audible latches when either peak exceeds 1/4096 of full scale, roughly −72
                    // dBFS, and stays set until TakeAudible or Clear.
                    audible |= Math.Max(peak, rightPeak) > 1 / 4096.0;
                    levels.Enqueue(Tuple.Create(start, start + acceptedGlobal, peak, rightPeak));
                }
                while (levels.Count > 512) levels.Dequeue();
                // The peak is returned even when the buffer accepted nothing.
                return Math.Max(peak, rightPeak);
            }
        }
        internal void Clear()
        {
            lock (Sync) { Buffer.ClearBuffer(); levels.Clear(); audible = false; }
        }
        /// <summary>
        /// Reads and resets the audible latch in one locked step.
        /// </summary>
        internal bool TakeAudible() { lock (Sync) { var result = audible; audible = false; return result; } }
        internal void BindOutput(SharedAudioOutput next)
        {
            lock (Sync)
            {
                if (ReferenceEquals(Output, next)) return;
                var position = next.GetPosition();
                // Rebasing makes Position continue from BytesProvided on the new output: with
                // BytesProvided 10,000 and a new output at 400, positionBase is 9,600, and a later
                // raw 900 reads as 10,500.
                positionBase = BytesProvided - position; lastPosition = position; Output = next;
                while (levels.Count > 0 && levels.Peek().Item2 <= BytesProvided) levels.Dequeue();
            }
        }
        private long Position()
        {
            // Output is captured once and the raw position read outside the lock; the result is
            // used only if Output is still that same object.
            var output = Output; long raw;
            try
            {
                if (positionForTests != null) raw = positionForTests();
                else if (output == null) return Interlocked.Read(ref BytesProvided);
                else raw = output.GetPosition();
            }
            catch { return Interlocked.Read(ref BytesProvided); }
            lock (Sync)
            {
                if (!ReferenceEquals(output, Output)) return BytesProvided;
                // lastPosition never goes backwards and ignores negative raw values, so a stale
                // report cannot rewind the timeline.
                lastPosition = Math.Max(lastPosition, Math.Max(0, raw));
                return positionBase + lastPosition;
            }
        }
        internal double QueuedMilliseconds()
        {
            // Shared-event pluggable providers can briefly report stale
            // positions during fan-in. Saturate at zero rather than emitting
            // negative/infinite latency bursts into validation metrics.
            var position = Position();
            // Queued time is bytes written but not yet played, e.g. 19,200 bytes at 192,000 bytes
            // per second is 100 ms.
            lock (Sync) return Math.Max(0, (BytesProvided + Buffer.BufferedBytes - position) * 1000.0 / Buffer.WaveFormat.AverageBytesPerSecond);
        }
        internal Tuple<double,double> PresentedLevels()
        {
            var position = Position();
            lock (Sync)
            {
                while (levels.Count > 0 && levels.Peek().Item2 <= position) levels.Dequeue();
                return levels.Count == 0 || levels.Peek().Item1 > position ? Tuple.Create(0.0, 0.0) : Tuple.Create(levels.Peek().Item3, levels.Peek().Item4);
            }
        }
    }

    sealed partial class JitterCapture : IWaveIn, IDisposable
    {
        Thread thread; internal bool Disposed;
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;
        /// <summary>
        /// Left carries 440 Hz at amplitude 8000 and right 880 Hz at 6000, the same tones the TX
        /// probe writes.
        /// </summary>
        internal static short Sample(int n, int ch) =>
            (short)(Math.Sin(2 * Math.PI * (ch == 0 ? 440 : 880) * n / 48_000) * (ch == 0 ? 8000 : 6000));
        public void StartRecording()
        {
            thread = new(() =>
            {
                try
                {
                    // Nothing is emitted until release is set; cancelling stop while waiting ends
                    // the thread as cancelled.
                    release.Wait(stop.Token);
                    // Chunk lengths cycle through 10, 30, 20, 80, 20 and 40 ms to imitate
                    // irregular device callbacks, up to 12 seconds in total.
                    int sent = 0, variant = 0; int[] sizes = { 10, 30, 20, 80, 20, 40 };
                    while (sent < 12 * 48_000 && !stop.IsCancellationRequested)
                    {
                        // Milliseconds times 48 gives samples per channel, e.g. 80 ms is 3,840
                        // samples; the last chunk is clipped to what remains.
                        int count = Math.Min(sizes[variant++ % sizes.Length] * 48, 12 * 48_000 - sent);
                        var pcm = new short[count * 2];
                        for (int i = 0; i < count; i++) { pcm[i * 2] = Sample(sent + i, 0); pcm[i * 2 + 1] = Sample(sent + i, 1); }
                        var bytes = new byte[pcm.Length * 2];
                        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                        DataAvailable?.Invoke(this, new(bytes, bytes.Length));
                        sent += count;
                        // Waiting each chunk's duration paces delivery at real time, and a stop
                        // request ends the loop early.
                        if (stop.Token.WaitHandle.WaitOne(count / 48)) break;
                    }
                    Complete.TrySetResult(true);
                    // After completion the thread stays alive until stop is signalled, so
                    // RecordingStopped fires only on stop or failure.
                    stop.Token.WaitHandle.WaitOne();
                }
                catch (OperationCanceledException) { Complete.TrySetCanceled(); }
                finally { RecordingStopped?.Invoke(this, new(null)); }
            }) { IsBackground = true, Name = "Synthetic shared capture callbacks" };
            thread.Start();
        }
    }
}
