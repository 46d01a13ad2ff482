/*
 * Reads participant and location data from loosely typed JSON objects and answers display and
 * permission questions about them. ParticipantRules classifies participants as jingle, automated
 * or protected, ranks them by role name and builds a one-line address. DeviceLocationProfile
 * supplies the token, consent and coordinate checks those helpers share, plus a map link and a
 * status description. Consent must be a JSON boolean true before any location detail is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

/// <summary>Structured participant rules, compatibility projections and location display/build helpers.</summary>
internal static class ParticipantRules {
    internal static bool Jingle(JObject p) {
        if ((bool?)p?["jingle"] == true) return true;
        // The flag may also sit inside a "metadata" string holding JSON; a missing, non-string or
        // malformed value counts as false.
        try { return (bool?)JObject.Parse((string?)p?["metadata"] ?? "{}")["jingle"] == true; }
        catch { return false; }
    }

    /// <summary>An automated participant: a jingle, or flagged "bot" or "isBot"; a null person is not.</summary>
    internal static bool Automated(JObject p) => Jingle(p) || (bool?)p?["bot"] == true || (bool?)p?["isBot"] == true;

    /// <summary>
    /// Protected also covers broadcasters and anyone whose capabilities list contains
    /// "radio_request".
    /// </summary>
    internal static bool ProtectedTx(JObject p) => Automated(p) || (bool?)p?["broadcaster"] == true || ((JArray)(p?["capabilities"] ?? new JArray())).Values<string>().Contains("radio_request");

    /// <summary>
    /// The rank is the highest value across both role lists, with unknown names scoring 0: roles
    /// ["host"] with channelRoles ["channel_moderator"] give 4, and empty lists give 0.
    /// </summary>
    internal static int Rank(JObject p) {
        var ranks = new Dictionary<string, int> { ["admin"] = 6, ["global_operator"] = 5, ["moderator"] = 5, ["channel_moderator"] = 4,
                                                   ["permanent_operator"] = 3, ["temporary_operator"] = 2, ["host"] = 1 };
        return ((JArray)(p?["roles"] ?? new JArray()))
            .Concat((JArray)(p?["channelRoles"] ?? new JArray()))
            .Select(r => ranks.TryGetValue((string)r!, out var rank) ? rank : 0).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Acting on oneself is always allowed, and equal ranks may act on each other, so two
    /// moderators at 5 can moderate one another.
    /// </summary>
    internal static bool MayModerate(JObject actor, JObject target) =>
        (string)actor?["id"]! == (string)target?["id"]! || Rank(actor) == 6 ||
        (Rank(actor) >= Rank(target));

    internal static string Address(JObject value) {
        var location = value?["location"] as JObject;
        // A location whose mock field is boolean true yields no address at all.
        if (!DeviceLocationProfile.Consent(value) || location == null || (location["mock"]?.Type == JTokenType.Boolean && (bool)location["mock"]!)) return "";
        // A two-letter country code becomes two Unicode regional indicator symbols by offsetting
        // each letter from 'A': "id" becomes U+1F1EE U+1F1E9. Any other code gives no prefix.
        string country = DeviceLocationProfile.Text(location["countryCode"]) is { Length: 2 } c && c.ToUpperInvariant().All(ch => ch >= 'A' && ch <= 'Z') ? string.Concat(c.ToUpperInvariant().Select(x => char.ConvertFromUtf32(0x1F1E6 + x - 'A'))) : "";
        // Fields run from most to least specific; blanks are dropped, and exact repeats, such as a
        // city equal to its regency, appear once.
        string[] parts = new[] { "locality", "city", "regencyName", "provinceName", "countryName" }.Select(k => DeviceLocationProfile.Text(location[k])).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToArray()!;
        return string.Join(" ", new[] { country, string.Join(", ", parts) }.Where(v => !string.IsNullOrWhiteSpace(v)));
    }
}

/// <summary>Shared validation rules for structured device profiles.</summary>
internal static class DeviceLocationProfile {
    /// <summary>
    /// Only scalar tokens yield text: objects, arrays and JSON null give null, and numbers come
    /// back in string form.
    /// </summary>
    internal static string? Text(JToken? token) {
        return token is JValue && token.Type != JTokenType.Null && token.Type != JTokenType.Undefined
            ? (string?)token : null;
    }

    /// <summary>Only an explicit boolean can grant location consent.</summary>
    internal static bool Consent(JObject? data) => data?["consent"]?.Type == JTokenType.Boolean && (bool)data["consent"]!;

    private static bool Coordinate(JObject location, string key, double min, double max, out double value) {
        value = default;
        var token = location?[key];
        // Coordinates must be JSON numbers, so a numeric string like "12.5" is rejected, as are
        // NaN, infinity and values outside the range.
        if (token == null || token.Type is not JTokenType.Integer and not JTokenType.Float) return false;
        value = (double)token;
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;
    }

    /// <summary>Return a map URL only for a finite, in-range cached coordinate pair.</summary>
    internal static string? MapUrl(JObject? data) {
        var location = data?["location"] as JObject;
        if (!Consent(data) || location == null ||
            !Coordinate(location, "latitude", -90, 90, out var latitude) ||
            !Coordinate(location, "longitude", -180, 180, out var longitude)) return null;
        // Invariant culture keeps the decimal point as "." under any system locale, and escaping
        // turns the separator into %2C, so -6.2 and 106.8 give q=-6.2%2C106.8.
        string[] parts = [latitude.ToString(CultureInfo.InvariantCulture), longitude.ToString(CultureInfo.InvariantCulture)];
        return "https://www.google.com/maps?q=" + Uri.EscapeDataString(string.Join(",", parts));
    }

    /// <summary>Central display vocabulary for cached device locations.</summary>
    internal static string Description(JObject? data) {
        // The checks run in order: missing data, then no consent, then no valid coordinate pair,
        // each with its own message.
        if (data == null) return "Lokasi belum dapat dimuat.";
        if (!Consent(data)) return "Belum diizinkan";
        if (MapUrl(data) == null) return "Lokasi belum tersedia";

        // Reaching here means MapUrl succeeded, so location is known to be an object.
        var location = (JObject)data["location"]!;
        string address = ParticipantRules.Address(data);
        string? accuracy = Text(location["accuracyMeters"]), captured = Text(location["capturedAt"]);
        // Accuracy and capture time are appended only when present, each after " · ".
        return (string.IsNullOrWhiteSpace(address) ? "Lokasi perangkat terakhir" : address)
            + (string.IsNullOrEmpty(accuracy) ? "" : " · akurasi ±" + accuracy + " m")
            + (string.IsNullOrEmpty(captured) ? "" : " · " + captured);
    }
}
