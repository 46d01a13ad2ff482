using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

/// <summary>
/// Orders the people of one channel (a directory entry or the roster) and remembers the last
/// order, so that arrivals land at the end for a bounded hold instead of jumping into place.
/// </summary>
sealed class UserOrder
{
    /// <summary>How long an arrival stays at the end before it takes its rank, in ms.</summary>
    internal const double Hold = 2000;
    string slug;
    readonly Dictionary<string, int> positions = new();
    readonly Dictionary<string, double> arrivals = new();
    readonly HashSet<string> provisionalHeld = new();

    /// <summary>
    /// Milliseconds until the earliest arrival hold ends, when a re-sort will move that row; null
    /// when no timed hold is pending (a provisional self is held without a deadline).
    /// </summary>
    internal double? NextRefreshDelay { get; private set; }

    /// <summary>
    /// Talking people first (when talking is on), then host, event participants by rank and
    /// order, channel moderator, global operator, permanent and temporary operator, everyone
    /// else; within a group by join time, server roster order, the previous position and id.
    /// The first sort of a slug takes everyone as resident. Later arrivals are held at the end
    /// for <see cref="Hold"/> ms unless the list is the destination being joined. The
    /// provisional id (the local user while joining) stays last with no deadline, and lands
    /// with a normal hold once it is no longer provisional.
    /// </summary>
    internal List<JObject> Sort(string slug, IEnumerable<JObject> people, bool talking = false, double? nowMs = null,
        Func<JObject, double> joinedAt = null, string provisional = null, bool destination = false)
    {
        double now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        joinedAt ??= JoinedAt;
        bool first = this.slug != (slug ?? "");
        if (first) { this.slug = slug ?? ""; positions.Clear(); arrivals.Clear(); provisionalHeld.Clear(); }
        // One row per id: the roster view keys its rows by id.
        var list = new List<JObject>();
        var present = new HashSet<string>();
        foreach (var person in people ?? Enumerable.Empty<JObject>())
            if (person != null && present.Add(Id(person))) list.Add(person);
        // People who left lose their hold, so a rejoin counts as a new arrival with a fresh one.
        // positions needs no pruning: it is rebuilt below from the people present.
        foreach (var id in arrivals.Keys.Where(id => !present.Contains(id)).ToList()) arrivals.Remove(id);
        provisionalHeld.RemoveWhere(id => !present.Contains(id));
        foreach (var person in list)
        {
            string id = Id(person);
            if (provisional != null && id == provisional) { provisionalHeld.Add(id); arrivals.Remove(id); continue; }
            if (provisionalHeld.Remove(id)) arrivals[id] = now;
            else if (!first && !destination && !positions.ContainsKey(id) && !arrivals.ContainsKey(id)) arrivals[id] = now;
            if (arrivals.TryGetValue(id, out double at) && now - at >= Hold) arrivals.Remove(id);
        }
        IOrderedEnumerable<JObject> Ranked(IEnumerable<JObject> rows) => rows
            .OrderBy(p => talking && (bool?)p["transmitting"] == true ? 0 : 1)
            .ThenBy(Group)
            .ThenBy(p => EventRank(p)?.Item1 ?? 0).ThenBy(p => EventRank(p)?.Item2 ?? 0)
            .ThenBy(joinedAt)
            .ThenBy(p => ServerOrder(p, this.slug))
            .ThenBy(p => positions.TryGetValue(Id(p), out int index) ? index : int.MaxValue)
            .ThenBy(Id, StringComparer.Ordinal);
        var result = Ranked(list.Where(p => !arrivals.ContainsKey(Id(p)) && !provisionalHeld.Contains(Id(p))))
            .Concat(Ranked(list.Where(p => arrivals.ContainsKey(Id(p)))).OrderBy(p => arrivals[Id(p)]))
            .Concat(Ranked(list.Where(p => provisionalHeld.Contains(Id(p)))))
            .ToList();
        positions.Clear();
        for (int i = 0; i < result.Count; i++) positions[Id(result[i])] = i;
        NextRefreshDelay = arrivals.Count == 0 ? null : arrivals.Values.Min(at => at + Hold - now);
        return result;
    }

    /// <summary>
    /// The server's roster order for this channel: 0 when it is missing, not a positive number,
    /// or tagged with another channel's slug.
    /// </summary>
    internal static double ServerOrder(JObject person, string slug)
    {
        var channel = person?["rosterOrderChannel"] as JValue;
        if (channel != null && channel.Type != JTokenType.Null && Convert.ToString(channel.Value, CultureInfo.InvariantCulture) != slug) return 0;
        double value = Number(person?["rosterOrder"]) ?? 0;
        return value > 0 && !double.IsInfinity(value) ? value : 0;
    }

    static string Id(JObject person) => (string)(person["id"] as JValue) ?? "";

    static int Group(JObject person)
    {
        var roles = new HashSet<string>(((person["roles"] as JArray) ?? new JArray())
            .Concat((person["channelRoles"] as JArray) ?? new JArray()).OfType<JValue>().Select(r => r.Value as string));
        if (roles.Contains("host")) return 0;
        if (EventRank(person) != null) return 1;
        if (roles.Contains("channel_moderator")) return 2;
        if (roles.Contains("global_operator") || roles.Contains("moderator")) return 3;
        if (roles.Contains("permanent_operator")) return 4;
        if (roles.Contains("temporary_operator")) return 5;
        return 6;
    }

    /// <summary>
    /// Rank and order of an active event participant; null unless eventActive is true and
    /// eventStatus is an object with a numeric rank.
    /// </summary>
    static Tuple<double, double> EventRank(JObject person)
    {
        if (person["eventActive"]?.Type != JTokenType.Boolean || !(bool)person["eventActive"]) return null;
        if (person["eventStatus"] is not JObject status || Number(status["rank"]) is not double rank) return null;
        return Tuple.Create(rank, Number(status["order"]) ?? 0);
    }

    /// <summary>Join time in ms; ISO dates are converted, anything unreadable counts as 0.</summary>
    static double JoinedAt(JObject person)
    {
        if (Number(person["joinedAt"]) is double value) return value;
        return person["joinedAt"]?.Type == JTokenType.String && DateTimeOffset.TryParse((string)person["joinedAt"], CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var date) ? date.ToUnixTimeMilliseconds() : 0;
    }

    static double? Number(JToken token) =>
        token?.Type is JTokenType.Integer or JTokenType.Float ? (double)token :
        token?.Type == JTokenType.String && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
}
