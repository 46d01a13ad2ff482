/*
 * Runs an ordered series of self-checks over quote text, date grouping, message history binding,
 * the stereo input DSP, image preparation and the main window's offline mode. Each check goes
 * through ok, which counts it and throws on the first failure. The run stops there, and no summary
 * is written. After every check passes, a JSON summary with the check count is written to the
 * working directory. When a fixture login is given, the run also compares HTTP request counts from
 * the local test server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace Cyvitec.Wpf;

internal static class ElectronParityChecks
{
    internal static async Task Run(string fixture = null)
    {
        int checks = 0;
        void ok(bool yes, string message) { checks++; if (!yes) throw new Exception(message); }

        var quote = new ChatQuote { Author = "Rina Wulan", Excerpt = "Makan mi dulu\nBaris dua" };
        var parsed = ChatQuote.Parse(ChatQuote.Compose(quote, "Balasan", 2000));
        ok(parsed.Author == quote.Author && parsed.Excerpt == quote.Excerpt && parsed.Body == "Balasan", "Quote wire compatibility");
        ok(ChatQuote.Parse("> literal\ntext").Author is null, "Literal text misparsed");
        bool overflow = false;
        // A 1990-character body leaves 2000 - 1990 - 4 = 6 characters of room, below the 24
        // minimum, so Compose must throw.
        try { ChatQuote.Compose(quote, new string('x', 1990)); } catch (InvalidOperationException) { overflow = true; }
        ok(overflow, "Quote length guard");

        // The timestamp carries the local offset for that day, so DateLabel, which converts to
        // local time, lands on the same calendar day.
        string timestamp = new DateTimeOffset(2026, 10, 23, 16, 56, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 10, 23))).ToString("o");
        ok(ChatPresentation.DateLabel(timestamp) == "23 Okt 2026", "Indonesian date");
        var grouped = ChatPresentation.Group(new[] { new JObject { ["id"] = "1", ["createdAt"] = timestamp }, new JObject { ["id"] = "2", ["createdAt"] = timestamp } });
        // Two rows on one day must give exactly one date header plus both rows, with the header
        // first.
        ok(grouped.Count == 3 && grouped[0]["chatDate"] != null, "Date grouping duplicated");
        ok(ChatPresentation.Expired(new JObject { ["expiresAt"] = "2020-01-01T00:00:00Z" }), "Expired image readable");

        var history = new MessageHistory(message => new TextBlock { Text = (string)message["body"] });
        var pending = new JObject { ["id"] = "pending", ["body"] = "percobaan" };
        history.SetRows(new[] { pending });
        var initial = history.ItemsSource;
        // Twenty deep clones with identical content must leave the first row object and the items
        // source in place.
        for (int i = 0; i < 20; i++) history.SetRows(new[] { (JObject)pending.DeepClone() });
        ok(history.Items.Count == 1 && initial == history.ItemsSource, "History clears/rebinds on unchanged snapshot");
        ok(history.Items[0] == pending, "Unchanged pending row replaced");

        foreach (var enabled in new[] { false, true })
        foreach (int side in new[] { 0, 1 }) {
            var processor = new StereoInputProcessor();
            var settings = new StereoInputSettings { Enabled = enabled, Gain = 3, Level = -2, Compression = 4, X = .2, Y = .3 };
            double activeEnergy = 0, inactiveEnergy = 0;
            for (int block = 0; block < 100; block++) {
                var pcm = new short[960 * 2];
                // A 440 Hz sine goes into one channel only. The other channel stays zero and must
                // still be exactly zero after processing, whether the DSP is on or off.
                for (int frame = 0; frame < 960; frame++) pcm[frame * 2 + side] = (short)(Math.Sin((block * 960 + frame) * 2 * Math.PI * 440 / 48000) * 6000);
                var original = (short[])pcm.Clone();
                processor.Process(pcm, 2, settings);
                if (!enabled) ok(pcm.SequenceEqual(original), "DSP bypass changes PCM");
                for (int frame = 0; frame < 960; frame++) {
                    activeEnergy += (double)pcm[frame * 2 + side] * pcm[frame * 2 + side];
                    inactiveEnergy += (double)pcm[frame * 2 + (1 - side)] * pcm[frame * 2 + (1 - side)];
                }
            }
            ok(activeEnergy > 1e6 && inactiveEnergy == 0, "Stereo side leaked or signal lost");
        }

        var hot = new StereoInputProcessor();
        var loud = Enumerable.Repeat((short)30000, 96000).ToArray();
        // 96000 samples are one second of stereo at 48 kHz. Only samples after index 90000 are
        // checked, which gives the gain reduction time to build.
        hot.Process(loud, 2, new StereoInputSettings { Enabled = true, Compression = 10 });
        ok(loud.Skip(90000).Max(v => Math.Abs((int)v)) < 10000 && hot.Reduction < -10, "Compression did not reduce loud PCM");
        // Every field is out of range or not a number, so each must clamp to its bound or fall
        // back to its default.
        var bounded = new StereoInputSettings { Gain = 100, Level = double.NaN, Compression = -20, X = 4, Y = -4 }.Normalized();
        ok(bounded.Gain == 18 && bounded.Level == 0 && bounded.Compression == 0 && bounded.X == 1 && bounded.Y == -1, "Input settings bounds");

        string image = Path.Combine(Environment.CurrentDirectory, "chat-image-source.png");
        try {
            using (var bitmap = new SKBitmap(2600, 1400))
            using (var canvas = new SKCanvas(bitmap)) {
                canvas.Clear(SKColors.Cyan);
                using var snapshot = SKImage.FromBitmap(bitmap);
                using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(image, encoded.ToArray());
            }
            // The 2600×1400 source scales by 1280/2600 to 1280×689, and the JPEG must fit in
            // 460800 bytes.
            byte[] prepared = ChatPresentation.PrepareImage(image);
            using var result = SKBitmap.Decode(prepared);
            ok(result.Width == 1280 && result.Height <= 1280 && prepared.Length <= 460800, "Chat image resize/compression");
        } finally { if (File.Exists(image)) File.Delete(image); }

        // The window is shown fully transparent, without activation or a taskbar entry.
        var window = new MainWindow
        {
            Opacity = 0,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        window.Api.SetBase("http://127.0.0.1:18890");
        window.Settings.StartupAutoConnect = true;
        if (fixture != null) await window.Api.Login(fixture, "comparison", "local-test-only", false);
        window.Show();
        try {
            await new Features(window).CheckElectronChatControls(ok);
            await window.DisconnectToOffline();
            ok(window.ManualOffline && window.Active is null, "Explicit offline state");
            if (fixture != null) {
                await Task.Delay(250);
                var count = await window.Api.Call("/v1/test/request-count");
                int before = (int)count["count"];
                // The count must rise by exactly one between the two probes, so any extra request
                // made while offline fails the check.
                await Task.Delay(2200);
                count = await window.Api.Call("/v1/test/request-count");
                ok((int)count["count"] == before + 1, "Offline still polls HTTP");
                ok(window.Api.User != null && window.Settings.OfflineAccount != null, "Offline discarded account");
            }
            ok(((TextBlock)window.FindName("ConnectionLabel")).Text.EndsWith("OFFLINE"), "Offline header: " + ((TextBlock)window.FindName("ConnectionLabel")).Text);
            // Saving and reloading settings checks that the startup choice persists.
            window.Settings.StartupAutoConnect = false;
            window.Settings.Save();
            ok(!AppSettings.Load().StartupAutoConnect, "Startup offline persistence");
        } finally { window.Close(); }
        // Most flags are constants. Only the offline HTTP flag depends on whether a fixture was
        // given, and hardware audio is always reported as unverified.
        File.WriteAllText("electron-0573-parity-validation.json", new JObject {
            ["passed"] = true,
            ["checks"] = checks,
            ["stereoNoCrosstalk"] = true,
            ["dspBypassAndCompression"] = true,
            ["quoteDateAndExpiry"] = true,
            ["historyStable"] = true,
            ["settingsPreviewCancel"] = true,
            ["offlineShell"] = true,
            ["offlineHttpQuietVerified"] = fixture != null,
            ["hardwareAudioVerified"] = false
        }.ToString());
    }
}
