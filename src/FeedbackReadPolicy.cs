/*
 * Decides when a feedback read should run again. A read is due when the account, channel or
 * version differs from the last completed read, or, while not ready, once five minutes have
 * passed; a retry window or the unsupported flag blocks it. Complete records what was read and
 * holds the next read off for two seconds.
 */
using System;

namespace Cyvitec.Wpf;

sealed class FeedbackReadPolicy
{
    DateTime at = DateTime.MinValue, retry = DateTime.MinValue;
    string? owner, scope;
    long revision = -1;
    int failures;
    bool unavailable;

    internal bool Due(DateTime now, string? account, string? channel, long version, bool ready)
    {
        if (unavailable || now < retry) return false;
        return owner != account || scope != channel
            || revision != version || !ready && (now - at).TotalMinutes >= 5;
    }

    internal void Complete(DateTime now, string? account, string? channel, long version)
    {
        owner = account;
        scope = channel;
        revision = version;
        at = now;
        retry = now.AddSeconds(2);
        failures = 0;
    }

    internal void Failed(DateTime now, bool unsupported = false)
    {
        unavailable = unsupported;
        failures = Math.Min(5, failures + 1);
        // Backoff doubles per failure: one failure waits 2 s, two wait 4 s, and from the fifth it
        // caps at 30 s, since 32 s exceeds the limit.
        retry = now.AddMilliseconds(Math.Min(30_000, 1000 * (1 << failures)));
    }

    internal void Available() => unavailable = false;

    internal void Reset()
    {
        owner = scope = null;
        revision = -1;
        at = retry = DateTime.MinValue;
        failures = 0;
        unavailable = false;
    }
}
