// Stands in for the LiveKit .NET client: rooms joined within one process, with no media server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveKit.Proto;

namespace LiveKit.Rtc;

public sealed class RoomOptions
{
    public bool AutoSubscribe { get; set; } = true;
}

public class TrackEventArgs : EventArgs
{
    internal TrackEventArgs(RemoteTrackPublication publication, RemoteParticipant participant)
    { Publication = publication; Participant = participant; }
    public RemoteTrackPublication Publication { get; }
    public RemoteParticipant Participant { get; }
}

/// <summary>Raised by TrackSubscribed and TrackUnsubscribed.</summary>
public sealed class TrackSubscribedEventArgs : TrackEventArgs
{
    internal TrackSubscribedEventArgs(RemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
        : base(publication, participant) => Track = track;
    public RemoteTrack Track { get; }
}

public sealed class ActiveSpeakersChangedEventArgs : EventArgs
{
    internal ActiveSpeakersChangedEventArgs(IReadOnlyList<Participant> speakers) => Speakers = speakers;
    public IReadOnlyList<Participant> Speakers { get; }
}

public sealed class DataPacketReceivedEventArgs : EventArgs
{
    public byte[] Data { get; init; }
    public string Topic { get; init; }
    /// <summary>Null when the server sent the packet.</summary>
    public Participant Participant { get; init; }
}

/// <summary>
/// A connection to a room. Connections in this process with the same url and the same room (the token's
/// video.room claim) form one session: each sees the others as remote participants (identity, name and
/// metadata from their tokens), is offered their published tracks, and receives the audio of the tracks
/// it subscribes to. Events reach the handlers in order on a worker thread, as from the native event loop.
/// </summary>
public sealed class Room : IDisposable
{
    /// <summary>Guards every room, participant, publication and track.</summary>
    internal static readonly object Sync = new();
    static readonly Dictionary<string, Session> Sessions = new();
    static long lastSid;
    /// <summary>A session member counts as an active speaker until this long after its last audible frame.</summary>
    const long SpeakerHoldMilliseconds = 500;
    /// <summary>About -60 dBFS: a frame with a louder sample is audible.</summary>
    const int AudibleSample = 32;

    Session session;
    RoomOptions options;
    LocalParticipant local;
    readonly Dictionary<string, RemoteParticipant> remotes = new();
    ConnectionState state = ConnectionState.ConnDisconnected;
    ulong bytesSent, bytesReceived;
    long lastHeard;
    Task events = Task.CompletedTask;

    public event EventHandler<TrackSubscribedEventArgs> TrackSubscribed;
    public event EventHandler<TrackSubscribedEventArgs> TrackUnsubscribed;
    public event EventHandler<TrackEventArgs> TrackPublished;
    public event EventHandler<TrackEventArgs> TrackUnpublished;
    public event EventHandler<TrackEventArgs> TrackMuted;
    public event EventHandler<TrackEventArgs> TrackUnmuted;
    public event EventHandler<RemoteParticipant> ParticipantConnected;
    public event EventHandler<RemoteParticipant> ParticipantDisconnected;
    public event EventHandler<ActiveSpeakersChangedEventArgs> ActiveSpeakersChanged;
    public event EventHandler<ConnectionState> ConnectionStateChanged;
    public event EventHandler<DisconnectReason> Disconnected;
    // Metadata updates and server data packets come from the LiveKit server's API, which this process
    // does not have, and no participant here publishes data: these two are never raised.
    public event EventHandler<Participant> ParticipantMetadataChanged;
    public event EventHandler<DataPacketReceivedEventArgs> DataReceived;

    public ConnectionState ConnectionState { get { lock (Sync) return state; } }
    public LocalParticipant LocalParticipant { get { lock (Sync) return local; } }
    /// <summary>A snapshot keyed by identity.</summary>
    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants
    { get { lock (Sync) return new Dictionary<string, RemoteParticipant>(remotes); } }

    internal static string NewSid(string prefix) => prefix + Interlocked.Increment(ref lastSid);

    public Task ConnectAsync(string url, string token, RoomOptions options)
    {
        var claims = ReadToken(token);
        var key = url?.TrimEnd('/') + "\n" + claims.Room;
        lock (Sync)
        {
            if (state == ConnectionState.ConnConnected) throw new InvalidOperationException("The room is already connected.");
            // As the server does, a second connection with the same identity displaces the first.
            if (Sessions.TryGetValue(key, out var existing))
                existing.Members.FirstOrDefault(m => m.local.Identity == claims.Identity)?.Leave(DisconnectReason.DuplicateIdentity);
            if (!Sessions.TryGetValue(key, out session)) Sessions[key] = session = new Session(key);
            this.options = options ?? new RoomOptions();
            local = new LocalParticipant(this, claims.Identity, claims.Name, claims.Metadata);
            bytesSent = bytesReceived = 0;
            foreach (var member in session.Members)
            {
                // Those already present are part of the joining room's first state; they learn of the newcomer.
                remotes[member.local.Identity] = new RemoteParticipant(member.local);
                foreach (LocalTrackPublication publication in member.local.Publications.Values) Offer(publication, false);
                var newcomer = new RemoteParticipant(local);
                member.remotes[local.Identity] = newcomer;
                member.Post(() => member.ParticipantConnected?.Invoke(member, newcomer));
            }
            session.Members.Add(this);
            state = ConnectionState.ConnConnected;
            Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnConnected));
        }
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        lock (Sync) Leave(DisconnectReason.ClientInitiated);
        return Task.CompletedTask;
    }

    public void Dispose() => DisconnectAsync();

    /// <summary>PCM bytes this connection sent on its published tracks and received on its subscriptions.</summary>
    public Task<RtcStats> GetRtcStatsAsync()
    {
        lock (Sync) return Task.FromResult(new RtcStats(bytesSent, bytesReceived));
    }

    /// <summary>Called under Sync, as are all the methods below.</summary>
    void Post(Action raise) => events = events.ContinueWith(_ => raise(), TaskScheduler.Default);

    void Leave(DisconnectReason reason)
    {
        if (state != ConnectionState.ConnConnected) return;
        foreach (LocalTrackPublication publication in local.Publications.Values.ToList()) Withdraw(publication);
        session.Members.Remove(this);
        foreach (var member in session.Members)
            if (member.remotes.Remove(local.Identity, out var gone))
                member.Post(() => member.ParticipantDisconnected?.Invoke(member, gone));
        // This room's own subscriptions end with it.
        foreach (var participant in remotes.Values)
        {
            foreach (RemoteTrackPublication mirror in participant.Publications.Values)
            {
                mirror.Origin.Mirrors.Remove(mirror);
                mirror.Offered = false;
                (mirror.Track as AudioTrack)?.End();
                mirror.Track = null;
            }
            participant.Publications.Clear();
        }
        remotes.Clear();
        session.Forget(this);
        session = null;
        state = ConnectionState.ConnDisconnected;
        Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnDisconnected));
        Post(() => Disconnected?.Invoke(this, reason));
    }

    internal LocalTrackPublication Publish(LocalParticipant owner, LocalAudioTrack track, TrackPublishOptions options)
    {
        if (owner != local || state != ConnectionState.ConnConnected) throw new InvalidOperationException("The room is not connected.");
        if (track.Publication != null) throw new InvalidOperationException("The track is already published.");
        var publication = new LocalTrackPublication(this, track, options.Source);
        track.Publication = publication;
        local.Publications[publication.Sid] = publication;
        foreach (var member in session.Members)
            if (member != this) member.Offer(publication, true);
        return publication;
    }

    internal void Withdraw(LocalTrackPublication publication)
    {
        local.Publications.Remove(publication.Sid);
        ((LocalAudioTrack)publication.Track).Publication = null;
        foreach (var mirror in publication.Mirrors) mirror.Viewer.Retract(mirror);
        publication.Mirrors.Clear();
    }

    /// <summary>Shows another member's publication to this room.</summary>
    void Offer(LocalTrackPublication publication, bool announce)
    {
        var participant = remotes[publication.Room.local.Identity];
        var mirror = new RemoteTrackPublication(publication, this, participant);
        participant.Publications[mirror.Sid] = mirror;
        publication.Mirrors.Add(mirror);
        var e = new TrackEventArgs(mirror, participant);
        if (announce) Post(() => TrackPublished?.Invoke(this, e));
        if (options.AutoSubscribe) Subscribe(mirror);
    }

    void Retract(RemoteTrackPublication mirror)
    {
        Unsubscribe(mirror);
        mirror.Offered = false;
        mirror.Participant.Publications.Remove(mirror.Sid);
        var e = new TrackEventArgs(mirror, mirror.Participant);
        Post(() => TrackUnpublished?.Invoke(this, e));
    }

    internal void Subscribe(RemoteTrackPublication mirror)
    {
        if (!mirror.Offered || mirror.Track != null) return;
        var track = new AudioTrack(mirror.Name);
        mirror.Track = track;
        var e = new TrackSubscribedEventArgs(track, mirror, mirror.Participant);
        Post(() => TrackSubscribed?.Invoke(this, e));
    }

    internal void Unsubscribe(RemoteTrackPublication mirror)
    {
        if (mirror.Track is not AudioTrack track) return;
        mirror.Track = null;
        track.End();
        var e = new TrackSubscribedEventArgs(track, mirror, mirror.Participant);
        Post(() => TrackUnsubscribed?.Invoke(this, e));
    }

    internal static void SetMuted(LocalAudioTrack track, bool muted)
    {
        lock (Sync)
        {
            if (track.Muted == muted) return;
            track.Muted = muted;
            if (track.Publication is not LocalTrackPublication publication) return;
            publication.IsMuted = muted;
            foreach (var mirror in publication.Mirrors)
            {
                mirror.IsMuted = muted;
                var viewer = mirror.Viewer;
                var e = new TrackEventArgs(mirror, mirror.Participant);
                viewer.Post(() => (muted ? viewer.TrackMuted : viewer.TrackUnmuted)?.Invoke(viewer, e));
            }
        }
    }

    /// <summary>
    /// Hands a frame of a source to every room subscribed to one of its published, unmuted tracks, and
    /// counts it as sent by the publisher and received by the subscriber. Streams get it outside the lock.
    /// </summary>
    internal static void Deliver(AudioSource source, AudioFrame frame)
    {
        var length = frame.SamplesPerChannel * frame.NumChannels;
        var bytes = (ulong)length * 2;
        var audible = false;
        for (var i = 0; i < length && !audible; i++) audible = Math.Abs((int)frame.Data[i]) > AudibleSample;
        var streams = new List<AudioStream>();
        lock (Sync)
        {
            foreach (var track in source.Tracks)
            {
                if (track.Muted || track.Publication is not LocalTrackPublication publication) continue;
                var owner = publication.Room;
                owner.bytesSent += bytes;
                if (audible) owner.session.Heard(owner);
                foreach (var mirror in publication.Mirrors)
                    if (mirror.Track is AudioTrack received)
                    {
                        mirror.Viewer.bytesReceived += bytes;
                        streams.AddRange(received.Streams);
                    }
            }
        }
        foreach (var stream in streams) stream.Push(frame);
    }

    /// <summary>Reads the token's claims without verifying it: sub, name, metadata and video.room.</summary>
    static (string Identity, string Name, string Metadata, string Room) ReadToken(string token)
    {
        var parts = token?.Split('.');
        if (parts == null || parts.Length != 3) throw new ArgumentException("The token is not a JWT.", nameof(token));
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        using var json = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
        static string Text(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var claims = json.RootElement;
        var identity = Text(claims, "sub");
        var room = claims.ValueKind == JsonValueKind.Object && claims.TryGetProperty("video", out var video) ? Text(video, "room") : null;
        if (string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(room))
            throw new InvalidOperationException("The token names no identity or no room.");
        return (identity, Text(claims, "name"), Text(claims, "metadata"), room);
    }

    /// <summary>The connections sharing one url and room, and who of them is speaking.</summary>
    sealed class Session
    {
        internal readonly List<Room> Members = new();
        readonly string key;
        readonly List<Room> speakers = new();
        Timer expiry;
        internal Session(string key) => this.key = key;

        internal void Heard(Room member)
        {
            member.lastHeard = Environment.TickCount64;
            if (speakers.Contains(member)) return;
            speakers.Add(member);
            Announce();
            expiry ??= new Timer(_ => Expire(), null, 100, 100);
        }

        void Expire()
        {
            lock (Sync)
            {
                var now = Environment.TickCount64;
                if (speakers.RemoveAll(s => now - s.lastHeard > SpeakerHoldMilliseconds) > 0) Announce();
                if (speakers.Count == 0) { expiry?.Dispose(); expiry = null; }
            }
        }

        internal void Forget(Room member)
        {
            if (speakers.Remove(member)) Announce();
            if (Members.Count > 0) return;
            Sessions.Remove(key);
            expiry?.Dispose(); expiry = null;
        }

        /// <summary>Each member gets the speakers as its own participants: itself, or the other room's remote participant.</summary>
        void Announce()
        {
            foreach (var member in Members)
            {
                var e = new ActiveSpeakersChangedEventArgs(speakers
                    .Select(s => s == member ? member.local : (Participant)member.remotes.GetValueOrDefault(s.local.Identity))
                    .Where(p => p != null).ToList());
                member.Post(() => member.ActiveSpeakersChanged?.Invoke(member, e));
            }
        }
    }
}
