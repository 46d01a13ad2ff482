/*
 * Runs a fixed series of assertions on message link parsing and rendering, cooldown scope naming,
 * transport retry waits and session error matching. The assertions all run synchronously, and Run
 * returns an already completed task. A JSON result with passed, the check count and
 * productionMutations set to false is written to the working directory only if no assertion
 * throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

/// <summary>
/// The --parity-only rules of the WPF client that need no server: message links, action
/// cooldown scopes, transport retry waits and session errors. Each check throws on the first
/// mismatch, so the validation file is written only when all passed.
/// </summary>
internal static class WpfParityChecks
{
    internal static Task Run()
    {
        int checks = 0;
        // The counter goes up before the test, so when the file is written it holds the number of
        // ok calls, 11 here.
        void ok(bool yes, string message) { checks++; if (!yes) throw new Exception("WPF parity: " + message); }

        ok(MessageLinks.TryUri("www.cyvitec.com/info", out var www) && www!.Scheme == "https", "schemeless www link becomes https");
        ok(!MessageLinks.TryUri("https://user:pw@cyvitec.com", out _) && !MessageLinks.TryUri("javascript:alert(1)", out _) && !MessageLinks.TryUri("file:///C:/Windows", out _), "credential, script and file links refused");
        ok(MessageLinks.ChannelTarget(new Uri("cyvitec://ch/radio")) == "radio" && MessageLinks.ChannelTarget(new Uri("https://app.cyvitec.com/ch/CH007/")) == "CH007", "app and web channel links");
        // A percent-encoded slash in the name, a non-default port and another host must each yield
        // no channel.
        ok(MessageLinks.ChannelTarget(new Uri("cyvitec://ch/a%2Fb")) == null && MessageLinks.ChannelTarget(new Uri("https://app.cyvitec.com:8443/ch/radio")) == null && MessageLinks.ChannelTarget(new Uri("https://evil.example/ch/radio")) == null, "nested, foreign-port and foreign-host channel links refused");
        var rendered = MessageLinks.Render("Buka https://cyvitec.com dan <b>cyvitec://ch/radio</b>");
        // Exactly two hyperlinks are expected, and the b tags must survive as literal text rather
        // than become formatting.
        ok(rendered.Inlines.OfType<Hyperlink>().Count() == 2 && rendered.Text.Contains("<b>"), "links render as anchors and markup stays text");

        ok(ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "POST", new { action = 3 }) == "stage.general" && ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "POST", new { action = 12 }) == "stage.vip", "stage action cooldown lanes");
        ok(ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "POST", new { action = 47 }) == null && ActionCooldown.Scope("/v1/channels/ch1/stage-actions", "GET", null) == null, "unguarded stage requests");
        // The like scope carries the id from the path and leaves out the query string, while a
        // poke gets one scope with no id.
        ok(ActionCooldown.Scope("/v1/pokes/11111111-1111-4111-8111-111111111111", "POST", null) == "poke" && ActionCooldown.Scope("/v1/channels/ch1/likes/11111111-1111-4111-8111-111111111111?x=1", "POST", null) == "like.11111111-1111-4111-8111-111111111111", "poke and like scopes");

        // The expected waits are in ms: 1500 for attempt 0 at factor 1, 30000 as the ceiling at
        // attempt 9, and a negative second argument still gives 1500.
        ok(MainWindow.TransportRetryWait(0, 1) == 1500 && MainWindow.TransportRetryWait(3, .5) == 8750 && MainWindow.TransportRetryWait(9, 1) == 30000 && MainWindow.TransportRetryWait(1, -4) == 1500, "transport retry backoff");
        // Only the whole word counts: a longer token such as session_displaced_later must not
        // match, and a null message must return false without throwing.
        ok(MainWindow.SessionDisplaced("error: session_displaced") && !MainWindow.SessionDisplaced("session_displaced_later") && !MainWindow.SessionDisplaced(null!), "session displacement word match");
        // A named denial code counts as a rejection, while a plain HTTP 500 must be treated as
        // transient.
        ok(MainWindow.PresenceRejected("tx_forbidden") && !MainWindow.PresenceRejected("HTTP 500"), "presence denial versus transient error");

        File.WriteAllText("wpf-parity-validation.json", new JObject { ["passed"] = true, ["checks"] = checks, ["productionMutations"] = false }.ToString());
        return Task.CompletedTask;
    }
}
