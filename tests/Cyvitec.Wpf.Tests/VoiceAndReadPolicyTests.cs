/*
 * Covers three timing state machines whose time is set explicitly. A voice gate opens on level and
 * holds through short pauses. A policy decides when feedback is read and backs off after failures.
 * Per-kind sync state tracks claims, invalidations, failures and gaps in event sequence numbers.
 * Each test fixes a base instant and steps it by hand, so results never depend on the real clock.
 */
using System;
using Cyvitec.Wpf;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class VoiceGateTests
{
    static readonly DateTime T = new DateTime(2026, 10, 11, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void PauseBetweenWordsKeepsTheGateOpenForTheHold()
    {
        var gate = new VoiceGate();
        // Level 0.05 is under the 0.1 threshold.
        Assert.False(gate.Update(0.05, 0.1, T));
        Assert.True(gate.Update(0.2, 0.1, T));
        // After speech the gate stays open for 349 ms of silence and closes at 350, so the default
        // hold is 350 ms.
        Assert.True(gate.Update(0, 0.1, T.AddMilliseconds(349)));
        Assert.False(gate.Update(0, 0.1, T.AddMilliseconds(350)));
        gate.Reset();
        Assert.False(gate.Update(0, 0.1, T.AddMilliseconds(351)));
    }

    [Fact]
    public void NoThresholdIsAlwaysOpenAndTheHoldIsCappedAtTwoSeconds()
    {
        var gate = new VoiceGate();
        // A zero threshold keeps the gate open even at level 0.
        Assert.True(gate.Update(0, 0, T));
        Assert.True(gate.Update(0.2, 0.1, T));
        // A requested 5000 ms hold is cut to 2000 ms.
        Assert.True(gate.Update(0, 0.1, T.AddMilliseconds(1999), 5000));
        Assert.False(gate.Update(0, 0.1, T.AddMilliseconds(2000), 5000));
    }
}

public class FeedbackReadPolicyTests
{
    static readonly DateTime T = new DateTime(2026, 10, 20, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ReadsOnChangeOrOfflineFallbackOnly()
    {
        var policy = new FeedbackReadPolicy();
        Assert.True(policy.Due(T, "a", "150", 1, true));
        policy.Complete(T, "a", "150", 1);
        // After Complete, while the last argument is true, neither a new fourth argument nor a day
        // passing makes the read due; a change in the second or third argument does.
        Assert.False(policy.Due(T.AddSeconds(1), "a", "150", 2, true));
        Assert.False(policy.Due(T.AddDays(1), "a", "150", 1, true));
        // With the last argument false, a read falls due again within 5 minutes as a fallback.
        Assert.True(policy.Due(T.AddMinutes(5), "a", "150", 1, false));
        Assert.True(policy.Due(T.AddSeconds(2), "a", "140", 1, true));
        Assert.True(policy.Due(T.AddSeconds(2), "b", "150", 1, true));
    }

    [Fact]
    public void FailuresBackOffAndUnsupportedStopsUntilAvailable()
    {
        var policy = new FeedbackReadPolicy();
        // Each failure doubles the wait from 2 s up to a 30 s cap, measured from the failure time.
        var waits = new[] { 2, 4, 8, 16, 30, 30 };
        foreach (int wait in waits)
        {
            policy.Failed(T);
            Assert.False(policy.Due(T.AddSeconds(wait).AddMilliseconds(-1), "a", "1", 1, true));
            Assert.True(policy.Due(T.AddSeconds(wait), "a", "1", 1, true));
        }
        // A failure flagged true stops reads until Available is called.
        policy.Failed(T, true);
        Assert.False(policy.Due(T.AddDays(1), "a", "1", 1, true));
        policy.Available();
        Assert.True(policy.Due(T.AddDays(1), "a", "1", 1, true));
    }
}

public class EventSyncStateTests
{
    DateTime now = new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ReadIsDueWhenItsKindChangesOrItAgesOut()
    {
        var sync = new EventSyncState(() => now);
        // A Claim succeeds once and is then refused for the same kind.
        Assert.True(sync.Claim("directory", 10_000, 60_000));
        Assert.False(sync.Claim("directory", 10_000, 60_000));
        // Invalidating another kind does not make directory due, and unknown kind names are
        // ignored.
        sync.Invalidate("messages");
        Assert.False(sync.Due("directory", 10_000, 60_000));
        sync.Invalidate("directory", "unknown");
        Assert.Equal(0, sync.Version("unknown"));
        Assert.True(sync.Claim("directory", 10_000, 60_000));
        now = now.AddSeconds(10);
        // Ten seconds after a Claim, directory is due again.
        Assert.True(sync.Due("directory", 10_000, 60_000));
        // SetReady returns true only when the value changes.
        Assert.True(sync.SetReady(true));
        Assert.False(sync.SetReady(true));
        sync.Begin("directory");
        now = now.AddSeconds(10);
        // After Begin, another ten seconds do not make it due.
        Assert.False(sync.Due("directory", 10_000, 60_000));
    }

    [Fact]
    public void SequenceGapsReportMissedEvents()
    {
        var sync = new EventSyncState(() => now);
        int raised = 0;
        // Adds 1 for each event that carries every kind and 100 for any other, so the final total
        // of 4 means four full-kind events.
        sync.Missed += kinds => raised += kinds.Length == EventSyncState.Kinds.Length ? 1 : 100;
        // The first sequence number seen is reported as a gap. The next number, a repeat and null
        // are not; a jump from 6 to 8 and a step back to 2 are. After Reset, the next number
        // counts as a first again.
        Assert.True(sync.ObserveSequence(5));
        Assert.False(sync.ObserveSequence(6));
        Assert.False(sync.ObserveSequence(6));
        Assert.False(sync.ObserveSequence(null));
        Assert.True(sync.ObserveSequence(8));
        Assert.True(sync.ObserveSequence(2));
        sync.Reset();
        Assert.True(sync.ObserveSequence(3));
        Assert.Equal(4, raised);
    }

    [Fact]
    public void FailureBacksOffThenIsDueRegardlessOfVersion()
    {
        var sync = new EventSyncState(() => now);
        sync.Begin("profile");
        sync.Failed("profile");
        now = now.AddMilliseconds(1999);
        // After a failure the kind falls due 2000 ms later, even with thresholds that would
        // otherwise keep it waiting.
        Assert.False(sync.Due("profile", 1_000_000, 1_000_000));
        now = now.AddMilliseconds(1);
        Assert.True(sync.Due("profile", 1_000_000, 1_000_000));
        sync.Begin("profile");
        // Complete clears the failure, so the kind is no longer due.
        sync.Complete("profile");
        Assert.False(sync.Due("profile", 1_000_000, 1_000_000));
    }
}
