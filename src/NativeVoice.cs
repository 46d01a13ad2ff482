/*
 * Joins a LiveKit room described by a JSON grant, chooses which remote audio publications to
 * subscribe to and plays them through per-publication receivers, and captures, processes and
 * publishes the local microphone for push-to-talk or voice activation. Connect builds a Room and
 * registers handlers that act only while generation and room still match the values captured at
 * connect time, so events from a replaced room are dropped. SyncSubscriptions is the central step
 * that many events call to re-evaluate every remote publication, restart failed receivers and
 * refresh the speaker state. StartTransmit serialises on txLock and captures transmitRevision;
 * StopTransmit increments that revision, so a start still in progress sees the change and stops.
 * Captured audio flows from the input's DataAvailable callback through processing into a
 * CaptureBuffer, then a capture loop drains whole frames, mixes in media samples and hands them to
 * the AudioSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LiveKit.Rtc;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using ConnectionState = LiveKit.Proto.ConnectionState;
using TrackKind = LiveKit.Proto.TrackKind;
namespace Cyvitec.Wpf;

public sealed partial class NativeVoice : IDisposable
{
    /// <summary>
    /// Current Room; handlers compare against it by reference, so callbacks from an earlier Room
    /// are ignored once this field is replaced.
    /// </summary>
    private Room? room;
    private AudioSource? source;
    private LocalAudioTrack? track;
    /// <summary>
    /// Sid of the published microphone track; moderation messages are matched against it, and a
    /// value left over with no local track is unpublished before a new publish.
    /// </summary>
    private string? microphonePublicationSid;
    private IWaveIn? input;
    /// <summary>
    /// When set, StartTransmitCore opens capture through this factory instead of
    /// SharedAudioCapture.
    /// </summary>
    private Func<int, int, IWaveIn>? captureFactoryForTests;
    /// <summary>
    /// Buffer of the running capture loop; StopTransmit clears it, and the loop resets the field
    /// only if it still refers to its own buffer.
    /// </summary>
    private CaptureBuffer? microphoneFrames;
    private CancellationTokenSource? captureCancellation;
    private Task? captureTask;
    /// <summary>
    /// Volatile because the capture callback and the capture loop read it from other threads.
    /// </summary>
    private volatile bool transmitting;
    private readonly Timer playoutTimer;
    private int playoutTick;
    private bool rxMeterWasActive;
    private bool receiveWithoutPlayback;
    private string? lastStageIdentity;
    private string? emittedSpeakerId;
    private string? emittedSpeakerName;
    private bool emittedTalking;
    public JObject? Grant { get; private set; }
    public string? ChannelSlug { get; private set; }
    internal Func<string, bool>? RosterTransmitting;
    /// <summary>
    /// True only while connected and id is the local identity or an eligible remote participant;
    /// room is read once so a concurrent replacement cannot change it mid-check, and a disposed or
    /// changing room yields false instead of throwing.
    /// </summary>
    internal bool HasStageParticipant(string id)
    {
        var active = room;
        try
        {
            return id != null
                && active != null
                && active.ConnectionState == ConnectionState.ConnConnected
                && (active.LocalParticipant?.Identity == id
                    || active.RemoteParticipants.Values.Any(
                        p => p.Identity == id && Eligible(p)));
        }
        catch (ObjectDisposedException)
        { return false; }
        catch (InvalidOperationException)
        { return false; }
    }
    /// <summary>
    /// Reset to zero by StartTransmit when a new keyed transmission begins.
    /// </summary>
    private int publicationRecoveryCount;
    public bool Connected => room?.ConnectionState == ConnectionState.ConnConnected;
    /// <summary>
    /// True with no room or a fully disconnected one; connecting and reconnecting states return
    /// false.
    /// </summary>
    internal bool TransportCanReconnect =>
        room == null || room.ConnectionState == ConnectionState.ConnDisconnected;
    public bool Transmitting => transmitting;
    internal bool HasCapture => input != null;
    public bool VoiceActivation { get; set; }
    public event Action<double>? MicrophoneLevel;
    public bool NoiseSuppression { get; set; } = true;
    public bool AutomaticGain { get; set; } = true;
    public StereoInputSettings InputProcessing
    {
        // Read and written with Volatile because the capture callback reads it once per buffer on
        // the capture thread.
        get => Volatile.Read(ref inputProcessingSettings);
        set =>
            Volatile.Write(
                ref inputProcessingSettings,
                (value ?? new StereoInputSettings()).Normalized());
    }
    public bool OutputMuted { get; set; }
    internal Func<bool>? RecordAudioEnabled;
    private ISampleProvider? MediaSamples;
    /// <summary>
    /// Swapped under mediaSamplesGate, so MixMedia never reads from a source that is changing
    /// mid-frame.
    /// </summary>
    internal void SetMediaSamples(ISampleProvider? value)
    {
        lock (mediaSamplesGate)
            MediaSamples = value;
    }
    /// <summary>Adds the media samples (48 kHz stereo float) to one microphone frame before it is sent.</summary>
    private void MixMedia(short[] pcm, int channels)
    {
        lock (mediaSamplesGate)
        {
            // With no media source the microphone frame is sent unchanged.
            if (MediaSamples == null) return;
            var media = mediaPcm;
            // Floats are interleaved stereo, so frames is floats read divided by two; for example
            // 1920 floats give 960 frames. The length of mediaPcm bounds how many frames are
            // mixed.
            int frames = MediaSamples.Read(media, 0, media.Length) / 2;
            for (int i = 0; i < frames; i++)
                for (int ch = 0; ch < channels; ch++)
                {
                    // A stereo frame takes each channel as is; a mono frame takes the average of
                    // left and right.
                    float value = channels == 2 ? media[i * 2 + ch] : (media[i * 2] + media[i * 2 + 1]) / 2;
                    // Media is scaled to 16-bit range and clamped; for example 30000 plus 0.2 ×
                    // 32767 (6553) gives 36553, which clamps to 32767.
                    pcm[i * channels + ch] = (short)Math.Clamp(pcm[i * channels + ch] + value * 32767, short.MinValue, short.MaxValue);
                }
        }
    }
    public event Action<string>? Status;
    public event Action<double>? Level;
    public event Action<string, double>? ParticipantLevel;
    internal event Action<string, double>? DecodedLevel;
    public event Action<double, double>? StereoLevel;
    /// <summary>
    /// Stereo peaks are raised for every buffer, but the voice-activation level only for non-empty
    /// ones, since Levels returns NaN RMS for an empty array.
    /// </summary>
    private void Meter(short[] samples, int channels)
    {
        var (left, right, rms) = Levels(samples, channels);
        StereoLevel?.Invoke(left, right);
        // Voice activation takes the RMS level, 0..100 of full scale, as LocalRecorder does.
        if (samples.Length > 0) MicrophoneLevel?.Invoke(Math.Min(100, rms));
    }
    /// <summary>
    /// Left peak, right peak and RMS level of samples, all 0..100 of full scale; the RMS level
    /// is NaN when samples is empty. LocalRecorder meters with it too.
    /// </summary>
    internal static (double Left, double Right, double Rms) Levels(short[] samples, int channels)
    {
        double left = 0, right = 0, sum = 0;
        // Peaks and the sum of squares are taken in one pass over the interleaved samples.
        for (var i = 0; i < samples.Length; i++)
        {
            sum += (double)samples[i] * samples[i];
            // 327.68 is 32768 divided by 100, so -32768 gives exactly 100 and 16384 gives 50.
            var level = Math.Abs((double)samples[i]) / 327.68;
            // In stereo, even indexes are left and odd ones right; mono feeds both peaks from
            // every sample.
            if (channels == 1 || i % 2 == 0) left = Math.Max(left, level);
            if (channels == 1 || i % 2 == 1) right = Math.Max(right, level);
        }
        // Example: a buffer of constant 16384 has RMS 16384, which is 50; an empty buffer divides
        // 0 by 0 and gives NaN.
        return (left, right, Math.Sqrt(sum / samples.Length) / 327.68);
    }
    public event Action<string, string?>? Speaker;
    public event Action<bool>? RemoteTalking;
    internal event Action? TransmitEnded;
    public event Action? Displaced;
    internal event Action<string, byte[], int>? RecordAudio;
    public event Action? Changed;
    public event Action<string, bool>? ParticipantPresence;
    public event Action<string>? RosterInvalidated;
    public long ReceivedFrames { get; private set; }
    public long SentFrames { get; private set; }
    /// <summary>
    /// Returns bytes sent, bytes received and round-trip time in milliseconds, each the largest
    /// value over publisher and subscriber entries; all zero when not connected.
    /// </summary>
    public async Task<Tuple<ulong, ulong, double>> Statistics()
    {
        var active = room;
        if (active == null || !Connected) return Tuple.Create(0UL, 0UL, 0.0);
        RtcStats stats = await active.GetRtcStatsAsync();
        var all = stats.PublisherStats.Concat(stats.SubscriberStats).ToList();
        // Entries without transport data are skipped, and DefaultIfEmpty gives 0 when none carry
        // it.
        var sent = all.Where(s => s.Transport?.Transport_ != null)
            .Select(s => s.Transport.Transport_.BytesSent).DefaultIfEmpty(0UL).Max();
        var received = all.Where(s => s.Transport?.Transport_ != null)
            .Select(s => s.Transport.Transport_.BytesReceived).DefaultIfEmpty(0UL).Max();
        // Round-trip time is reported in seconds and converted to milliseconds; 0.045 becomes 45.
        double rtt = all.Where(s => s.CandidatePair?.CandidatePair_ != null)
            .Select(s => s.CandidatePair.CandidatePair_.CurrentRoundTripTime * 1000.0)
            .DefaultIfEmpty(0.0).Max();
        return Tuple.Create(sent, received, rtt);
    }
    /// <summary>
    /// Publishing needs a connection, canPublish true, monitor not true and a room type other than
    /// audio_record; a missing canPublish denies publishing, a missing monitor allows it.
    /// </summary>
    public bool CanPublish => Connected
        && Grant?["permissions"]?["canPublish"]?.Value<bool>() == true
        && Grant?["monitor"]?.Value<bool>() != true
        && (string?)Grant?["roomType"] != "audio_record";
    /// <summary>
    /// generation marks one connection; transmitRevision is incremented by each StopTransmit so
    /// pending starts can see an intervening stop.
    /// </summary>
    private int generation, transmitRevision;
    public async Task Connect(JObject grant, string slug)
    {
        // Disconnect runs first, then per-room subscription and preference state is cleared before
        // the new grant is stored.
        await Disconnect();
        subscriptionStates.Clear();
        preferredAudio.Clear();
        Grant = grant; ChannelSlug = slug;
        // epoch is captured after Disconnect, and every handler below compares it with generation
        // together with room identity.
        var epoch = generation; var current = new Room(); room = current;
        current.TrackSubscribed += (s, e) =>
        {
            // Only audio from eligible participants gets a receiver; a failure is reported through
            // Status instead of leaving the handler.
            if (epoch == generation && ReferenceEquals(room, current)
                && e.Track.Kind == TrackKind.KindAudio
                && Eligible(e.Participant))
                try { StartReceiver(e.Track, e.Publication, e.Participant); UpdateSpeaker(); }
                catch (Exception ex) { Status?.Invoke("Speaker: " + ex.Message); }
        };
        current.TrackUnsubscribed += (_, e) =>
        {
            if (epoch != generation || !ReferenceEquals(room, current)) return;
            StopReceiver(e.Publication.Sid);
            UpdateSpeaker(); Changed?.Invoke();
        };
        // Metadata can change channelSlug, which Eligible reads in shared_ptt mode, so
        // subscriptions are re-evaluated.
        current.ParticipantMetadataChanged += (_, participant) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            { SyncSubscriptions(); Changed?.Invoke();
              RosterInvalidated?.Invoke(slug); }
        };
        current.ParticipantConnected += (_, participant) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            {
                ParticipantPresence?.Invoke(participant.Identity, true);
                Changed?.Invoke();
                RosterInvalidated?.Invoke(slug);
            }
        };
        current.TrackPublished += (_, e) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            {
                // The newest audio sid for an identity|source key becomes preferred, so a
                // republished track replaces the earlier one in SyncSubscriptions.
                if (e.Publication.Kind == TrackKind.KindAudio)
                    preferredAudio[
                        e.Participant.Identity + "|" + e.Publication.Source.ToString()]
                        = e.Publication.Sid;
                SyncSubscriptions();
                RosterInvalidated?.Invoke(slug);
            }
        };
        current.ActiveSpeakersChanged += (_, e) =>
        {
            if (epoch != generation || !ReferenceEquals(room, current)) return;
            // Identities are copied into an array, so UpdateSpeaker reads a fixed snapshot.
            activeSpeakerIds = e.Speakers.Select(p => p.Identity).ToArray();
            UpdateSpeaker();
        };
        current.TrackMuted += (_, e) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            { UpdateSpeaker(); Changed?.Invoke(); }
        };
        current.TrackUnmuted += (_, e) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            { UpdateSpeaker(); Changed?.Invoke(); }
        };
        current.TrackUnpublished += (_, e) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            {
                var preferenceKey = e.Participant.Identity + "|"
                    + e.Publication.Source.ToString();
                // The preference is removed only if it still names this sid, so a newer preference
                // for the same key survives.
                if (preferredAudio.TryGetValue(preferenceKey, out var preferred)
                    && preferred == e.Publication.Sid)
                    preferredAudio.TryRemove(preferenceKey, out var _);
                StopReceiver(e.Publication.Sid);
                SyncSubscriptions();
                UpdateSpeaker();
                Changed?.Invoke();
            }
        };
        current.ParticipantDisconnected += (_, participant) =>
        {
            if (epoch == generation && ReferenceEquals(room, current))
            {
                ParticipantPresence?.Invoke(participant.Identity, false);
                UpdateSpeaker();
                Changed?.Invoke();
                RosterInvalidated?.Invoke(slug);
            }
        };
        current.ConnectionStateChanged += (_, state) =>
        {
            if (epoch != generation || !ReferenceEquals(room, current)) return;
            // Any state other than connected stops transmission.
            if (!Connected) StopTransmit();
            Changed?.Invoke();
        };
        current.Disconnected += (_, reason) =>
        {
            if (epoch != generation || !ReferenceEquals(room, current)) return;
            // Underscores are removed and case is ignored, so enum names spelled DuplicateIdentity
            // or DUPLICATE_IDENTITY both match.
            if (reason.ToString().Replace("_", "")
                .Equals("DuplicateIdentity", StringComparison.OrdinalIgnoreCase))
            {
                StopTransmit();
                Displaced?.Invoke();
            }
        };
        current.DataReceived += (_, data) =>
        {
            if (epoch != generation || !ReferenceEquals(room, current)) return;
            var remote = data.Participant as RemoteParticipant;
            // Every packet is offered to the UI hint check, which decides whether the roster must
            // be refreshed.
            if (MainWindow.AcceptUiHint(
                    data.Data, data.Topic, slug, data.Participant == null, remote != null && Eligible(remote)))
                RosterInvalidated?.Invoke(slug);
            // Only server-sent packets (no participant) on the moderation topic under 4096 bytes
            // are parsed; malformed JSON is ignored, and the return keeps them out of the
            // connection check.
            if (data.Participant == null && data.Topic == "cyvitec.moderation"
                && data.Data.Length < 4096)
            {
                try
                {
                    var message = JObject.Parse(Encoding.UTF8.GetString(data.Data));
                    if (EndTxApplies(message, ChannelSlug, current.LocalParticipant?.Sid, microphonePublicationSid))
                    {
                        StopTransmit();
                        TransmitEnded?.Invoke();
                    }
                } catch { }
                return;
            }
            // Session displacement is accepted only from the server on the connection topic.
            if (data.Participant != null || data.Topic != "cyvitec.connection") return;
            try
            {
                if ((string?)JObject.Parse(Encoding.UTF8.GetString(data.Data))["type"] == "session_displaced")
                {
                    StopTransmit();
                    Displaced?.Invoke();
                }
            }
            catch { }
        };
        // Automatic subscription is off, so SyncSubscriptions alone chooses what is subscribed;
        // url and token must be present in the grant.
        await current.ConnectAsync((string)grant["url"]!, (string)grant["token"]!,
            new RoomOptions { AutoSubscribe = false });
        // The room may have been replaced while connecting; in that case nothing more is done.
        if (epoch != generation || !ReferenceEquals(room, current)) return;
        SyncSubscriptions();
        Changed?.Invoke();
        // Voice activation opens capture at once without keying (begin is false).
        if (VoiceActivation && CanPublish) await StartTransmit(false);
    }
    /// <summary>
    /// No canSubscribe or an audio_record room makes nobody eligible; outside shared_ptt everyone
    /// is eligible; in shared_ptt the participant's metadata channelSlug must equal ChannelSlug,
    /// and invalid JSON makes the participant ineligible.
    /// </summary>
    public bool Eligible(RemoteParticipant participant)
    {
        if (Grant?["permissions"]?["canSubscribe"]?.Value<bool>() != true
            || (string?)Grant?["roomType"] == "audio_record")
            return false;
        if ((string?)Grant?["transportMode"] != "shared_ptt") return true;
        try
        {
            return (string?)JObject.Parse(
                participant.Metadata ?? "{}")["channelSlug"] == ChannelSlug;
        }
        catch { return false; }
    }
    /// <summary>
    /// Participants and publications are copied to arrays so concurrent room changes do not break
    /// the iteration.
    /// </summary>
    public void SyncSubscriptions()
    {
        var active = room;
        if (active == null) return;
        foreach (var participant in active.RemoteParticipants.Values.ToArray())
            foreach (var trackPublication in participant.TrackPublications.Values.ToArray())
                if (trackPublication is RemoteTrackPublication publication)
                {
                    var allow = Eligible(participant);
                    if (trackPublication.Kind == TrackKind.KindAudio)
                    {
                        var preferenceKey = participant.Identity + "|"
                            + trackPublication.Source.ToString();
                        // The first audio sid seen for an identity|source key becomes preferred;
                        // if that sid is no longer among the participant's publications, the
                        // current one takes over. Example: with A preferred and B present, after A
                        // is unpublished, visiting B makes B preferred.
                        var preferredSid = preferredAudio.GetOrAdd(
                            preferenceKey, trackPublication.Sid);
                        if (!participant.TrackPublications.ContainsKey(preferredSid))
                        {
                            preferredAudio[preferenceKey] = trackPublication.Sid;
                            preferredSid = trackPublication.Sid;
                        }
                        // Only the preferred audio publication may be subscribed; other kinds
                        // depend on eligibility alone.
                        allow &= preferredSid == trackPublication.Sid;
                    }
                    if (receivers.TryGetValue(trackPublication.Sid, out var activeReceiver))
                        activeReceiver.Allowed = allow;
                    // SetSubscribed is called only when the allowed state changes or the sid is
                    // new, so repeated syncs send nothing.
                    if (!subscriptionStates.TryGetValue(trackPublication.Sid, out var old)
                        || old != allow)
                    { subscriptionStates[trackPublication.Sid] = allow;
                      publication.SetSubscribed(allow); }
                    if (allow && trackPublication.Track is RemoteTrack remoteTrack
                        && trackPublication.Kind == TrackKind.KindAudio)
                    {
                        // A receiver counts as healthy when its task has not completed and it has
                        // no output or its output is not stopped; healthy receivers are left
                        // alone.
                        if (receivers.TryGetValue(trackPublication.Sid, out var receiver)
                            && !(receiver.Task?.IsCompleted ?? false)
                            && (receiver.Output == null
                                || receiver.Output.PlaybackState
                                    != PlaybackState.Stopped)) continue;
                        // Restarts of one sid are spaced at least 5 seconds apart.
                        if (receiverAttempts.TryGetValue(trackPublication.Sid, out var previous)
                            && (DateTime.UtcNow - previous).TotalSeconds < 5) continue;
                        receiverAttempts[trackPublication.Sid] = DateTime.UtcNow;
                        try
                        {
                            // The old receiver is removed first, because StartReceiver returns
                            // early when the sid is still registered.
                            StopReceiver(trackPublication.Sid);
                            StartReceiver(remoteTrack, publication, participant);
                        }
                        catch (Exception ex)
                        { Status?.Invoke("Pemulihan RX: " + ex.Message); }
                    }
                }
        UpdateSpeaker();
    }
    /// <summary>
    /// Edits the stored grant in place, which assumes it has a permissions object; losing publish
    /// rights stops transmission.
    /// </summary>
    public void ApplyPermissions(bool canPublish, bool canSubscribe)
    {
        if (Grant == null) return;
        Grant["permissions"]!["canPublish"] = canPublish;
        Grant["permissions"]!["canSubscribe"] = canSubscribe;
        if (!canPublish) StopTransmit();
        SyncSubscriptions(); ApplyVolume();
    }
    public void ApplyVolume()
    {
        // Muted output gets 0; otherwise TxOutputVolume while transmitting and OutputVolume
        // otherwise, clamped to 0..1, so 1.4 becomes 1.
        lock (playbackLock) foreach (var receiver in receivers.Values)
            if (receiver.Output != null)
                receiver.Output.Volume = OutputMuted ? 0
                    : Math.Max(0, Math.Min(1,
                        transmitting ? TxOutputVolume : OutputVolume));
    }
    /// <summary>
    /// Registration happens under playbackLock: a sid already present or a non-preferred
    /// publication is refused, and receivers of the same identity and source are stopped. Stream
    /// handlers are attached after the lock is released.
    /// </summary>
    private void StartReceiver(RemoteTrack remoteTrack, RemoteTrackPublication publication,
        RemoteParticipant participant)
    {
        Receiver receiver;
        // Frames arriving after generation changes are dropped.
        var receiverEpoch = generation;
        lock (playbackLock)
        {
            if (receivers.ContainsKey(publication.Sid)) return;
            var preferenceKey = participant.Identity + "|"
                + publication.Source.ToString();
            if (preferredAudio.TryGetValue(preferenceKey, out var preferred)
                && preferred != publication.Sid) return;
            preferredAudio[preferenceKey] = publication.Sid;
            foreach (var old in receivers.Where(pair =>
                pair.Value.Identity == participant.Identity
                && pair.Value.Source == publication.Source).Select(pair => pair.Key).ToArray())
                StopReceiver(old);
            // Jingle metadata or a stereo grant gives two channels, otherwise one.
            var channels = ParticipantRules.Jingle(
                        new JObject { ["metadata"] = participant.Metadata }) ? 2
                    : Grant?["audioStereo"]?.Value<bool>() == true ? 2 : 1;
            receiver = new Receiver(remoteTrack, OutputDevice, channels, !receiveWithoutPlayback);
            receiver.Identity = participant.Identity; receiver.Source = publication.Source;
            receivers[publication.Sid] = receiver;
            // The identity's list of streams is rebuilt from the receivers now registered.
            receiverStreams[receiver.Identity] = receivers.Values.Where(
                r => r.Identity == receiver.Identity).ToArray();
            ApplyVolume();
        }
        WakePlayout();
        // Continuations run asynchronously, so nothing awaiting the task runs inline on the thread
        // that ends the stream.
        var ended = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The task completes on stream end or on a frame error, which lets SyncSubscriptions
        // notice the receiver and restart it.
        receiver.Task = ended.Task;
        receiver.Allowed = Eligible(participant);
        receiver.Stream.StreamEnded += () => ended.TrySetResult(true);
        receiver.Stream.FrameReceived += frame =>
        {
            if (receiverEpoch != generation
                || receiver.Cancellation.IsCancellationRequested) return;
            // A receiver no longer allowed stays registered but discards its buffered audio.
            if (!receiver.Allowed)
            {
                receiver.Clear();
                return;
            }
            try
            {
                System.ReadOnlySpan<short> pcm = frame.Frame.Data;
                // Interleaved shorts are copied into bytes, two per sample; 960 stereo frames are
                // 1920 shorts and 3840 bytes.
                var raw = new byte[pcm.Length * 2];
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm).CopyTo(raw);
                if (RecordAudioEnabled?.Invoke() == true)
                    RecordAudio?.Invoke(receiver.Identity, raw,
                        frame.Frame.NumChannels);
                var decoded = receiver.Enqueue(pcm, raw);
                DecodedLevel?.Invoke(receiver.Identity, decoded);
                // Counted only after the frame has been enqueued without error.
                ReceivedFrames++;
            }
            catch (Exception exception) { ended.TrySetResult(true);
                Status?.Invoke("Audio RX: " + exception.Message); }
        };
    }
    /// <summary>
    /// Removes and disposes the receiver and updates its identity's stream list; an unknown sid
    /// does nothing.
    /// </summary>
    private void StopReceiver(string sid)
    {
        lock (playbackLock)
        {
            if (receivers.TryRemove(sid, out var receiver))
            {
                var otherStreams = receivers.Values.Where(
                    r => r.Identity == receiver.Identity).ToArray();
                if (otherStreams.Length != 0)
                    receiverStreams[receiver.Identity] = otherStreams;
                else receiverStreams.TryRemove(receiver.Identity, out _);
                receiver.Dispose();
            }
        }
    }
    private static AudioStream ReceiveStream(RemoteTrack track, int channels) =>
        new(track, 48000, (uint)channels, null, 50, null, null, false);
    private static WaveFormat ReceiveFormat(int channels) => new(48000, 16, channels);
    /// <summary>
    /// begin true keys the microphone; false only publishes the track and, with voice activation,
    /// opens capture. Generation and revision are captured now, so a stop or reconnect before
    /// txLock is acquired cancels this call.
    /// </summary>
    public Task StartTransmit(bool begin = true)
    {
        if (begin && !transmitting)
            publicationRecoveryCount = 0;
        return StartTransmitCore(
            begin, generation, Volatile.Read(ref transmitRevision));
    }
    private async Task StartTransmitCore(bool begin, int epoch, int intent)
    {
        await txLock.WaitAsync();
        try
    {
        // Stale calls return before doing any work.
        if (epoch != generation || intent != transmitRevision) return;
        if (!CanPublish) throw new InvalidOperationException("TX tidak diizinkan.");
        // A track whose capture loop has finished gets its microphone reset, and intent is taken
        // again afterwards, so the final check compares against the revision as it stands after
        // the reset.
        if (track != null && captureTask?.IsCompleted == true)
        {
            await ResetMicrophone();
            intent = transmitRevision;
        }
        if (track == null && !string.IsNullOrEmpty(microphonePublicationSid))
            await UnpublishMicrophone();
        var channels = ((bool?)Grant!["audioStereo"] == true) ? 2 : 1;
        if (track == null)
        {
            // The new track is published muted and unmuted only when keying.
            source = new AudioSource(48000, channels, 200);
            track = source.CreateTrack("microphone");
            track.Mute();
            await PublishMicrophone();
        }
        // Without voice activation, a non-keying call stops after publishing.
        if (!begin && !VoiceActivation) return;
        if (input == null)
        {
            var captureFrames = new CaptureBuffer(channels);
            // As in MicrophoneProbe, noise suppression also cancels the speaker's echo, which is
            // why a speaker change restarts capture (RequiresCaptureRestart).
            var reference = NoiseSuppression ? EchoReference.TryCreate(OutputDevice, m => Status?.Invoke(m)) : null;
            var processing = NoiseSuppression || AutomaticGain ? new NativeAudioProcessing(NoiseSuppression, AutomaticGain, reference != null) : null;
            var processor = new StereoInputProcessor();
            microphoneFrames = captureFrames;
            AudioDiagnostics.Write("capture-open", new JObject
            {
                ["noise"] = NoiseSuppression, ["agc"] = AutomaticGain,
                ["voiceActivation"] = VoiceActivation,
                ["inputIndex"] = InputDevice, ["outputIndex"] = OutputDevice,
                ["channels"] = channels
            });
            // The capture loop frees processing and reference; until it runs a failed open does.
            try
            {
                // The factory, when set, replaces the shared capture device.
                input = captureFactoryForTests?.Invoke(InputDevice, channels)
                    ?? new SharedAudioCapture(InputDevice, channels);
            }
            catch { processing?.Dispose(); reference?.Dispose(); throw; }
            input.DataAvailable += (s, e) =>
            {
                if (epoch != generation)
                    return;
                try
                {
                    // Bytes become 16-bit samples, so 3840 bytes are 1920 samples, 960 per channel
                    // in stereo.
                    var samples = e.BytesRecorded / 2;
                    var buffer = new short[samples];
                    Buffer.BlockCopy(e.Buffer, 0, buffer, 0, samples * 2);
                    // Noise suppression and gain control, then the stereo processor and the
                    // microphone gain, as in LocalRecorder; the meters see what is sent.
                    if (reference != null) processing!.ProcessReverse(reference.Read(samples / channels, channels), channels);
                    processing?.Process(buffer, channels);
                    processor.Process(buffer, channels, InputProcessing, InputGain);
                    // Samples are queued for sending only while transmitting, but metering always
                    // runs so the level is visible before keying.
                    if (transmitting)
                        captureFrames.Enqueue(buffer, samples);
                    Meter(buffer, channels);
                } catch { }
            };
            var captureStop = new CancellationTokenSource();
            captureCancellation = captureStop;
            var ready = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The loop signals ready, then drains whole frames from the buffer and sends each one,
            // mixed with media, while transmitting.
            captureTask = AudioScheduling.Run(() =>
            {
                try
                {
                    ready.TrySetResult(true);
                    // One capture frame: 960 samples per channel is 20 ms at 48 kHz, so 1920 shorts
                    // for stereo.
                    var pcm = new short[960 * channels];
                    while (!captureStop.IsCancellationRequested && epoch == generation)
                    {
                        // The 10 ms timeout lets the loop see cancellation or a generation change
                        // even when no data arrives.
                        captureFrames.Wait.WaitOne(10);
                        if (captureStop.IsCancellationRequested || epoch != generation)
                            break;
                        try
                        {
                            while (captureFrames.TryRead(pcm))
                                if (transmitting && source != null)
                                {
                                    MixMedia(pcm, channels);
                                    source.CaptureFrame(pcm, channels);
                                    SentFrames++;
                                }
                        }
                        catch (Exception ex) { Status?.Invoke("Pengirim audio: " + ex.Message); }
                    }
                }
                catch (Exception ex) { ready.TrySetException(ex); }
                finally
                {
                    // Shared fields are cleared only if they still belong to this loop, so a newer
                    // capture keeps its own.
                    if (ReferenceEquals(microphoneFrames, captureFrames))
                        microphoneFrames = null;
                    if (ReferenceEquals(captureCancellation, captureStop))
                        captureCancellation = null;
                    captureStop.Dispose();
                    processing?.Dispose(); reference?.Dispose();
                }
            });
            input.RecordingStopped += (s, e) =>
            {
                captureFrames.NotifyStop();
                // The loop may already have disposed the token source, which raises
                // ObjectDisposedException here.
                try { captureStop.Cancel(); } catch (ObjectDisposedException) { }
            };
            // Recording starts only after the loop runs, so the first buffers have a consumer.
            await ready.Task;
            input.StartRecording();
        }
        // A stop, reconnect or lost permission during the awaits aborts the start; capture is
        // closed unless voice activation keeps it open.
        if (epoch != generation || intent != transmitRevision || !CanPublish)
        { if (!VoiceActivation) await CloseCapture(); return; }
        if (!begin) return;
        // The track is unmuted before transmitting is set, and volumes switch to the transmit
        // level.
        track.Unmute(); transmitting = true; ApplyVolume();
        UpdateSpeaker(); Changed?.Invoke();
    }
        catch
    {
            // Any failure tears everything down, including the published track, so the next start
            // rebuilds the source and track from scratch; the exception is then rethrown.
            StopTransmit();
            await CloseCapture();
            try { await UnpublishMicrophone(); }
            catch (Exception ex) { Status?.Invoke("Pembersihan mikrofon: " + ex.Message); }
            track?.Dispose();
            source?.Dispose();
            track = null;
            source = null;
            throw;
        }
        finally { txLock.Release(); }
    }
    public void StopTransmit()
    {
        // The revision is incremented first so a StartTransmitCore in progress fails its intent
        // check.
        Interlocked.Increment(ref transmitRevision);
        transmitting = false;
        try { track?.Mute(); source?.ClearQueue(); } catch (ObjectDisposedException) { }
        microphoneFrames?.Clear();
        ApplyVolume(); UpdateSpeaker(); Changed?.Invoke();
        // With push-to-talk, idle capture is released in the background, given the generation and
        // revision of this stop.
        if (!VoiceActivation && input != null)
        {
            var epoch = generation;
            var revision = Volatile.Read(ref transmitRevision);
            idleCaptureCleanup = Task.Run(() =>
                ReleaseIdleCapture(epoch, revision));
        }
    }
}
