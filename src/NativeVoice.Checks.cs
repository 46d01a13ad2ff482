using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LiveKit.Proto;
using LiveKit.Rtc;
using NAudio.Wave;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The stage speaker rule and the self-check helpers of NativeVoice.
public sealed partial class NativeVoice : IDisposable
{
    /// <summary>
    /// The identity shown on stage. Local transmission shows the local participant. Otherwise the
    /// remembered speaker keeps the stage while they still transmit, so a second talker or a
    /// resumed one does not displace them; when the remembered speaker stops, the stage goes to
    /// the loudest current active speaker, then to a talker the roster reports transmitting, then
    /// to the first talker. No remote talker clears the stage.
    /// </summary>
    static string? SelectStageIdentity(string[] remote, string? last, string[] active, Func<string, bool>? rosterTransmitting, string? local, bool transmitting)
    {
        if (transmitting) return local;
        if (remote.Length == 0) return null;
        if (last != null && remote.Contains(last)) return last;
        return active.FirstOrDefault(remote.Contains)
            ?? (rosterTransmitting == null ? null : remote.FirstOrDefault(rosterTransmitting))
            ?? remote[0];
    }

    /// <summary>
    /// Walks the stage hand-over sequence of the live routing check through SelectStageIdentity,
    /// then the Electron reference cases when stage-speaker-reference-cases.json is present.
    /// </summary>
    private static void CheckStageSpeakerReference()
    {
        string? last = null; var none = Array.Empty<string>();
        string? Step(string[] remote, string[] active, string expected, string name)
        {
            var id = SelectStageIdentity(remote, last, active, null, "self", false);
            Assert(id == expected, "stage speaker: " + name);
            return last = id;
        }
        Step(new[] { "first" }, none, "first", "single talker takes the stage");
        Step(new[] { "first", "second" }, new[] { "second" }, "first", "second talker does not replace the first");
        Step(new[] { "second" }, new[] { "second" }, "second", "muting hands the stage to the next talker");
        Step(none, none, null!, "all muted clears the stage");
        Assert(SelectStageIdentity(new[] { "a", "b" }, null, new[] { "b" }, null, "self", false) == "b", "stage speaker: loudest active speaker chosen first");
        Assert(SelectStageIdentity(new[] { "a", "b" }, null, none, id => id == "b", "self", false) == "b", "stage speaker: roster transmitter before arrival order");
        Assert(SelectStageIdentity(new[] { "a" }, "a", none, null, "self", true) == "self", "stage speaker: local transmission shows self");

        var path = Path.Combine(Environment.CurrentDirectory, "stage-speaker-reference-cases.json"); if (!File.Exists(path)) return;
        var fixture = JObject.Parse(File.ReadAllText(path)); int compared = 0;
        foreach (JObject c in (JArray)fixture["cases"]!)
        {
            string[] List(string key) => ((JArray?)c[key] ?? new JArray()).Values<string>().ToArray()!;
            var roster = List("rosterTransmitting");
            var actual = SelectStageIdentity(List("remote"), (string?)c["last"], List("active"), roster.Contains, (string?)c["local"] ?? "self", (bool?)c["transmitting"] == true);
            if (actual != (string?)c["expected"]) throw new InvalidOperationException("Stage speaker differs from Electron at case " + compared);
            compared++;
        }
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "stage-speaker-reference-validation.json"), new JObject { ["cases"] = compared, ["sourceComparedPassed"] = true, ["sourceSha256"] = fixture["sourceSha256"] }.ToString());
    }

    /// <summary>Whether a remote participant's audio publication is eligible here and subscribed.</summary>
    internal bool PublicationEligible => room?.RemoteParticipants.Values.Any(p => Eligible(p) && p.TrackPublications.Values.Any(t => t.Kind == TrackKind.KindAudio && subscriptionStates.TryGetValue(t.Sid, out var on) && on)) == true;
    /// <summary>How many of the participant's audio publications are subscribed; one per source is wanted.</summary>
    internal int SubscribedTrackCount(string identity) =>
        room != null && room.RemoteParticipants.TryGetValue(identity, out var p) ? p.TrackPublications.Values.Count(t => t.Kind == TrackKind.KindAudio && subscriptionStates.TryGetValue(t.Sid, out var on) && on) : 0;

    static void Assert(bool passed, string message) { if (!passed) throw new InvalidOperationException(message); }
    /// <summary>Half a second of the two-channel test tone, paced in real time.</summary>
    static Task Tone(AudioSource source, int frequency) => CaptureTestTone(source, frequency);
    static Task Publish(Room room, LocalAudioTrack track) => PublishTestTrack(room, track);
    /// <summary>Polls every 50 ms for up to ten seconds, then fails with the given message.</summary>
    static async Task WaitUntil(Func<bool> condition, string failure)
    {
        for (var started = DateTime.UtcNow; !condition(); await Task.Delay(50))
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(10)) throw new InvalidOperationException(failure);
    }

    /// <summary>
    /// The --reaction-audit mode: every stage reaction sound decodes to 48 kHz stereo 16-bit PCM of
    /// at most four seconds, and only action 41 of the 46 has none. Nothing is played.
    /// </summary>
    static class ReactionAudioAudit
    {
        internal static Task Run()
        {
            var actions = new JArray(); string folder = Path.Combine(Environment.CurrentDirectory, "reaction-audit");
            using (var sounds = new StageReactionSounds())
            {
                sounds.CheckAssets();
                sounds.ExportAssets(folder);
                for (int action = 1; action <= 46; action++)
                {
                    if (!StageReactionSounds.HasAudio(action)) { actions.Add(new JObject { ["action"] = action, ["audio"] = false }); continue; }
                    using var wave = new WaveFileReader(Path.Combine(folder, "reaction_" + action + ".wav"));
                    var format = wave.WaveFormat;
                    Assert(format.SampleRate == 48000 && format.Channels == 2 && format.BitsPerSample == 16 && wave.Length > 0 && wave.TotalTime.TotalSeconds <= 4.001, "reaction " + action + " PCM format or length");
                    actions.Add(new JObject { ["action"] = action, ["audio"] = true, ["milliseconds"] = Math.Round(wave.TotalTime.TotalMilliseconds) });
                }
                Assert(actions.Count(a => (bool)a["audio"]!) == 45 && !StageReactionSounds.HasAudio(41) && !StageReactionSounds.HasAudio(47), "45 reactions carry sound, 41 is silent");
            }
            File.WriteAllText("reaction-audio-audit.json", new JObject { ["passed"] = true, ["actions"] = actions, ["physicalOutputTested"] = false }.ToString());
            return Task.CompletedTask;
        }
    }
}
