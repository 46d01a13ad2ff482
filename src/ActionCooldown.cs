/*
 * Decides per origin and account whether a guarded POST may be sent now, and saves its state as
 * JSON through a callback supplied by the caller. Begin sorts the request into a scope and throws
 * while a matching deadline runs or the same key is in flight; otherwise it hands back a ticket.
 * Observe takes the response and stores the server's deadline under that ticket, and End clears
 * the in-flight mark. A higher server revision for an origin wipes all deadlines for that origin.
 * Every public entry point locks the instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyvitec.Wpf;

// Client guard for server-provided poke/stage cooldown deadlines. Durable per origin/account.
// Mutation is blocked locally; timing is never trusted until the server returns a deadline.
internal sealed class ActionCooldown
{
    /// <summary>
    /// Millisecond clock. The default is Unix time, so deadlines that were persisted stay
    /// comparable after a restart.
    /// </summary>
    readonly Func<long> now;
    readonly Action<string> save;
    /// <summary>
    /// Last accepted server revision, keyed by origin alone.
    /// </summary>
    readonly Dictionary<string, long> versions = new();
    /// <summary>
    /// Absolute deadlines in clock milliseconds, keyed "origin|account|scope".
    /// </summary>
    readonly Dictionary<string, long> deadlines = new();
    /// <summary>
    /// Path segment recorded when each deadline was set. A deadline blocks only a request that
    /// carries the same segment.
    /// </summary>
    readonly Dictionary<string, string> contexts = new();
    /// <summary>
    /// Keys between Begin and End. A second Begin on a present key throws.
    /// </summary>
    readonly HashSet<string> pending = new();
    internal ActionCooldown(Func<long>? clock = null, string? initial = null, Action<string>? persist = null)
    {
        now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        save = persist ?? ((_) => { });
        try
        {
            // A parse or cast failure stops loading silently, so entries read before it are kept.
            var root = JObject.Parse(initial ?? "{}");
            foreach (var p in (root["contexts"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) contexts[p.Name] = (string)p.Value!;
            foreach (var p in (root["versions"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) versions[p.Name] = (long)p.Value!;
            foreach (var p in (root["deadlines"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) deadlines[p.Name] = (long)p.Value!;
        }
        catch { }
    }
    /// <summary>
    /// Returns null for anything unguarded. Only POST counts, and the query string is dropped.
    /// Example: stage action 15 lies in 11–20, so it gives "stage.vip". Action 21 gives
    /// "stage.general". Action 0, action 47 or a body without an integer action gives null.
    /// </summary>
    internal static string? Scope(string path, string method, object? body)
    {
        if (method != "POST") return null; path = path.Split('?')[0];
        if (Regex.IsMatch(path, "^/v1/channels/[^/]+/stage-actions$"))
        {
            int a; try { a = (int)JObject.FromObject(body!)["action"]!; } catch { return null; }
            if (a < 1 || a > 46) return null;
            return "stage." + (((a >= 11 && a <= 20) || (a >= 31 && a <= 40) || (a >= 42 && a <= 46)) ? "vip" : "general");
        }
        var m = Regex.Match(path, "^/v1/channels/[^/]+/likes/([0-9a-f-]{36})$", RegexOptions.IgnoreCase);
        if (m.Success) return "like." + m.Groups[1].Value;
        return Regex.IsMatch(path, "^/v1/pokes/[0-9a-f-]{36}$", RegexOptions.IgnoreCase) ? "poke" : null;
    }
    void Persist()
    {
        // Expired deadlines go first, so the next line can drop contexts that no longer have a
        // live deadline.
        foreach (var key in deadlines.Where(p => p.Value <= now()).Select(p => p.Key).ToArray()) deadlines.Remove(key);
        foreach (var key in contexts.Keys.Where(k => !deadlines.ContainsKey(k)).ToArray()) contexts.Remove(key);
        while (deadlines.Count > 512) deadlines.Remove(deadlines.Keys.First());
        // Serialization or callback failures are swallowed, so a save never breaks the caller.
        try { save(new JObject {["versions"] = JObject.FromObject(versions), ["deadlines"] = JObject.FromObject(deadlines), ["contexts"] = JObject.FromObject(contexts.Where(p => deadlines.ContainsKey(p.Key)).ToDictionary(p=>p.Key,p=>p.Value))}.ToString()); } catch { }
    }
    internal Ticket? Begin(string origin, string? account, string path, string method, object? body)
    {
        lock (this)
        {
            // Requests without an account get no ticket and are never blocked.
            if (string.IsNullOrEmpty(account)) return null;
            var scope = Scope(path, method, body);
            if (scope == null) return null;
            var key = origin + "|" + account + "|" + scope;
            // Takes the fourth slash segment: "/v1/channels/abc/likes/…" splits into "", "v1",
            // "channels", "abc". Pokes use an empty context.
            var context = scope == "poke" ? "" : path.Split('?')[0].Split('/')[3];
            // The remaining time is rounded up, so 1200 ms left reads as 2 seconds.
            if (deadlines.TryGetValue(key, out var until) && until > now() && contexts.TryGetValue(key,out var last) && last == context)
                throw new InvalidOperationException("Tunggu " + Math.Ceiling((until - now()) / 1000d) + " detik sebelum " + (scope.StartsWith("stage.") ? "mengirim reaksi" : scope.StartsWith("like.") ? "mengirim LIKE" : "mencolek") + " lagi.");
            // The caller must pass this ticket to End, otherwise the key stays blocked.
            if (!pending.Add(key)) throw new InvalidOperationException("Permintaan sebelumnya masih diproses.");
            return new Ticket { Key = key, Scope = scope, Context = context };
        }
    }
    internal void End(Ticket? ticket) { lock (this) if (ticket != null) pending.Remove(ticket.Key); }
    internal void Observe(string origin, Ticket? ticket, int status, string? revisionText, string? header)
    {
        lock (this)
        {
            // A missing or non-positive revision leaves everything unchanged, including the
            // ticket's deadline.
            if (!long.TryParse(revisionText, out var revision) || revision <= 0) return;
            versions.TryGetValue(origin, out var old);
            if (revision < old) return;
            // A newer revision clears the origin's deadlines and is saved before the ticket is
            // considered.
            if (revision > old) { foreach (var key in deadlines.Keys.Where(k => k.StartsWith(origin + "|", StringComparison.Ordinal)).ToArray()) deadlines.Remove(key); versions[origin] = revision; Persist(); }
            // Only 2xx and 429 responses can set or clear a deadline.
            if (ticket == null || (status < 200 || status >= 300) && status != 429) return;
            JObject info;
            try { info = JObject.Parse(header ?? ""); } catch { return; }
            if ((string?)info["scope"] != ticket.Scope) return;
            long seconds;
            // A 429 response reads retryAfterSeconds; any other status reads seconds. A missing
            // value becomes -1, which the next line rejects.
            try { seconds = (long?)info[status == 429 ? "retryAfterSeconds" : "seconds"] ?? -1; } catch { return; }
            if (seconds < 0 || seconds > 315_360_000L) return;
            // Example: 30 seconds at now=1000 stores 31000. Zero removes the cooldown instead.
            if (seconds > 0) { deadlines[ticket.Key] = now() + seconds * 1000; contexts[ticket.Key] = ticket.Context; } else { deadlines.Remove(ticket.Key); contexts.Remove(ticket.Key); }
            Persist();
        }
    }
    internal sealed class Ticket { internal string Key = ""; internal string Scope = ""; internal string Context = ""; }
}
