// Stands in for the LiveKit .NET client: connection statistics.
using System.Collections.Generic;

namespace LiveKit.Rtc;

/// <summary>
/// One transport entry per direction, with the PCM bytes actually sent and received. Rooms in one process
/// have no network path between them, so no candidate pair (and no round-trip time) is reported.
/// </summary>
public sealed class RtcStats
{
    internal RtcStats(ulong sent, ulong received)
    {
        PublisherStats = new List<RtcStatsEntry> { new() { Transport = new TransportEntry { Transport_ = new TransportStats { BytesSent = sent } } } };
        SubscriberStats = new List<RtcStatsEntry> { new() { Transport = new TransportEntry { Transport_ = new TransportStats { BytesReceived = received } } } };
    }
    public List<RtcStatsEntry> PublisherStats { get; }
    public List<RtcStatsEntry> SubscriberStats { get; }
}

public sealed class RtcStatsEntry
{
    public TransportEntry Transport { get; init; }
    public CandidatePairEntry CandidatePair { get; init; }
}

public sealed class TransportEntry { public TransportStats Transport_ { get; init; } }
public sealed class TransportStats
{
    public ulong BytesSent { get; init; }
    public ulong BytesReceived { get; init; }
}
public sealed class CandidatePairEntry { public CandidatePairStats CandidatePair_ { get; init; } }
public sealed class CandidatePairStats { public double CurrentRoundTripTime { get; init; } }
