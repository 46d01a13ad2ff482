using System;
using System.Collections.Generic;

namespace Cyvitec.Wpf;

// Versions make WebSocket hints race-safe.
sealed class EventSyncState
{
    internal static readonly string[] Kinds = { "directory", "presentation", "messages", "channel_messages", "broadcasts", "blocks", "profile", "connection", "config", "likes", "stage" };
    readonly Func<DateTime> now;
    long revision;
    readonly Dictionary<string, long> versions = new Dictionary<string, long>();
    readonly Dictionary<string, Read> reads = new Dictionary<string, Read>();
    sealed class Read { internal DateTime At, RetryAt; internal long Stamp; internal int Failures; }
    internal EventSyncState(Func<DateTime>? clock = null) { now = clock ?? (() => DateTime.UtcNow); }
    internal bool Ready { get; private set; }
    internal long Version(string kind) => versions.TryGetValue(kind, out long version) ? version : 0;
    long Stamp(string[] kinds) { long value = 0; foreach (string item in kinds) value = Math.Max(value, Version(item)); return value; }
    /// <summary>
    /// Every kind passed gets the same new revision; unknown kinds still use up a revision but are
    /// not stored.
    /// </summary>
    internal void Invalidate(params string[] kinds)
    {
        revision++;
        foreach (string kind in kinds)
            if (Array.IndexOf(Kinds, kind) >= 0) versions[kind] = revision;
    }

    internal bool SetReady(bool value)
    {
        if (Ready == value) return false;
        Ready = value;
        // A change in sync readiness marks every kind as stale, so all reads become due.
        Invalidate(Kinds);
        return true;
    }

    /// <summary>
    /// Raised with every kind when ObserveSequence finds that stream events were missed; it runs
    /// on the thread that observed the sequence.
    /// </summary>
    internal event Action<string[]>? Missed;
    readonly object sequenceLock = new object();
    long? sequence;

    /// <summary>
    /// Follows the stream's event sequence. The first number seen, a jump over one or more
    /// numbers, or a number lower than the last (a restarted server) means changes may have been
    /// missed: returns true and raises Missed. A repeat or a null changes nothing.
    /// </summary>
    internal bool ObserveSequence(long? value)
    {
        if (value == null) return false;
        bool missed;
        lock (sequenceLock)
        {
            if (sequence == value) return false;
            missed = sequence == null || value != sequence + 1;
            sequence = value;
        }
        if (missed) Missed?.Invoke(Kinds);
        return missed;
    }

    internal void Reset()
    {
        Ready = false;
        lock (sequenceLock) sequence = null;
        reads.Clear();
        versions.Clear();
        Invalidate(Kinds);
    }

    /// <summary>
    /// A read is due when any of its kinds changed since it began, or its age passes fallback
    /// without sync or backup with sync; a failure backoff blocks both.
    /// </summary>
    internal bool Due(string key, int fallback, int backup, params string[] kinds)
    {
        if (kinds.Length == 0) kinds = new[] { key };
        // A key never begun is always due.
        if (!reads.TryGetValue(key, out Read? read)) return true;
        var current = now();
        if (current < read.RetryAt) return false;
        return read.Stamp != Stamp(kinds) || (current - read.At).TotalMilliseconds >= (Ready ? backup : fallback);
    }

    internal void Begin(string key, params string[] kinds)
    {
        if (kinds.Length == 0) kinds = new[] { key };
        if (!reads.TryGetValue(key, out Read? read)) reads[key] = read = new Read();
        read.At = now();
        read.Stamp = Stamp(kinds);
    }

    internal bool Claim(string key, int fallback, int backup, params string[] kinds)
    {
        if (!Due(key, fallback, backup, kinds)) return false;
        Begin(key, kinds);
        return true;
    }

    internal void Complete(string key)
    {
        if (reads.TryGetValue(key, out Read? read)) { read.Failures = 0; read.RetryAt = DateTime.MinValue; }
    }

    internal void Failed(string key)
    {
        if (!reads.TryGetValue(key, out Read? read)) reads[key] = read = new Read();
        read.Failures = Math.Min(5, read.Failures + 1);
        read.RetryAt = now().AddMilliseconds(Math.Min(30_000, 1000 * (1 << read.Failures)));
        // A stamp of -1 never matches, so the key is due again as soon as RetryAt passes.
        read.Stamp = -1;
    }
}
