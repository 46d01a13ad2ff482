/*
 * Checks the rules that gate repeated actions and read participant data. Only some POST requests
 * get a cooldown scope, and server responses set or clear per-scope deadlines that survive through
 * a saved string. Only the newest media failures are remembered for retry. Participant roles,
 * metadata and location are read with strict type checks. The cooldown tests share the now field
 * as a millisecond clock that a test can advance.
 */
using System;
using Cyvitec.Wpf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class ActionCooldownTests
{
    const string Origin = "https://api.example.test";
    const string Like = "/v1/channels/ch1/likes/0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// Thirty seconds of cooldown equal 30_000 on this clock.
    /// </summary>
    long now = 1_000_000;

    [Fact]
    public void ScopesOnlyGuardedPosts()
    {
        // Only POSTs get a scope. Stage actions map by their action number and ignore any query
        // string, and a like's scope carries its id.
        Assert.Equal("stage.general", ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "POST", new { action = 1 }));
        Assert.Equal("stage.vip", ActionCooldown.Scope("/v1/channels/ch1/stage-actions?x=1", "POST", new { action = 42 }));
        Assert.Null(ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "POST", new { action = 47 }));
        Assert.Null(ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "POST", new { other = 1 }));
        Assert.Null(ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "GET", new { action = 1 }));
        Assert.Equal("like.0f8fad5b-d9cb-469f-a165-70867728950e", ActionCooldown.Scope(Like, "POST", null));
        Assert.Equal("poke", ActionCooldown.Scope("/v1/pokes/0f8fad5b-d9cb-469f-a165-70867728950e", "POST", null));
    }

    [Fact]
    public void ServerDeadlineBlocksTheSameChannelUntilItPassesAndIsSaved()
    {
        string saved = null;
        // The callback captures the saved state so that a second guard can be built from it below.
        var guard = new ActionCooldown(() => now, null, s => saved = s);
        var ticket = guard.Begin(Origin, "acc", "/v1/channels/ch1/stage-actions", "POST", new { action = 2 });
        // While a ticket is open, a second action in the same scope is refused.
        Assert.Throws<InvalidOperationException>(() => guard.Begin(Origin, "acc", "/v1/channels/ch1/stage-actions", "POST", new { action = 3 }));
        // A 200 response whose body names the scope with 30 seconds records a deadline for it.
        guard.Observe(Origin, ticket, 200, "5", "{\"scope\":\"stage.general\",\"seconds\":30}");
        guard.End(ticket);
        var refused = Assert.Throws<InvalidOperationException>(() => guard.Begin(Origin, "acc", "/v1/channels/ch1/stage-actions", "POST", new { action = 4 }));
        // The refusal message quotes the 30 seconds.
        Assert.Contains("30 detik", refused.Message);
        // The deadline is per channel, so ch2 is still allowed.
        guard.End(guard.Begin(Origin, "acc", "/v1/channels/ch2/stage-actions", "POST", new { action = 4 }));
        // Without an account no ticket is issued, and the ch1 deadline does not apply.
        Assert.Null(guard.Begin(Origin, null, "/v1/channels/ch1/stage-actions", "POST", new { action = 4 }));

        // A guard rebuilt from the saved string enforces the same deadline until the clock moves
        // 30_000 past it.
        var restored = new ActionCooldown(() => now, saved);
        Assert.Throws<InvalidOperationException>(() => restored.Begin(Origin, "acc", "/v1/channels/ch1/stage-actions", "POST", new { action = 4 }));
        now += 30_000;
        restored.End(restored.Begin(Origin, "acc", "/v1/channels/ch1/stage-actions", "POST", new { action = 4 }));
    }

    [Fact]
    public void RevisionsAndStatusesDecideWhatIsRecorded()
    {
        var guard = new ActionCooldown(() => now);
        var ticket = guard.Begin(Origin, "acc", Like, "POST", null);
        // A 429 at revision 3 with retryAfterSeconds records a ten-second block.
        guard.Observe(Origin, ticket, 429, "3", "{\"scope\":\"" + ticket.Scope + "\",\"retryAfterSeconds\":10}");
        guard.End(ticket);
        Assert.Throws<InvalidOperationException>(() => guard.Begin(Origin, "acc", Like, "POST", null));
        // An older revision without a body leaves the block in place, while revision 4 clears it
        // even though the clock has not moved.
        guard.Observe(Origin, null, 200, "2", null);
        Assert.Throws<InvalidOperationException>(() => guard.Begin(Origin, "acc", Like, "POST", null));
        guard.Observe(Origin, null, 200, "4", null);
        ticket = guard.Begin(Origin, "acc", Like, "POST", null);
        // Neither a 500 response nor a body naming another scope records anything for this like.
        guard.Observe(Origin, ticket, 500, "4", "{\"scope\":\"" + ticket.Scope + "\",\"seconds\":10}");
        guard.Observe(Origin, ticket, 200, "4", "{\"scope\":\"poke\",\"seconds\":10}");
        guard.End(ticket);
        guard.End(guard.Begin(Origin, "acc", Like, "POST", null));
    }
}

public class MediaRetryTests
{
    [Fact]
    public void ProgramCheckPasses() => MediaRetry.Check();

    [Fact]
    public void OnlyTheHundredNewestFailuresAreRemembered()
    {
        var retry = new MediaRetry();
        var now = new DateTime(2026, 10, 12);
        // 101 failures, k0 to k100, are recorded at the same instant.
        for (int i = 0; i <= 100; i++) retry.Failed("k" + i, new Exception("media_http_410"), now);
        // Only the 100 newest are kept, so the oldest, k0, is allowed again.
        Assert.True(retry.Allowed("k0", now));
        Assert.False(retry.Allowed("k1", now));
        Assert.False(retry.Allowed("k100", now));
    }
}

public class ParticipantRulesTests
{
    [Fact]
    public void RanksDecideWhoMayModerate()
    {
        JObject Person(string id, params string[] roles) => new JObject { ["id"] = id, ["roles"] = new JArray(roles) };
        // A permanent_operator may not act on a channel_moderator. A moderator may act on a
        // global_operator, equal admins may act on each other, and anyone may act on their own id.
        Assert.False(ParticipantRules.MayModerate(Person("a", "permanent_operator"), Person("b", "channel_moderator")));
        Assert.True(ParticipantRules.MayModerate(Person("a", "moderator"), Person("b", "global_operator")));
        Assert.True(ParticipantRules.MayModerate(Person("a", "admin"), Person("b", "admin")));
        Assert.True(ParticipantRules.MayModerate(Person("a"), Person("a", "admin")));
        Assert.Equal(0, ParticipantRules.Rank(Person("a", "unknown")));
        // Metadata is a JSON string, and text that does not parse yields false instead of
        // throwing.
        Assert.True(ParticipantRules.Jingle(new JObject { ["metadata"] = "{\"jingle\":true}" }));
        Assert.False(ParticipantRules.Jingle(new JObject { ["metadata"] = "not json" }));
    }

    [Fact]
    public void LocationIsShownOnlyWithConsentAndValidCoordinates()
    {
        var data = JObject.Parse("{\"consent\":true,\"location\":{\"latitude\":-6.9,\"longitude\":107.6,\"city\":\"Bandung\",\"locality\":\"Bandung\",\"provinceName\":\"Jawa Barat\",\"countryCode\":\"id\",\"accuracyMeters\":12}}");
        Assert.Equal("\U0001F1EE\U0001F1E9 Bandung, Jawa Barat", ParticipantRules.Address(data));
        // The comma between the coordinates is URL-encoded.
        Assert.Equal("https://www.google.com/maps?q=-6.9%2C107.6", DeviceLocationProfile.MapUrl(data));
        Assert.Equal("\U0001F1EE\U0001F1E9 Bandung, Jawa Barat · akurasi ±12 m", DeviceLocationProfile.Description(data));
        // A coordinate given as a string counts as missing and switches the description to a
        // different fallback text.
        data["location"]!["latitude"] = "-6.9";
        Assert.Equal("Lokasi belum tersedia", DeviceLocationProfile.Description(data));
        // Consent must be a JSON boolean: the string "true" counts as no consent, and the address
        // becomes empty.
        data["consent"] = "true";
        Assert.Equal("Belum diizinkan", DeviceLocationProfile.Description(data));
        Assert.Equal("", ParticipantRules.Address(data));
    }
}
