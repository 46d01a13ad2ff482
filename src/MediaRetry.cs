/*
 * Tracks failed media keys and the time each may be tried again. Failed records a back-off
 * deadline, Allowed compares the current time with it, and Succeeded drops the key; the order list
 * caps tracking at 100 keys by evicting the oldest first failure.
 */
using System;
using System.Collections.Generic;

namespace Cyvitec.Wpf;

internal sealed class MediaRetry
{
    private readonly Dictionary<string, DateTime> failures = [];
    private readonly List<string> order = [];
    /// <summary>
    /// An unknown key is always allowed, and a known one is allowed from its deadline on.
    /// </summary>
    internal bool Allowed(string key, DateTime now) =>
        !failures.TryGetValue(key, out var until) || now >= until;

    internal void Failed(string key, Exception error, DateTime now)
    {
        // Messages containing media_http_ followed by 401, 403, 404 or 410 wait 300 seconds, and
        // anything else waits 15.
        var delay = 15;
        foreach (var code in new[] { "401", "403", "404", "410" })
            if ((error.Message ?? "").Contains("media_http_" + code)) { delay = 300; break; }
        // Only a new key enters the order list, so a repeated failure moves the deadline without
        // changing the key's place for eviction.
        if (!failures.ContainsKey(key))
        {
            order.Add(key);
            if (order.Count > 100)
            {
                failures.Remove(order[0]);
                order.RemoveAt(0);
            }
        }
        failures[key] = now.AddSeconds(delay);
    }
    internal void Succeeded(string key)
    {
        failures.Remove(key);
        order.Remove(key);
    }

    /// <summary>
    /// Checks that both back-offs end exactly at their deadline, that unrelated keys are unaffected
    /// and that success clears the wait.
    /// </summary>
    internal static void Check()
    {
        var retry = new MediaRetry();
        var now = new DateTime(2026, 10, 12);
        retry.Failed("missing", new Exception("media_http_404"), now);
        retry.Failed("network", new Exception("timeout"), now);
        if (retry.Allowed("missing", now.AddSeconds(299)) ||
            !retry.Allowed("missing", now.AddSeconds(300)) ||
            retry.Allowed("network", now.AddSeconds(14)) ||
            !retry.Allowed("network", now.AddSeconds(15)) ||
            !retry.Allowed("new-account|missing", now))
            throw new Exception("Media retry timing/session mismatch.");
        retry.Succeeded("missing");
        if (!retry.Allowed("missing", now))
            throw new Exception("Media retry success did not clear failure.");
    }
}
