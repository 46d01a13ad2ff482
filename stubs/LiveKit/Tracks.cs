// Stands in for the LiveKit .NET client: local and remote audio tracks.
using System.Collections.Generic;
using LiveKit.Proto;

namespace LiveKit.Rtc;

public abstract class Track
{
    internal Track(string name) => Name = name;
    internal string Name { get; }
    public TrackKind Kind => TrackKind.KindAudio;
}

/// <summary>A track fed by an AudioSource; it can be published in one room at a time.</summary>
public sealed class LocalAudioTrack : Track, System.IDisposable
{
    internal readonly AudioSource Source;
    internal LocalTrackPublication Publication;
    internal bool Muted;
    internal LocalAudioTrack(string name, AudioSource source) : base(name) => Source = source;
    public bool IsMuted { get { lock (Room.Sync) return Muted; } }
    public void Mute() => Room.SetMuted(this, true);
    public void Unmute() => Room.SetMuted(this, false);

    /// <summary>A disposed track is withdrawn from its room and no longer fed by its source.</summary>
    public void Dispose()
    {
        lock (Room.Sync)
        {
            if (Publication != null) Publication.Room.Withdraw(Publication);
            Source.Tracks.Remove(this);
        }
    }
}

public abstract class RemoteTrack : Track
{
    internal RemoteTrack(string name) : base(name) { }
}

/// <summary>A subscribed remote audio track: what its publisher sends reaches the streams opened on it.</summary>
public sealed class AudioTrack : RemoteTrack
{
    internal readonly List<AudioStream> Streams = new();
    internal bool Ended;
    internal AudioTrack(string name) : base(name) { }

    /// <summary>Ends the track and every stream on it (unsubscribed, withdrawn or disconnected).</summary>
    internal void End()
    {
        Ended = true;
        foreach (var stream in Streams) stream.End();
        Streams.Clear();
    }
}
