/*
 * Runs a self-check of presence ordering, roster merging and capture buffering, and writes a
 * summary JSON file only if every check passes. The first failed condition throws. Ordering cases
 * replay steps from canonical-reference.json against UserOrder and compare the joined id sequence
 * and NextRefreshDelay at each step. Roster cases call MainWindow.MergeRealtimeRoster with
 * realtime entries built by Person. Buffer cases feed CaptureBuffer with split, overloaded and
 * empty input.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitec.Wpf
{
    internal static class PresenceAudioChecks
    {
        internal static async Task Run()
        {
            int orderCases = 0;
            foreach (var scenario in JArray.Parse(
                         File.ReadAllText("canonical-reference.json")))
            {
                // One UserOrder is created per scenario and reused across its steps, so each step
                // is checked against the state left by the steps before it.
                var order = new UserOrder();
                foreach (JObject step in (JArray)scenario)
                {
                    var result = order.Sort("test", ((JArray)step["people"]).OfType<JObject>(),
                        true, (double)step["now"], null, (string)step["provisional"],
                        (bool)step["destination"]);
                    // Ids are joined with '|' on both sides, so both order and count must match
                    // exactly.
                    Require(string.Join("|",
                                result.Select(person => (string)person["id"])) ==
                            string.Join("|", step["expected"].Values<string>()),
                        "Canonical order differs from Electron at " + orderCases);
                    Require(order.NextRefreshDelay == (double?)step["delay"],
                        "Canonical hold deadline differs at " + orderCases);
                    orderCases++;
                }
            }
            int nullCases = 0;
            // Five eventStatus values times two eventActive flags give ten cases, and each must
            // still sort to exactly one person.
            foreach (JToken scalar in new JToken[]{
                         JValue.CreateNull(), new JValue(""), new JValue(0L),
                         new JValue(false), new JObject()})
            {
                foreach (bool active in new[] { true, false })
                {
                    var order = new UserOrder();
                    var person = new JObject { ["id"] = "null-event", ["joinedAt"] = 1,
                        ["eventActive"] = active, ["eventStatus"] = scalar.DeepClone() };
                    Require(order.Sort("test", new[] { person }, true, 0,
                                null, null, false).Count == 1,
                        "Scalar eventStatus rejected");
                    nullCases++;
                }
            }
            var response = new JObject { ["slug"] = "test",
                ["occupants"] = new JArray(new JObject { ["id"] = "known",
                    ["displayName"] = "DB" }) };
            var realtime = new[]
            {
                Person("known", "test"),
                Person("missing", "test"),
                Person("other", "other"),
                Person("monitor", "test", true)
            };
            var merged = MainWindow.MergeRealtimeRoster(response, new JObject(),
                realtime, "self");
            // The merge must yield two entries. The first keeps the response's displayName rather
            // than the realtime one, and the second carries rosterOrder 42 from the realtime
            // metadata.
            Require(merged.Count == 2 && (string)merged[0]["displayName"] == "DB" &&
                    (int)merged[1]["rosterOrder"] == 42,
                "RTC roster reconciliation");
            response["occupants"] = merged;
            // With no realtime entries, the previously merged occupants are fed back in and must
            // reduce to a single entry.
            Require(MainWindow.MergeRealtimeRoster(response, new JObject(),
                new JObject[0], "self").Count == 1, "Disconnected fallback retained");
            response["privateRoom"] = new JObject { ["active"] = true };
            // Once privateRoom is active, the full realtime list must still merge down to a single
            // entry.
            Require(MainWindow.MergeRealtimeRoster(response, new JObject(), realtime,
                "self").Count == 1, "Private participant leak");

            var queue = new CaptureBuffer(2);
            byte[] pcm = Enumerable.Range(0, 7680).Select(i => (byte)(i % 251)).ToArray();
            // The 7680 bytes arrive as 123 bytes and then 7557 bytes. They must come back as two
            // 3840-byte frames with no byte lost at the split.
            queue.Add(pcm, 123); queue.Add(pcm.Skip(123).ToArray(), pcm.Length - 123);
            using (var cancel = new CancellationTokenSource(2000))
            {
                var first = await queue.Read(cancel.Token);
                var second = await queue.Read(cancel.Token);
                Require(first.Concat(second).SequenceEqual(pcm),
                    "Split driver callbacks lost samples");
            }

            queue.Clear();
            // Fourteen frames each carry their index in byte 0. Ten fit and four are dropped, so
            // the oldest survivor is frame 4.
            for (int i = 0; i < 14; i++) { var frame = new byte[3840]; frame[0]=(byte)i; queue.Add(frame, frame.Length); }
            Require(queue.Dropped == 4, "Capture backlog is not bounded");
            using (var cancel = new CancellationTokenSource(2000))
            { Require((await queue.Read(cancel.Token))[0] == 4, "Capture sends stale backlog instead of recent speech"); }
            queue.Clear();
            // A 40 ms token on an empty buffer must end Read with OperationCanceledException.
            // Reaching the throw means the wait returned instead.
            using (var cancel = new CancellationTokenSource(40))
            {
                try { await queue.Read(cancel.Token); throw new Exception("Capture wait ignored cancellation"); }
                catch (OperationCanceledException) { }
            }

            File.WriteAllText("presence-audio-validation.json", new JObject{
                ["passed"]=true,["canonicalOrderCases"]=orderCases,
                ["nullEventCases"]=nullCases,
                ["splitPcmPreserved"]=true,["overloadKeepsRecentFrames"]=true,
                ["cancellation"]=true,["rosterFallbackScoped"]=true,
                ["privateExcluded"]=true,["hardwareAudioVerified"]=false
            }.ToString());
        }

        /// <summary>
        /// Throws a plain Exception carrying the message, which stops Run before the summary file
        /// is written.
        /// </summary>
        internal static void Require(bool value, string message)
        {
            if (!value) throw new Exception(message);
        }

        internal static JObject Person(string id, string slug, bool monitor = false)
        {
            // The metadata is stored as a serialized JSON string, not as a nested object.
            return new JObject { ["id"] = id, ["displayName"] = "RTC",
                ["metadata"] = new JObject {
                    ["channelSlug"] = slug, ["monitor"] = monitor,
                    ["rosterOrder"] = 42, ["rosterOrderChannel"] = slug
                }.ToString() };
        }
    }
}
