/*
 * Runs a sequence of self-checks on shared components. Each check throws an Exception at its first
 * mismatch and otherwise sets a pass flag or a case count in the caller's result object. Reference
 * JSON files in the current directory supply expected outcomes for VIP expiry text, the voice gate
 * and hotkeys, while other checks build their inputs inline, render controls offscreen or call the
 * components' own Check methods. Order matters where state is shared: one UserOrder instance
 * carries its hold across successive Sort calls, and the final sign-in check awaits a local
 * callback driven by an HTTP client task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

internal static class FeatureChecks
{
    /// <summary>
    /// A throw aborts the remaining checks, leaving result with only the flags set before it.
    /// </summary>
    internal static async Task Run(JObject result)
    {
        // Compare against the Electron token-expiry evidence, not the culture chosen for this replay.
        string expiryReferencePath = Path.Combine(Environment.CurrentDirectory, "vip-expiry-reference-cases.json");
        // Without the reference file the expiry check is skipped and its flag is not set.
        if (File.Exists(expiryReferencePath))
        {
            JObject expiryReference;
            using (var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(File.ReadAllText(expiryReferencePath))))
            {
                // Disabling date parsing keeps date-like strings as raw string tokens when they
                // reach VipExpiryText.
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                expiryReference = JObject.Load(reader);
            }
            // The thread culture is saved here and restored in finally, even when a case throws.
            var original = System.Threading.Thread.CurrentThread.CurrentCulture;
            int expiryCases = 0;
            try
            {
                foreach (string culture in new[] { "en-US", "id-ID", "tr-TR" })
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
                    foreach (JToken expiryCase in (JArray)expiryReference["cases"]!)
                    {
                        // Each value is tested twice: as loaded, and after a round trip through
                        // compact JSON text and JToken.Parse, whose default settings can turn
                        // date-like strings into Date tokens.
                        foreach (JToken value in new JToken[]
                        {
                            expiryCase["value"]!,
                            JToken.Parse(expiryCase["value"]!.ToString(Newtonsoft.Json.Formatting.None))
                        })
                        {
                            if (Features.VipExpiryText(value) != (string)expiryCase["expected"]!)
                                throw new Exception("VIP expiry date differs from Electron under " + culture);
                            // Counts culture-case-form combinations; for example, 10 reference
                            // cases would give 3 × 10 × 2 = 60.
                            expiryCases++;
                        }
                    }
                }
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = original; }
            string expiryValidationPath = Path.Combine(Environment.CurrentDirectory, "vip-expiry-reference-validation.json");
            var expiryValidation = new JObject();
            expiryValidation["cases"] = expiryCases;
            expiryValidation["sourceComparedPassed"] = true;
            expiryValidation["cultures"] = new JArray("en-US", "id-ID", "tr-TR");
            // The reference file's hash is copied through so the validation record identifies the
            // cases it checked.
            expiryValidation["sourceSha256"] = expiryReference["sourceSha256"];
            File.WriteAllText(expiryValidationPath, expiryValidation.ToString());
            result["vipExpirySixtyCultureAndJsonCasesPassed"] = true;
        }

        // Electron popups have fixed minimums. A starting size larger than the minimum survives
        // the hidden-window native constraint boundary.
        var popupClamp = Dialogs.Window(null, "Popup minimum fixture", 340d, 320d);
        // The minimums of 300 by 260 must be applied while the requested width of 340, which is
        // above the minimum, is kept.
        if (popupClamp.MinWidth != 300 || popupClamp.MinHeight != 260 || popupClamp.Width != 340)
            throw new Exception("Popup minimum dimensions differ from Electron.");
        popupClamp.Close();
        result["popupMinimum300By260Passed"] = true;

        // Each component check throws on its own failure, so the flag after it is set only when
        // the check returns.
        RosterStateIcons.Check();
        result["rosterRestrictionSvgPassed"] = true;
        MediaRetry.Check();
        result["mediaRetryTimingPassed"] = true;
        MediaImage.CheckBrightness();
        result["previewBrightnessAlphaPassed"] = true;
        MediaImage.CheckGeometry();
        result["mediaTwentyFourDpiPixelCasesPassed"] = true;
        AvatarCrop.Check();
        result["avatarCropGeometryAndExportPassed"] = true;
        StageReactions.CheckRender();
        result["stageFortySixActionsRenderedPassed"] = true;
        // Set on the same CheckRender call as the previous flag.
        result["stageColoredEmojiPassed"] = true;
        foreach (string format in new[] { "gif", "webp" })
        {
            // Reads the embedded gif and webp test resources fully into memory before the
            // animation check.
            using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Tests/finite." + format)).Stream;
            using var data = new MemoryStream();
            stream.CopyTo(data);
            AnimatedImage.CheckFiniteAnimation(data.ToArray());
            result[format + "FiniteAnimationPassed"] = true;
        }
        // An empty vip duration must yield one entry, "36500" must come back as vipDays 36500, and
        // a member change must yield one entry.
        if (Features.EntitlementChange("vip", "").Count != 1 || (int)Features.EntitlementChange("vip", "36500")["vipDays"]! != 36500 || Features.EntitlementChange("member", "10").Count != 1)
            throw new Exception("VIP duration preservation failed.");
        // Each value must raise InvalidOperationException; any other exception type is not caught
        // here and ends Run.
        foreach (string invalid in new[] { "0", "36501", "-1", "1.5", "abc" })
        {
            bool rejected = false;
            try { Features.EntitlementChange("vip", invalid); }
            catch (InvalidOperationException) { rejected = true; }
            if (!rejected) throw new Exception("Invalid VIP duration accepted.");
        }
        result["vipEntitlementValidationPassed"] = true;

        var order = new UserOrder();
        // z arrived first, a is transmitting, and host and mod carry roles.
        var people = new JArray { new JObject { ["id"] = "z", ["joinedAt"] = 1 }, new JObject { ["id"] = "a", ["joinedAt"] = 2, ["transmitting"] = true }, new JObject { ["id"] = "host", ["joinedAt"] = 3, ["roles"] = new JArray("host") }, new JObject { ["id"] = "mod", ["joinedAt"] = 4, ["roles"] = new JArray("channel_moderator") } };
        // The local function reuses one UserOrder, so hold state persists between calls; now is
        // passed in milliseconds.
        string Sort(bool talking, double now) => string.Join(",", order.Sort("one", people.OfType<JObject>(), talking, now).Select(u => (string)u["id"]!));
        // At time 0 role holders come first, then the rest by arrival, and transmission is ignored
        // when talking is false.
        if (Sort(false, 0) != "host,mod,z,a") throw new Exception("Directory authority/arrival order failed.");
        people.Add(new JObject { ["id"] = "host2", ["joinedAt"] = 5, ["roles"] = new JArray("host") });
        // Permission changes cannot move a row before or during the bounded hold.
        if (Sort(false, 2) != "host,mod,z,a,host2" || order.NextRefreshDelay != 2000) throw new Exception("Directory arrival hold failed.");
        // At 2002 the 2000 ms hold started at time 2 has elapsed, so host2 moves up beside host
        // and no further refresh is pending.
        if (Sort(false, 2002) != "host,host2,mod,z,a" || order.NextRefreshDelay != null) throw new Exception("Directory hold release failed.");
        // With talking enabled the transmitting user a jumps ahead of every role holder.
        if (Sort(true, 2003) != "a,host,host2,mod,z") throw new Exception("Roster talking priority failed.");
        // Removing a and sorting once lets the order register the departure before a rejoins with
        // a later joinedAt.
        people.RemoveAt(1);
        Sort(false, 2004);
        people.Add(new JObject { ["id"] = "a", ["joinedAt"] = 9 });
        // The rejoined a must be held at the end instead of returning to its old position.
        if (!Sort(false, 2005).EndsWith(",a")) throw new Exception("Directory rejoin hold failed.");
        result["userOrderingPassed"] = true;

        var meter = new AudioMeter { Width = 16, Height = 144, Value = 75 };
        meter.Measure(new Size(16, 144));
        meter.Arrange(new Rect(0, 0, 16, 144));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(16, 144, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(meter);
        var pixels = new byte[16 * 144 * 4];
        bitmap.CopyPixels(pixels, 16 * 4, 0);
        int litRows = 0;
        // Samples one byte per row in column 8 (the green byte of each Pbgra32 pixel) and counts
        // rows where it exceeds 100.
        for (int row = 0; row < 144; row++) if (pixels[(row * 16 + 8) * 4 + 1] > 100) litRows++;
        // A level of 75 must light between 40 and 100 of the 144 rows.
        if (litRows < 40 || litRows > 100) throw new Exception("Audio meter did not render proportional level.");
        result["audioMeterRenderedPassed"] = true;

        // Restore clamps actual off-screen coordinates.
        Directory.CreateDirectory(PlatformApi.DataDirectory);
        // Stores a size of 430 by 350 at a far off-screen position under the key "fixture".
        File.WriteAllText(Path.Combine(PlatformApi.DataDirectory, "windows.json"), "{\"fixture\":{\"Left\":-99999,\"Top\":-99999,\"Width\":430,\"Height\":350,\"Maximized\":false}}");
        // The minimums are below the stored size, so they must not alter the restored width and
        // height.
        var resizable = new Window { MinWidth = 340, MinHeight = 250 };
        WindowMemory.Restore(resizable, "fixture");
        // Size must be kept exactly while the position is pulled back inside the work area.
        if (resizable.Width != 430 || resizable.Height != 350 || resizable.Left < SystemParameters.WorkArea.Left || resizable.Top < SystemParameters.WorkArea.Top)
            throw new Exception("Window size restore/clamp failed.");
        result["windowGeometryRestorePassed"] = true;

        // The source grants move_user and the destination grants pull_user.
        var source = new JObject { ["slug"] = "source", ["canJoin"] = true, ["permissions"] = new JObject { ["move_user"] = true } };
        var destination = new JObject { ["slug"] = "destination", ["canJoin"] = true, ["permissions"] = new JObject { ["pull_user"] = true } };
        // Both move and pull must pass, and moving within the same channel or moving oneself must
        // fail.
        if (!Features.CanMove(source, destination, "self", "target", "move") || !Features.CanMove(source, destination, "self", "target", "pull") || Features.CanMove(source, source, "self", "target", "move") || Features.CanMove(source, destination, "self", "self", "move"))
            throw new Exception("Transfer permission gating failed.");
        source["canJoin"] = false;
        // Losing join access on the source does not block a move, but losing it on the destination
        // does.
        if (!Features.CanMove(source, destination, "self", "target", "move")) throw new Exception("Source directory access incorrectly blocks permitted move.");
        destination["canJoin"] = false;
        if (Features.CanMove(source, destination, "self", "target", "move")) throw new Exception("Forbidden destination accepted.");
        result["transferPermissionGatingPassed"] = true;

        var gate = new VoiceGate();
        // A fixed UTC epoch turns each step's millisecond offset into an absolute timestamp.
        var gateEpoch = new DateTime(2026, 10, 11, 0, 0, 0, DateTimeKind.Utc);
        var transmission = JObject.Parse(File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "transmission-reference.json")));
        int gateCases = 0;
        foreach (JToken fixture in (JArray)transmission["gate"]!)
        {
            // Each fixture starts from a reset gate so state does not carry over between fixtures.
            gate.Reset();
            foreach (JToken step in (JArray)fixture["steps"]!)
            {
                // A step marked not allowed resets the gate instead of feeding it a level.
                if ((bool?)step["allowed"] == false) gate.Reset();
                // For a disallowed step the && short-circuits to false, so its expected value must
                // be false; the hold passed to Update is 350 ms.
                if ((!((bool?)step["allowed"] == false) && gate.Update((double)step["level"]!, (double)fixture["threshold"]!, gateEpoch.AddMilliseconds((double)step["time"]!), 350)) != (bool)step["expected"]!)
                    throw new Exception("VOX differs from Electron: " + fixture["name"]);
                // Every step is counted, disallowed ones included.
                gateCases++;
            }
        }
        result["voiceGatePassed"] = true;
        result["voiceGateSourceCases"] = gateCases;

        // Capability-based comparison with the original parser: modifier-only bindings
        // fire on that modifier while keyboard-led bindings require exact modifiers.
        int hotkeyCases = 0;
        foreach (JToken oracle in (JArray)transmission["hotkeys"]!)
        {
            // Mask bits are 1 Ctrl, 2 Alt, 4 Shift and 8 Win; for example, 5 means Ctrl+Shift.
            int mask = (int)oracle["mask"]!;
            int eventMask = (int)oracle["eventMask"]!;
            var hotkey = new AppSettings
            {
                Hotkey = (string)oracle["key"]!,
                HotkeyCtrl = (mask & 1) != 0,
                HotkeyAlt = (mask & 2) != 0,
                HotkeyShift = (mask & 4) != 0,
                HotkeyWin = (mask & 8) != 0,
            };
            // The event name must be a Key enum name, otherwise Enum.Parse throws and ends Run.
            var pressed = (Key)Enum.Parse(typeof(Key), (string)oracle["event"]!);
            var modifiers = (((eventMask & 1) != 0 ? ModifierKeys.Control : 0) |
                             ((eventMask & 2) != 0 ? ModifierKeys.Alt : 0) |
                             ((eventMask & 4) != 0 ? ModifierKeys.Shift : 0) |
                             ((eventMask & 8) != 0 ? ModifierKeys.Windows : 0));
            // Both the press match and the release test must agree with the reference entry.
            if (hotkey.MatchesHotkey(pressed, modifiers) != (bool)oracle["matches"]! || hotkey.ReleasesHotkey(pressed) != (bool)oracle["releases"]!)
                throw new Exception("Hotkey differs from Electron: " + oracle);
            hotkeyCases++;
        }
        result["hotkeySourceCases"] = hotkeyCases;

        // Exact PKCE challenge vector and one-shot loopback with a real system-browser URL.
        if (GoogleAuth.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk") != "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM")
            throw new Exception("PKCE RFC vector mismatch.");
        // These are filled in by the URI callback and read back by the callback task and the
        // exchange check.
        string challenge = null, state = null, redirect = null; Task callback = null;
        // Ten seconds bound the whole sign-in so a missing callback cannot hang Run.
        using var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The first lambda receives the URI SignIn produced and plays the browser; the second
        // receives the exchange body and returns a token.
        string token = await GoogleAuth.SignIn(new JObject { ["client_id"] = "local-test.apps.googleusercontent.com" }, cancel.Token, uri =>
        {
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            challenge = query["code_challenge"]; state = query["state"]; redirect = query["redirect_uri"];
            // The browser requests run on another task so the URI callback returns at once and
            // SignIn can receive the requests.
            callback = Task.Run(async () =>
            {
                using var browser = new System.Net.Http.HttpClient();
                // Wrong state must be rejected without consuming the first useful code.
                using var rejected = await browser.GetAsync(redirect + "?state=wrong&code=bad");
                // A mismatched state must get 400 Bad Request, after which the correct state must
                // still succeed.
                if (rejected.StatusCode != System.Net.HttpStatusCode.BadRequest) throw new Exception("OAuth accepted invalid state.");
                using var accepted = await browser.GetAsync(redirect + "?state=" + Uri.EscapeDataString(state!) + "&code=fixture-code");
                if (!accepted.IsSuccessStatusCode) throw new Exception("OAuth callback failed.");
            });
            return Task.CompletedTask;
        }, body =>
        {
            // Hashing the submitted verifier must reproduce the challenge from the URI, tying the
            // exchange to the same sign-in attempt.
            if (body["code"] != "fixture-code" || GoogleAuth.Challenge(body["code_verifier"]) != challenge) throw new Exception("OAuth code/verifier mismatch.");
            return Task.FromResult("fixture-id-token");
        });
        // Awaiting the browser task surfaces any exception it threw.
        await callback!;
        if (token != "fixture-id-token") throw new Exception("OAuth exchange failed.");
        result["googlePkceLoopbackPassed"] = true;
    }
}
