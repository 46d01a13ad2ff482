/*
 * Runs a desktop self-test that throws on the first mismatch. It writes
 * desktop-parity-validation.json to the current directory only after every check passes. It checks
 * which presence error codes MainWindow treats as rejections and drives TxPresentation through a
 * scripted timeline. It also validates GIF limits with the embedded finite.gif and checks how
 * UserOrder places an arriving event host and a provisional self entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf {
    internal static class DesktopParityChecks {
        /// <summary>
        /// samples counts every step for the summary; s is passed by ref so its state carries into
        /// the next step.
        /// </summary>
        private static void Step(bool expected, bool carrier, double now, double queue, bool audio, ref int samples, ref TxPresentation s) {
            samples++;
            if (s.Update(carrier, now, queue, audio) != expected) throw new Exception("TX presentation mismatch at " + now);
        }
        internal static void Run() {
            // Transient network, rate-limit and server errors must not count as rejections, while
            // the displacement, forbidden and 401 codes must.
            foreach (var code in new[] { "read ECONNRESET", "too_many_requests", "internal_error", "HTTP 500" }) if (MainWindow.PresenceRejected(code)) throw new Exception("Transient heartbeat revoked TX");
            foreach (var code in new[] { "session_displaced", "tx_forbidden", "HTTP 401" }) if (!MainWindow.PresenceRejected(code)) throw new Exception("Presence denial ignored");
            var s = new TxPresentation(); int samples = 0;
            // Times are in milliseconds, and each step gives carrier, time, queue and audio. For
            // example, after audio at 11510, TX is expected on at 11829 and off at 11830.
            Step(false, false, 0, 0, false, ref samples, ref s);
            Step(true, true, 10, 100, false, ref samples, ref s);
            Step(true, true, 10000, 100, false, ref samples, ref s);
            Step(true, false, 10010, 1500, false, ref samples, ref s);
            Step(true, false, 11500, 0, false, ref samples, ref s);
            Step(true, false, 11510, 200, true, ref samples, ref s);
            Step(true, false, 11829, 0, false, ref samples, ref s);
            Step(false, false, 11830, 0, false, ref samples, ref s);
            Step(true, true, 12000, 0, false, ref samples, ref s);
            Step(true, false, 12010, 0, false, ref samples, ref s);
            Step(false, false, 12130, 0, false, ref samples, ref s);
            // After Reset, queue and audio without carrier are expected to stay off until carrier
            // returns at 14000.
            s.Reset(); Step(false, false, 12131, 0, false, ref samples, ref s);
            Step(false, false, 13000, 1500, true, ref samples, ref s);
            Step(true, true, 14000, 0, false, ref samples, ref s);
            Step(true, false, 14010, 200, false, ref samples, ref s);
            Step(false, false, 14330, 0, false, ref samples, ref s);
            Step(false, false, 14340, 2000, true, ref samples, ref s);
            var speakerHandoff = new TxPresentation();
            // A fresh instance given carrier must turn on, while s, fed only queue and audio, must
            // stay inactive.
            if (!speakerHandoff.Update(true, 14340, 100) || s.Active) throw new Exception("Idle PCM produced a second TX during speaker handoff");

            byte[] finite;
            using (var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Tests/finite.gif")).Stream)
            using (var memory = new MemoryStream()) { stream.CopyTo(memory); finite = memory.ToArray(); }
            AvatarGif.Validate(finite); AnimatedImage.CheckFiniteAnimation(finite);
            // Altering bytes 6 and 7 of a copy must make Validate throw.
            var oversized = (byte[])finite.Clone(); oversized[6] = 1; oversized[7] = 2;
            bool rejected = false; try { AvatarGif.Validate(oversized); } catch (InvalidOperationException) { rejected = true; }
            if (!rejected) throw new Exception("Oversized GIF accepted");

            var order = new UserOrder();
            var resident = new JObject { ["id"] = "resident", ["joinedAt"] = 1 };
            var host = new JObject { ["id"] = "host", ["joinedAt"] = 10, ["roles"] = new JArray("host"), ["eventActive"] = true, ["eventStatus"] = new JObject { ["rank"] = 0, ["order"] = 1 } };
            // Primes channel ch with the resident alone. The host joining at 10 is expected last,
            // and first again at 2010.
            order.Sort("ch", new[] { resident }, true);
            var landing = order.Sort("ch", new[] { resident, host }, true, 10);
            if ((string)landing.Last()["id"] != "host") throw new Exception("New event host skipped landing");
            var held = order.Sort("ch", new[] { resident, host }, true, 2010);
            if ((string)held.First()["id"] != "host") throw new Exception("Host did not resume priority");
            order = new UserOrder();
            // With host passed as the final argument and no prior order, host must sort last with
            // no refresh delay. It must come first again once the order is sorted at 5000 and then
            // at 7000.
            if ((string)order.Sort("ch", new[] { resident, host }, false, 0, null, "host").Last()["id"] != "host" || order.NextRefreshDelay != null) throw new Exception("Provisional self not held");
            order.Sort("ch", new[] { resident, host }, false, 5000); if ((string)order.Sort("ch", new[] { resident, host }, false, 7000).First()["id"] != "host") throw new Exception("Provisional self hold did not expire");

            File.WriteAllText("desktop-parity-validation.json", new JObject {
                ["passed"] = true, ["txSamples"] = samples, ["silentCarrier"] = true, ["lateAudio"] = true, ["newTx"] = true, ["eventArrival"] = true,
                ["provisionalSelf"] = true, ["gifAnimationAndLimits"] = true, ["hardwareAudioVerified"] = false
            }.ToString());
        }
    }
}
