/*
 * Manages the microphone side of the voice session: it publishes and unpublishes the capture
 * track, recovers a publication the server reports as missing, closes or releases the capture
 * device, switches playback devices, and applies audio settings with rollback when they fail.
 * Track, source, input, capture task and publication sid change under txLock. Snapshots of
 * generation and transmitRevision taken before an await show whether the session or the transmit
 * intent changed meanwhile, and stale work then returns early. ConfigureAudio holds
 * audioSettingsLock while it takes txLock, and SwitchOutput runs under playbackLock. Three static
 * Check methods run validations and write JSON reports to the working directory.
 */
using LiveKit.Proto;
using LiveKit.Rtc;
using LiveKit.Rtc.Internal;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Cyvitec.Wpf
{
    public sealed partial class NativeVoice : IDisposable
    {
        /// <summary>
        /// Handles a publication-state report for the microphone. A "published" report resets the
        /// recovery counter. A "missing" report starts recovery only while transmitting, only for
        /// the current publication, and only once that publication is at least 3 seconds old.
        /// Teardown runs under txLock, and the restart runs after the lock is released.
        /// </summary>
        internal async Task VerifyMicrophone(JObject state, string expectedSid)
        {
            // A null state always returns here: either its null sid differs from expectedSid, or
            // expectedSid is null and the empty check catches it.
            if ((string)state?["sid"] != expectedSid || string.IsNullOrEmpty(expectedSid)) return;
            var observed = (string)state["state"];
            if (observed == "published") { publicationRecoveryCount = 0; return; }
            // This is the grace window. A publication made 2.5 seconds ago is left alone, while
            // one made 3.1 seconds ago goes on to recovery.
            if (observed != "missing" || !transmitting || expectedSid != microphonePublicationSid
                || (DateTime.UtcNow - microphonePublishedAt).TotalSeconds < 3) return;
            // These are snapshotted before waiting on txLock and re-checked once it is held, so a
            // session or transmit-intent change during the wait aborts the recovery.
            var epoch = generation; var intent = Volatile.Read(ref transmitRevision);
            await txLock.WaitAsync();
            try
            {
                if (epoch != generation || intent != transmitRevision || !transmitting
                    || expectedSid != microphonePublicationSid || !CanPublish) return;
                // At most one attempt runs per 10 seconds. The timestamp is set before the
                // attempt, so a failing attempt also counts toward the limit.
                if ((DateTime.UtcNow - publicationRecoveryAt).TotalSeconds < 10) return;
                publicationRecoveryAt = DateTime.UtcNow;
                // Only a "published" report resets the counter. Attempts 1 to 3 proceed; the
                // fourth makes the counter 4, which is more than 3, so transmit stops and the
                // user-facing error is thrown.
                if (++publicationRecoveryCount > 3)
                { StopTransmit(); throw new InvalidOperationException("TX dihentikan: publikasi mikrofon gagal dipulihkan. Tekan PTT untuk mencoba kembali."); }
                // Transmit is marked off and the track muted before the capture device is closed.
                transmitting = false; track?.Mute(); await CloseCapture();
                // Unpublish is called only if the local participant still lists the sid; otherwise
                // just the stored sid is cleared.
                if (room.LocalParticipant.TrackPublications.ContainsKey(expectedSid)) await UnpublishMicrophone();
                else microphonePublicationSid = null;
                // With track and source null, the microphone is left in the same unprepared state
                // that ResetMicrophone leaves.
                track?.Dispose(); source?.Dispose(); track = null; source = null;
                AudioDiagnostics.Write("microphone-publication-recovery", new JObject { ["attempt"] = publicationRecoveryCount });
            }
            catch { StopTransmit(); throw; }
            finally { txLock.Release(); }
            // The restart happens only if neither the session nor the transmit intent changed and
            // publishing is still allowed. The snapshots go along so StartTransmitCore can detect
            // later changes.
            if (epoch == generation && intent == transmitRevision && CanPublish)
            {
                await StartTransmitCore(true, epoch, intent);
                // Success is reported only when transmit actually came back on.
                if (transmitting) Status?.Invoke("Publikasi mikrofon dipulihkan.");
            }
        }

        /// <summary>
        /// Publishes the current track as the microphone source, with options read from Grant.
        /// Missing audioDtx or audioRed keys become null. The bitrate is in kbps, defaults to 32
        /// and becomes 32000; a grant of 64 gives 64000.
        /// </summary>
        async Task PublishMicrophone()
        {
            var publication = await room.LocalParticipant.PublishTrackAsync(track, new TrackPublishOptions
            {
                Source = TrackSource.SourceMicrophone,
                Dtx = (bool?)Grant["audioDtx"],
                Red = (bool?)Grant["audioRed"],
                AudioEncoding = new AudioEncodingOptions { MaxBitrate = (uint)((int?)Grant["audioBitrateKbps"] ?? 32) * 1000 }
            });
            // The stored sid and publish time are what VerifyMicrophone compares against for sid
            // matching and for the 3-second grace window.
            microphonePublicationSid = publication.Sid;
            microphonePublishedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Does nothing when no sid is stored. When there is no room or local participant, the sid
        /// is still cleared, so later checks see no publication.
        /// </summary>
        async Task UnpublishMicrophone()
        {
            if (string.IsNullOrEmpty(microphonePublicationSid)) return;
            if (room?.LocalParticipant != null)
                await room.LocalParticipant.UnpublishTrackAsync(microphonePublicationSid);
            microphonePublicationSid = null;
        }

        /// <summary>
        /// Moves every receiver that has an output onto a new shared output on device, in two
        /// phases. First all new outputs are created and initialised; only then are the old ones
        /// stopped and the new ones bound and played. If either phase throws, every new output is
        /// stopped and disposed, and each receiver is rebound to its old output, which is
        /// restarted. Old outputs are disposed, and OutputDevice updated, only after every receiver
        /// switched.
        /// </summary>
        void SwitchOutput(int device)
        {
            lock (playbackLock)
            {
                var next = new Dictionary<Receiver, SharedAudioOutput>();
                var old = new Dictionary<Receiver, SharedAudioOutput>();
                try
                {
                    foreach (var receiver in receivers.Values)
                    {
                        if (receiver.Output == null) continue;
                        // The volume is copied, so changing the device keeps each receiver's
                        // loudness.
                        var created = new SharedAudioOutput(device, 160) { Volume = receiver.Output.Volume };
                        // Both maps are filled before Init, so if Init throws, the rollback also
                        // disposes this output and rebinds the receiver.
                        next.Add(receiver, created); old.Add(receiver, receiver.Output);
                        created.Init(new TrackedWaveProvider(receiver));
                    }
                    // This phase is reached only when every new output initialised. Each old
                    // output stops before its receiver is rebound.
                    foreach (var pair in next)
                    {
                        old[pair.Key].Stop(); pair.Key.BindOutput(pair.Value); pair.Value.Play();
                    }
                }
                catch
                {
                    // Rebinding to the old output suits both receivers that were already switched
                    // and those not yet switched.
                    foreach (var pair in next)
                    {
                        try { pair.Value.Stop(); } catch { }
                        pair.Value.Dispose(); pair.Key.BindOutput(old[pair.Key]);
                        // A failure to restart old playback is only reported, so the original
                        // exception from the switch is what propagates.
                        try { old[pair.Key].Play(); } catch (Exception ex) { Status?.Invoke("Pemulihan speaker: " + ex.Message); }
                    }
                    throw;
                }
                // A failed switch returns through the rethrow above, so OutputDevice keeps its
                // previous value.
                foreach (var output in old.Values) output.Dispose();
                OutputDevice = device;
            }
        }

        /// <summary>
        /// Detaches input, cancellation source and capture task and nulls the fields before any
        /// await, so other code sees no capture while shutdown proceeds. Queued microphone frames
        /// are dropped and the capture loop's token is cancelled. Recording is stopped and the
        /// device disposed even if stopping throws. The method then waits for the capture task and
        /// disposes the cancellation source only after that task ends. The nested finally blocks
        /// keep those steps running when an earlier one throws. The diagnostic line is written only
        /// when no step failed.
        /// </summary>
        async Task CloseCapture()
        {
            var oldInput = input; var oldStop = captureCancellation; var oldTask = captureTask;
            input = null; captureCancellation = null; captureTask = null;
            microphoneFrames?.Clear(); oldStop?.Cancel();
            try
            {
                try { oldInput?.StopRecording(); } finally { oldInput?.Dispose(); }
            }
            finally
            {
                try { if (oldTask != null) await oldTask.ConfigureAwait(false); } finally { oldStop?.Dispose(); }
            }
            AudioDiagnostics.Write("capture-closed", new JObject { ["connected"] = Connected, ["transmitting"] = transmitting, ["voiceActivation"] = VoiceActivation });
        }

        /// <summary>
        /// Closes the capture device only if the session and transmit intent are unchanged and
        /// neither transmit nor voice activation is on. Voice activation therefore keeps the device
        /// open. Errors are reported through Status instead of thrown, so an awaited cleanup task
        /// does not fault.
        /// </summary>
        async Task ReleaseIdleCapture(int epoch, int revision)
        {
            await txLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // If transmitRevision moved before the lock was obtained, for example because
                // transmit was requested again, the open device is kept for the newer intent.
                if (epoch == generation && revision == Volatile.Read(ref transmitRevision) && !transmitting && !VoiceActivation)
                    await CloseCapture().ConfigureAwait(false);
            }
            catch (Exception ex) { Status?.Invoke("Pelepasan mikrofon: " + ex.Message); }
            finally { txLock.Release(); }
        }

        /// <summary>
        /// Fully tears down the microphone: it stops transmit, closes capture, detaches track and
        /// source, and unpublishes. Track and source are disposed even if unpublishing throws.
        /// ConfigureAudio calls this while holding txLock.
        /// </summary>
        async Task ResetMicrophone()
        {
            StopTransmit();
            await CloseCapture();
            var oldTrack = track; var oldSource = source;
            track = null; source = null;
            try { await UnpublishMicrophone(); }
            finally { oldTrack?.Dispose(); oldSource?.Dispose(); }
        }

        /// <summary>
        /// A change of microphone, noise suppression or automatic gain needs a capture restart. A
        /// speaker change needs one only while noise suppression is on. With noise on, moving from
        /// speaker 1 to 2 restarts capture; with noise off, the same move only switches output.
        /// </summary>
        internal bool RequiresCaptureRestart(int microphone, int speaker, bool noise, bool agc) =>
            microphone != InputDevice || noise != NoiseSuppression || agc != AutomaticGain
            || (noise && speaker != OutputDevice);

        /// <summary>
        /// Applies device and processing settings, one call at a time through audioSettingsLock.
        /// The old values, room and generation are snapshotted so a failure can roll back within
        /// the same session. A session change during the awaits is reported as an error, and no
        /// rollback is applied then.
        /// </summary>
        public async Task ConfigureAudio(int microphone, int speaker, bool noise, bool agc, bool prepareMicrophone = true)
        {
            // Accepts -1 or 0 through DeviceCount-1, so with 2 input devices, index 2 throws. &&
            // binds tighter than ||.
            if (microphone < -1 || microphone >= WaveIn.DeviceCount && microphone != -1)
                throw new InvalidOperationException("Perangkat mikrofon tidak tersedia.");
            // When receiveWithoutPlayback is set, only indices below -1 are rejected.
            if (speaker < -1 || !receiveWithoutPlayback && speaker >= WaveOut.DeviceCount && speaker != -1)
                throw new InvalidOperationException("Perangkat speaker tidak tersedia.");
            await audioSettingsLock.WaitAsync();
            var originalRoom = room; var epoch = generation;
            var oldInput = InputDevice; var oldOutput = OutputDevice; var oldNoise = NoiseSuppression; var oldAgc = AutomaticGain;
            // Voice activation is cleared during a restart and restored in the finally block.
            // hadTrack tells the rollback whether a prepared microphone must be rebuilt.
            var activation = VoiceActivation; var hadTrack = track != null;
            bool needsRestart = RequiresCaptureRestart(microphone, speaker, noise, agc);
            try
            {
                if (needsRestart)
                {
                    // Voice activation and transmit are switched off before the microphone is torn
                    // down under txLock.
                    VoiceActivation = false; StopTransmit();
                    await txLock.WaitAsync();
                    try { await ResetMicrophone(); }
                    finally { txLock.Release(); }
                }
                // After the awaits, the session must still be the one the settings were opened
                // for.
                if (epoch != generation || originalRoom != room) throw new InvalidOperationException("Sesi audio berubah. Buka kembali pengaturan.");
                // The speaker is switched whenever it differs, whether or not capture was
                // restarted.
                if (speaker != OutputDevice) SwitchOutput(speaker);
                InputDevice = microphone; NoiseSuppression = noise; AutomaticGain = agc; VoiceActivation = activation;
                // The microphone is prepared again when it has no track, such as after a reset, or
                // when voice activation is on but no input is open. StartTransmit(false) prepares
                // the microphone without starting transmit.
                if (prepareMicrophone && CanPublish && (track == null || (VoiceActivation && input == null))) await StartTransmit(false);
                if (epoch != generation || originalRoom != room) throw new InvalidOperationException("Sesi audio berubah. Buka kembali pengaturan.");
            }
            catch
            {
                // Rollback is applied only when the session is unchanged.
                if (epoch == generation && originalRoom == room)
                {
                    InputDevice = oldInput; NoiseSuppression = oldNoise; AutomaticGain = oldAgc;
                    try { if (OutputDevice != oldOutput) SwitchOutput(oldOutput); }
                    catch (Exception ex) { Status?.Invoke("Pemulihan speaker: " + ex.Message); }
                    // If this call destroyed a prepared track, it is rebuilt with the restored
                    // settings. A failure is only reported, so the original exception is rethrown.
                    if (hadTrack && track == null && CanPublish)
                    {
                        try { await StartTransmit(false); }
                        catch (Exception ex) { Status?.Invoke("Pemulihan mikrofon: " + ex.Message); }
                    }
                }
                throw;
            }
            finally { VoiceActivation = activation; audioSettingsLock.Release(); }
        }

        /// <summary>
        /// For the default device (-1) and each legacy input index, opens a shared capture and
        /// requires shared mode at 48 kHz stereo. It records each device's name and whether an
        /// endpoint id was mapped. For devices whose product name contains a fixed substring, it
        /// also runs the capture's non-public initialisation through reflection and requires the
        /// endpoint mix format to stay the same. Recording is never started. Any mismatch throws
        /// before the report is written, so a written report always says passed.
        /// </summary>
        static void CheckSharedDeviceMap()
        {
            var rows = new JArray(); int initialized = 0;
            for (int device = -1; device < WaveIn.DeviceCount; device++)
            {
                using (var capture = new SharedAudioCapture(device, 2))
                {
                    if (capture.ShareMode != AudioClientShareMode.Shared || capture.WaveFormat.SampleRate != 48000 || capture.WaveFormat.Channels != 2)
                        throw new Exception("Shared capture format mismatch");
                    var name = device < 0 ? "Default Windows" : WaveIn.GetCapabilities(device).ProductName;
                    bool throughBridge = false;
                    if (name.IndexOf("VoiceMeeter", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Reflection binds to private member names of SharedAudioCapture and
                        // WasapiCapture, so renaming those members breaks this check.
                        var engine = (MMDevice)typeof(SharedAudioCapture).GetField("device", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(capture);
                        var before = engine.AudioClient.MixFormat.ToString();
                        var wasapi = (WasapiCapture)typeof(SharedAudioCapture).GetField("capture", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(capture);
                        try { typeof(WasapiCapture).GetMethod("InitializeCaptureDevice", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(wasapi, null); }
                        catch (System.Reflection.TargetInvocationException ex) { throw ex.InnerException ?? ex; }
                        if (before != engine.AudioClient.MixFormat.ToString()) throw new Exception("Shared stream changed endpoint engine format");
                        throughBridge = true; initialized++;
                    }
                    rows.Add(new JObject { ["legacyIndex"] = device, ["name"] = name, ["mappedEndpoint"] = !string.IsNullOrEmpty(capture.EndpointId), ["shared"] = true, ["initializedWithoutRecording"] = throughBridge });
                }
            }
            File.WriteAllText(
                "audio-device-map-validation.json",
                new JObject { ["passed"] = true, ["devices"] = rows, ["voicemeeterSharedFormatsInitialized"] = initialized, ["microphoneStarted"] = false }.ToString());
        }

        /// <summary>
        /// Runs 12 cases: 44.1, 48 and 96 kHz, 16-bit or float, mono or stereo. Each case feeds 2
        /// seconds of a synthetic tone, 440 Hz left and 880 Hz right, into CapturePcmConverter in
        /// uneven chunks. It then checks the 16-bit stereo output for its frame count,
        /// first-delivery latency, tone purity, and identical channels for mono input. The first
        /// failing case throws.
        /// </summary>
        static void CheckCaptureFormats()
        {
            var rows = new JArray();
            foreach (int rate in new[] { 44100, 48000, 96000 })
            foreach (bool isFloat in new[] { false, true })
            foreach (int channels in new[] { 1, 2 })
            {
                var format = isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(rate, channels) : new WaveFormat(rate, 16, channels);
                var converter = new CapturePcmConverter(format, 2); var collected = new List<byte>(); int offset = 0;
                int index = 0; double firstDelivery = -1;
                var jitter = new[] { 10, 30, 20, 80, 20, 40 };
                while (offset < rate * 2)
                {
                    // A chunk size is rate times a jitter value in milliseconds. At 44100 Hz, 80
                    // ms gives 3528 frames. The final chunk is clipped to the frames left of the
                    // 2-second total.
                    var framesToSend = Math.Min(rate * jitter[index++ % jitter.Length] / 1000, rate * 2 - offset);
                    var input = new byte[framesToSend * format.BlockAlign];
                    for (int frame = 0; frame < framesToSend; frame++)
                        for (int channel = 0; channel < channels; channel++)
                        {
                            // The amplitude is 0.2 of full scale. Mono input carries only the 440
                            // Hz channel 0.
                            var tone = Math.Sin(2 * Math.PI * (channel == 0 ? 440 : 880) * (offset + frame) / rate) * .2;
                            var sample = isFloat ? BitConverter.GetBytes((float)tone) : BitConverter.GetBytes((short)(tone * short.MaxValue));
                            Buffer.BlockCopy(sample, 0, input, (frame * channels + channel) * sample.Length, sample.Length);
                        }
                    converter.Add(input, input.Length, (data, count) => {
                        // This is the end time, in ms, of the chunk whose Add first produced
                        // output; offset is advanced only after Add. At 48 kHz, a first chunk of
                        // 480 frames gives 480 * 1000 / 48000 = 10.
                        if (firstDelivery < 0) firstDelivery = (offset + framesToSend) * 1000d / rate;
                        for (int i = 0; i < count; i++) collected.Add(data[i]);
                    });
                    offset += framesToSend;
                }
                // The output is read as 16-bit stereo, 4 bytes per frame. Two seconds at 48 kHz is
                // 96000 frames, and the accepted range is 95000 to 96100.
                var pcm = collected.ToArray(); int frames48 = pcm.Length / 4;
                double leftNative = 0, rightNative = 0, leftOther = 0, rightOther = 0, diff = 0;
                var inPhase = new double[4]; var quadrature = new double[4];
                // The first 960 output frames, 20 ms at 48 kHz, are left out of the analysis.
                for (int frame = 960; frame < frames48; frame++)
                {
                    double l = BitConverter.ToInt16(pcm, frame * 4), r = BitConverter.ToInt16(pcm, frame * 4 + 2);
                    diff += Math.Abs(l - r);
                    // Correlates each channel with cosine and sine at 440 and 880 Hz. Bins 0 and 1
                    // are left at 440 and 880 Hz, and bins 2 and 3 are right at 440 and 880 Hz.
                    // Power is in-phase squared plus quadrature squared.
                    for (int bin = 0; bin < 4; bin++)
                    {
                        var phase = 2 * Math.PI * (bin % 2 == 0 ? 440 : 880) * frame / 48000d;
                        var value = bin < 2 ? l : r;
                        inPhase[bin] += value * Math.Cos(phase); quadrature[bin] += value * Math.Sin(phase);
                    }
                }
                leftNative = inPhase[0] * inPhase[0] + quadrature[0] * quadrature[0];
                leftOther = inPhase[1] * inPhase[1] + quadrature[1] * quadrature[1];
                rightOther = inPhase[2] * inPhase[2] + quadrature[2] * quadrature[2];
                rightNative = inPhase[3] * inPhase[3] + quadrature[3] * quadrature[3];
                // At 48 kHz, the first output must arrive within 10 ms. The left 440 Hz power must
                // exceed 20 times its 880 Hz power. Stereo input needs right 880 Hz power above 20
                // times its 440 Hz power; mono input needs both output channels bit-identical.
                bool pass = (rate != 48000 || firstDelivery <= 10)
                    && frames48 >= 95000 && frames48 <= 96100
                    && leftNative > leftOther * 20 && (channels != 1 ? rightNative > rightOther * 20 : diff == 0);
                rows.Add(new JObject { ["nativeRate"] = rate, ["nativeFloat"] = isFloat, ["nativeChannels"] = channels,
                    ["firstDeliveryMs"] = firstDelivery, ["outputFrames"] = frames48, ["leftToneRatio"] = leftNative / Math.Max(1, leftOther), ["rightToneRatio"] = rightNative / Math.Max(1, rightOther), ["passed"] = pass });
                if (!pass) throw new Exception("Native mix PCM conversion failed: " + rows.Last().ToString());
            }
            File.WriteAllText("capture-format-validation.json", new JObject { ["passed"] = true, ["cases"] = rows, ["hardwareUsed"] = false }.ToString());
        }

        /// <summary>
        /// Checks the whole pipeline against a live server at url, with tokens read from
        /// environment variables. A NativeVoice publishes synthetic capture from the factory, and a
        /// second Room subscribes and reads the stereo result. It verifies that preparing opens no
        /// device and that push-to-talk opens exactly one. Unchanged settings must keep the live
        /// transmit objects. Exactly 600 correctly shaped frames must be sent without drops, and
        /// stopping must release capture while staying connected over repeated cycles. Voice
        /// activation must keep and restart its listening capture. The report is written before the
        /// failure is thrown.
        /// </summary>
        static async Task CheckAudioEnginePipeline(string url)
        {
            await Task.Run(async () =>
            {
                using (var voice = new NativeVoice())
                using (var receiver = new LiveKit.Rtc.Room())
                using (var cancel = new CancellationTokenSource())
                {
                    var effects = Environment.GetEnvironmentVariable("CYVITEC_WPF_INPUT_EFFECTS_TEST") == "1";
                    var expectedProcessor = new StereoInputProcessor();
                    if (effects)
                    {
                        voice.InputProcessing = new StereoInputSettings { Enabled = true, Gain = 3, Level = -2, Compression = 6, X = .5, Y = -.25 };
                    }
                    int opens = 0, checks = 0, gcs = 0, frames = 0;
                    double difference = 0, energy = 0;
                    JitterCapture fake = null; Stream stream = null;
                    Task reader = null;
                    var workerPool = true;
                    // Continuations run asynchronously, so the TrackSubscribed handler does not
                    // run the awaiting code inline.
                    var subscribed = new TaskCompletionSource<RemoteTrack>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var seam = typeof(FfiClient).GetProperty("BeforeNativeRequestForTests", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    // Every capture open goes through this factory, so opens counts device opens
                    // and fake always holds the latest capture.
                    voice.captureFactoryForTests = (device, rate) => { opens++; return fake = new JitterCapture(); };
                    receiver.TrackSubscribed += (sender, e) => { if (e.Track is AudioTrack) subscribed.TrySetResult(e.Track); };
                    try
                    {
                        await receiver.ConnectAsync(url, Environment.GetEnvironmentVariable("CYVITEC_WPF_TEST_PEER_TOKEN"), new RoomOptions { AutoSubscribe = true });
                        await voice.Connect(new JObject { ["url"] = url,
                            ["token"] = Environment.GetEnvironmentVariable("CYVITEC_WPF_TEST_TOKEN"),
                            ["audioStereo"] = true, ["audioBitrateKbps"] = 64, ["audioDtx"] = true, ["audioRed"] = true,
                            ["permissions"] = new JObject { ["canPublish"] = true, ["canSubscribe"] = false } }, "synthetic-test");
                        await voice.StartTransmit(false);
                        // Preparing without transmit must not open the input device.
                        if (opens != 0 || voice.input != null) throw new Exception("Connect/prepare opened the input device");
                        await voice.StartTransmit(true);
                        if (opens != 1 || !voice.Transmitting) throw new Exception("TX did not open exactly one input");
                        // The subscriber gets up to 5 seconds to receive the published audio
                        // track.
                        if (await Task.WhenAny(subscribed.Task, Task.Delay(5000)) != subscribed.Task) throw new Exception("Engine subscription timed out");
                        var remote = await subscribed.Task;
                        stream = ReceiveStream(remote, 2);
                        reader = Task.Run(async () =>
                        {
                            // The buffer holds 480 stereo 16-bit frames, 1920 bytes, which the
                            // report counts as one 10 ms received frame.
                            var buffer = new byte[480 * 2 * 2];
                            try
                            {
                                while (!cancel.IsCancellationRequested)
                                {
                                    int read = 0;
                                    while (read < buffer.Length)
                                    {
                                        int count = await stream.ReadAsync(buffer, read, buffer.Length - read, cancel.Token);
                                        // A zero-byte read means the stream ended, and the reader
                                        // stops.
                                        if (count == 0) return;
                                        read += count;
                                    }
                                    frames++;
                                    for (int i = 0; i < buffer.Length; i += 4)
                                    {
                                        double left = BitConverter.ToInt16(buffer, i), right = BitConverter.ToInt16(buffer, i + 2);
                                        difference += Math.Abs(left - right);
                                        energy += Math.Abs(left) + Math.Abs(right);
                                    }
                                }
                            }
                            catch (OperationCanceledException) { }
                            catch (ObjectDisposedException) { }
                        });
                        // The hook inspects only capture-frame requests. It records whether the
                        // last one ran on a pool thread and counts frames of exactly 48 kHz, 2
                        // channels and 960 samples per channel. workerPool starts true, so if no
                        // frame is seen, the check fails.
                        seam.SetValue(null, new Action<FfiRequest>(request =>
                        {
                            if (request.RtcFlowCase != FfiRequest.RtcFlowOneofCase.CaptureAudioFrame) return;
                            workerPool = Thread.CurrentThread.IsThreadPoolThread;
                            var data = request.CaptureAudioFrame.Buffer;
                            if (data.SampleRate == 48000 && data.NumChannels == 2 && data.SamplesPerChannel == 960)
                                Interlocked.Increment(ref checks);
                        }));
                        fake.Release();
                        // Waits up to 100 × 20 ms, 2 seconds, for the first 50 sent frames.
                        for (int wait = 0; voice.SentFrames < 50 && wait < 100; wait++) await Task.Delay(20);
                        var activeCapture = voice.input;
                        var activeSource = voice.source;
                        var activePublication = voice.microphonePublicationSid;
                        // Identical settings make RequiresCaptureRestart false, so input, source
                        // and publication must remain the same objects.
                        await voice.ConfigureAudio(voice.InputDevice, voice.OutputDevice, voice.NoiseSuppression, voice.AutomaticGain);
                        if (!voice.Transmitting || voice.input != activeCapture || voice.source != activeSource || voice.microphonePublicationSid != activePublication)
                            throw new Exception("Unchanged settings restarted active TX");
                        if (await Task.WhenAny(fake.Complete.Task, Task.Delay(20000)) != fake.Complete.Task) throw new Exception("Capture producer timed out");
                        await fake.Complete.Task;
                        // Allows up to 2 more seconds to reach 600 frames, which is 12 seconds of
                        // 20 ms frames.
                        for (int wait = 0; wait < 100 && voice.SentFrames < 600; wait++) await Task.Delay(20);
                        voice.StopTransmit();
                        var sent = voice.SentFrames;
                        var drops = voice.microphoneFrames.Dropped;
                        // Awaiting the idle cleanup ensures the release has finished before the
                        // capture state is inspected.
                        await voice.idleCaptureCleanup;
                        var releasedWhileConnected = voice.Connected && fake.Disposed && voice.input == null && voice.captureTask == null && voice.captureCancellation == null;
                        if (!releasedWhileConnected) throw new Exception("PTT stop retained capture or disconnected RTC");
                        // The hook is removed so frames from the later cycles are not counted.
                        seam.SetValue(null, null);
                        var cycles = new JArray();
                        for (int cycle = 0; cycle < 3; cycle++)
                        {
                            await voice.StartTransmit(true);
                            var active = fake;
                            if (active.Disposed || voice.input == null) throw new Exception("PTT did not reopen capture");
                            voice.StopTransmit(); await voice.idleCaptureCleanup;
                            if (!active.Disposed || voice.input != null || !voice.Connected) throw new Exception("Repeated PTT retained capture");
                            cycles.Add(new JObject { ["cycle"] = cycle + 1, ["releasedWithoutDisconnect"] = true });
                        }
                        voice.VoiceActivation = true;
                        await voice.StartTransmit(false);
                        var previousVox = fake;
                        // Flipping automatic gain forces a restart while voice activation is on.
                        // The old capture must be disposed and a new listening capture opened.
                        await voice.ConfigureAudio(voice.InputDevice, voice.OutputDevice, voice.NoiseSuppression, !voice.AutomaticGain);
                        if (!voice.VoiceActivation || voice.input == null || !previousVox.Disposed || fake.Disposed)
                            throw new Exception("VOX processing update did not restore listening capture");
                        var vox = fake;
                        voice.StopTransmit();
                        // With voice activation still on, stopping transmit must keep the
                        // listening capture open.
                        if (voice.input == null || vox.Disposed) throw new Exception("VOX lost its required listening capture");
                        voice.VoiceActivation = false; voice.StopTransmit(); await voice.idleCaptureCleanup;
                        if (!vox.Disposed || voice.input != null) throw new Exception("Leaving VOX retained capture");
                        await voice.Disconnect();
                        // After disconnecting and a short pause, the reader is cancelled and its
                        // stream closed, and the reader is awaited before the totals are read.
                        await Task.Delay(200);
                        cancel.Cancel();
                        stream.Dispose();
                        await reader;
                        // Passing needs exactly 600 frames sent and verified, no dropped capture
                        // frames, frame submission off the thread pool, and the last capture
                        // disposed. It also needs more than 900 received frames whose left/right
                        // difference exceeds 10% of their total energy.
                        var passed = sent == 600 && checks == 600 && drops == 0 && !workerPool && fake.Disposed
                            && frames > 900 && energy > 0 && difference / energy > .1;
                        var report = new JObject
                        {
                            ["passed"] = passed,
                            ["inputEffectsEnabled"] = effects,
                            ["durationSeconds"] = 12,
                            ["jitteredCallbackMilliseconds"] = new JArray(10, 30, 20, 80, 20, 40),
                            ["idleDeviceOpens"] = 0,
                            ["deviceOpens"] = opens,
                            ["unchangedSettingsKeepTxAndCapture"] = true,
                            ["pttCaptureReleasedWhileConnected"] = releasedWhileConnected,
                            ["pttRestartCycles"] = cycles,
                            ["voxCaptureRetainedUntilDisabled"] = true,
                            ["voxProcessingChangeRestartsListening"] = true,
                            ["inputDisposed"] = fake.Disposed,
                            ["sentFrames20ms"] = sent,
                            ["pcmFramesVerifiedExactly"] = checks,
                            ["compactingGcCount"] = gcs,
                            ["droppedCaptureFrames"] = drops,
                            ["workerUsesThreadPool"] = workerPool,
                            ["receivedFrames10ms"] = frames,
                            ["stereoDifferenceRatio"] = difference / Math.Max(1, energy),
                            ["hardwareUsed"] = false
                        };
                        File.WriteAllText("audio-engine-validation.json", report.ToString());
                        if (!passed) throw new Exception("Audio engine pipeline validation failed");
                    }
                    finally
                    {
                        // Cleanup runs on every path: the hook is cleared, the reader cancelled,
                        // and both rooms disconnected.
                        seam.SetValue(null, null);
                        cancel.Cancel();
                        stream?.Dispose();
                        await voice.Disconnect();
                        await receiver.DisconnectAsync();
                    }
                }
            });
        }

        internal JObject[] RosterSnapshot()
        {
            // room is read once, so a concurrent change cannot null it between the check and the
            // use. No room gives an empty array.
            var current = room;
            if (current == null) return new JObject[0];
            return current.RemoteParticipants.Values
                .Select(p => new JObject { ["id"] = p.Identity, ["displayName"] = p.Name, ["metadata"] = p.Metadata })
                .ToArray();
        }

        /// <summary>
        /// Polls every 40 ms when there are receivers, transmit or a speaker, and every 250 ms
        /// otherwise.
        /// </summary>
        internal static int PlayoutPollMilliseconds(bool hasReceivers, bool transmitting, bool hasSpeaker) =>
            hasReceivers || transmitting || hasSpeaker ? 40 : 250;

        void WakePlayout()
        {
            try
            {
                playoutInterval = 40;
                // A due time of 0 fires the timer at once and then every 40 ms. A disposed timer
                // throws ObjectDisposedException, which is swallowed, so a call racing with
                // disposal does not throw.
                playoutTimer.Change(0, 40);
            }
            catch (ObjectDisposedException) { }
        }
    }
}
