// Stands in for the LiveKit .NET client: participants, track publications and publish options.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LiveKit.Proto;

namespace LiveKit.Rtc;

public abstract class Participant
{
    internal readonly Dictionary<string, TrackPublication> Publications = new();
    internal Participant(string sid, string identity, string name, string metadata)
    { Sid = sid; Identity = identity; Name = name; Metadata = metadata; }
    public string Sid { get; }
    public string Identity { get; }
    public string Name { get; }
    public string Metadata { get; }
    /// <summary>A snapshot keyed by publication sid.</summary>
    public IReadOnlyDictionary<string, TrackPublication> TrackPublications
    { get { lock (Room.Sync) return new Dictionary<string, TrackPublication>(Publications); } }
}

/// <summary>This connection's own participant; its identity, name and metadata come from the token.</summary>
public sealed class LocalParticipant : Participant
{
    internal readonly Room Room;
    internal LocalParticipant(Room room, string identity, string name, string metadata)
        : base(Room.NewSid("PA_"), identity, name, metadata) => Room = room;

    public Task<LocalTrackPublication> PublishTrackAsync(LocalAudioTrack track, TrackPublishOptions options)
    {
        lock (Room.Sync) return Task.FromResult(Room.Publish(this, track, options ?? new TrackPublishOptions()));
    }

    public Task UnpublishTrackAsync(string sid)
    {
        lock (Room.Sync)
        {
            if (sid == null || !Publications.TryGetValue(sid, out var publication))
                throw new InvalidOperationException("No track is published under " + sid + ".");
            Room.Withdraw((LocalTrackPublication)publication);
        }
        return Task.CompletedTask;
    }
}

/// <summary>Another connection's participant as this room sees it.</summary>
public sealed class RemoteParticipant : Participant
{
    internal RemoteParticipant(LocalParticipant other) : base(other.Sid, other.Identity, other.Name, other.Metadata) { }
}

public abstract class TrackPublication
{
    internal TrackPublication(string sid, string name, TrackSource source) { Sid = sid; Name = name; Source = source; }
    public string Sid { get; }
    internal string Name { get; }
    public TrackKind Kind => TrackKind.KindAudio;
    public TrackSource Source { get; }
    public bool IsMuted { get; internal set; }
    /// <summary>The published track; on a remote publication only while it is subscribed.</summary>
    public Track Track { get; internal set; }
}

public sealed class LocalTrackPublication : TrackPublication
{
    internal readonly Room Room;
    /// <summary>This publication as each other room in the session sees it.</summary>
    internal readonly List<RemoteTrackPublication> Mirrors = new();
    internal LocalTrackPublication(Room room, LocalAudioTrack track, TrackSource source)
        : base(Room.NewSid("TR_"), track.Name, source)
    { Room = room; Track = track; IsMuted = track.Muted; }
}

public sealed class RemoteTrackPublication : TrackPublication
{
    internal readonly Room Viewer;
    internal readonly RemoteParticipant Participant;
    internal readonly LocalTrackPublication Origin;
    /// <summary>False once the publisher has withdrawn the track or either side has left.</summary>
    internal bool Offered = true;
    internal RemoteTrackPublication(LocalTrackPublication origin, Room viewer, RemoteParticipant participant)
        : base(origin.Sid, origin.Name, origin.Source)
    { Origin = origin; Viewer = viewer; Participant = participant; IsMuted = origin.IsMuted; }

    public void SetSubscribed(bool subscribed)
    {
        lock (Room.Sync)
            if (subscribed) Viewer.Subscribe(this);
            else Viewer.Unsubscribe(this);
    }
}

/// <summary>
/// Publish options. Samples travel between rooms as PCM with no codec in between, so DTX, RED and the
/// bitrate are kept as given but have nothing to shape; Source names the publication's source.
/// </summary>
public sealed class TrackPublishOptions
{
    public TrackSource Source { get; set; }
    public bool? Dtx { get; set; }
    public bool? Red { get; set; }
    public AudioEncodingOptions AudioEncoding { get; set; }
}

public sealed class AudioEncodingOptions
{
    public uint MaxBitrate { get; set; }
}
