/*
 * Holds the main window's shared state and a handful of members. One is a self-check that runs
 * stage-reaction polling and a WebSocket event stream against a local server, then proves a
 * received reaction actually renders. Others queue channel links arriving from outside, describe
 * the OS from the registry, play cues according to audio settings, and show a status toast from
 * any thread. The self-check swaps in test state and parks the StageEffects control in a hidden
 * host window, and its finally block undoes both. QueueExternalChannel stores a link in
 * pendingExternalUri and passes it on only once startup is ready and a user is signed in.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Holds at most one link: queuing a new key before the old one is consumed replaces it.
    /// </summary>
    Uri? pendingExternalUri;
    bool externalStartupReady;
    /// <summary>
    /// Re-entry guard for ConsumeExternalChannel, so two callers never open links at the same time.
    /// </summary>
    bool externalChannelBusy;
    bool stoppingRecord;
    string? recordPhase;
    internal JObject? Active;
    bool globalKeyDown;
    bool refreshing;
    bool joining;
    bool closing;
    bool toggleMode;
    bool desiredTx;
    bool loggingIn;
    JObject? globalPresentation;
    int txRevision;
    string? speakerId;
    string? speakerName;
    int speakerRevision;
    bool pttLocked;
    bool readingStatistics;
    int? lastLatencyMs;
    ulong sentBytes;
    ulong receivedBytes;
    bool remoteCueTalking;
    int remoteCueRevision;
    Features? features;
    VideoSurface? stageVideoSurface;
    VideoSurface? channelVideoSurface;
    DialogWindow? announcement;
    JObject? announcementValue;
    string? stageMenuLogo;
    string? tickerKey;
    string? rosterKey;
    bool directoryPaused;
    Func<bool>? fixtureTxAllowed;
    Func<Task>? fixtureTxStart;
    Action? fixtureTxStop;
    int recordOperation;
    bool restarting;
    bool monitorMode;
    JObject? selectedChannel;
    string? headerRenderKey;
    bool hotkeyCaptureActive;
    bool suppressGlobalHotkeyUntilRelease;
    bool mousePttHeld;
    bool keyboardPttHeld;
    Key heldPttKey;
    double previousMicrophone;
    int stageClickRevision;
    bool applyingAudioSettings;
    bool drainingDirectory;
    internal Func<string, Task<JObject>>? DirectoryFetch;
    int presentationRevision;
    int directoryFailures;
    int channelRevision;
    bool presenceBusy;
    double? stageFixtureViewport;
    double queuedLevel;
    double queuedLeft;
    double queuedRight;
    bool audioMeterPending;
    bool audioRendered;
    bool sessionBlocked;
    Task? sessionDisplacement;
    Window? sessionNotice;
    bool startingBroadcast;
    bool offlineChanging;
    CancellationTokenSource? transportRecovery;
    bool checkingUpdate;
    JObject? pendingUpdate;
    string? pendingUpdateServer;
    string? announcedUpdate;
    PokeStream? pokeStream;
    bool pollingNotifications;
    string? notificationsUser;
    int notificationFailures;
    int? previousNotificationUnread;
    int notificationsGeneration;
    bool eventProfileBusy;
    internal Func<string, string, object, Task<JObject>>? FeedbackRequest;
    Task<JObject>? feedbackReadTask;
    string? feedbackReadError;
    bool feedbackEnabled;
    bool feedbackBusy;
    bool feedbackClosing;
    string? feedbackAccount;
    string? feedbackScope;
    int feedbackRevision;
    DialogWindow? feedbackWindow;
    string? feedbackPollId;
    string? reactionUser;
    string? reactionSlug;
    string? stageSince;
    string? likeSince;
    bool stageBusy;
    bool likeBusy;
    bool reactionPending;
    int reactionGeneration;
    int stageFailures;
    int likeFailures;
    MultiStageStrip? multiStageStrip;
    int stageTransmitterCount;
    string? multiStageSlug;
    string? policyIndicatorKey;
    string? selectedRosterUser;
    int rosterMotionRevision;
    int recordRemaining;

    /// <summary>
    /// Win32 call that returns the asynchronous state of a virtual-key code; the high bit is set
    /// while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Logs in as a local test user and works through the checks in order, recording each as a
    /// named case. It writes stage-polling-validation.json and stage-receive-proof.png to the
    /// working directory.
    /// </summary>
    internal async Task CheckStagePolling(string origin)
    {
        var cases = new JArray();
        // Records the case and then throws on the first failure, so later cases are skipped and
        // the finally block still restores state.
        void Check(bool passed, string name)
        {
            cases.Add(new JObject { ["name"] = name, ["passed"] = passed });
            if (!passed) throw new Exception(name);
        }
        var culture = CultureInfo.CurrentCulture;
        var oldUser = Api.User;
        var oldActive = Active;
        var oldSound = Settings.StageReactionSound;
        var oldOffline = ManualOffline;
        // The cast assumes StageEffects sits in a Panel; the index is kept so the control goes
        // back to the same position among its siblings.
        Panel stageParent = (Panel)StageEffects.Parent;
        int stageIndex = stageParent.Children.IndexOf(StageEffects);
        stageParent.Children.Remove(StageEffects);
        // Zero opacity and no activation give the control real layout and rendering without
        // showing the window or taking focus.
        var host = new Window
        {
            Content = StageEffects,
            Width = 420,
            Height = 320,
            ShowActivated = false,
            ShowInTaskbar = false,
            Opacity = 0
        };
        var played = new List<int>();
        string? sender = null;
        Action<StageReactionEvent> onPlayed = e =>
        {
            played.Add(e.Key);
            sender = e.Sender;
        };
        StageEffects.PlaybackStarted += onPlayed;
        PokeStream? stream = null;
        try
        {
            // A non-English culture makes any culture-sensitive date round trip produce text that
            // differs from the wire cursor.
            CultureInfo.CurrentCulture = new CultureInfo("id-ID");
            Settings.StageReactionSound = false;
            ManualOffline = false;
            await Api.Login(origin, "comparison", "local-test-only", false);
            Active = new JObject { ["slug"] = "test", ["roomType"] = "ptt" };
            ResetReactions();
            host.Show();
            await Task.Delay(50);
            // Covers a UTC cursor with milliseconds and one with an offset; both must stay JSON
            // strings equal to the input rather than become dates.
            foreach (var cursor in new[] { "2026-11-01T14:00:10.123Z", "2026-11-01T22:00:10+08:00" })
            {
                var wire = PlatformApi.ParseResponse(
                    "{\"nextSince\":\"" + cursor + "\",\"readAt\":\"" + cursor + "\"}");
                Check(wire["nextSince"]!.Type == JTokenType.String &&
                    (string?)wire["nextSince"] == cursor &&
                      wire["readAt"]!.Type == JTokenType.String,
                    "wire timestamps remain exact strings: " + cursor);
            }
            // Json.NET's default parsing turns ISO text into a DateTime, and casting back to
            // string formats it in the current culture. The escaped value is expected to be
            // rejected by the API.
            var automaticDate = (string?)JObject.Parse("{\"nextSince\":\"2026-11-01T14:00:10.123Z\"}")["nextSince"]!;
            bool rejected = false;
            try
            {
                await Api.Call("/v1/channels/test/stage-actions?after=0&since=" + Uri.EscapeDataString(automaticDate), "GET");
            }
            catch (InvalidOperationException exception)
            {
                // Only this exception type with exactly this message counts as the expected
                // rejection; any other exception escapes and ends the check.
                rejected = exception.Message == "invalid_request";
            }
            Check(rejected, "old automatic date conversion reproduces API invalid_request");

            await PollStage();
            Check(stageFailures == 0 && stageSince?.Contains("T") == true,
                "initial stage poll preserves ISO cursor");
            // Moved to DateTime.MinValue before the second poll; the check requires the cursor
            // returned by the first poll to be accepted.
            nextStage = DateTime.MinValue;
            await PollStage();
            Check(stageFailures == 0, "second stage poll accepts returned cursor instead of HTTP 400");

            var stageSignal = new TaskCompletionSource<bool>();
            eventSync.SetReady(true);
            // Completes stageSignal when the stream reports a "voice.stage" name, which proves the
            // socket is connected before the peer posts.
            stream = new PokeStream(
                Api,
                _ => { },
                names => { foreach (var name in names) if (name == "voice.stage") stageSignal.TrySetResult(true); },
                null,
                e => eventSync.ObserveSequence((long?)e["eventSequence"]));
            stream.Start();
            // Gives the stream five seconds to connect before failing.
            if (await Task.WhenAny(stageSignal.Task, Task.Delay(5000)) != stageSignal.Task)
                throw new Exception("Local event stream did not connect");
            Check(true, "receiver connects to actual WebSocket event stream");
            using (var peer = new PlatformApi())
            {
                await peer.Login(origin, "stage-peer", "local-test-only", false);
                Check((string?)peer.User!["id"] != (string?)Api.User!["id"],
                    "sender and WPF receiver use different authenticated users");

                // Pushed a minute ahead so the expected playback has to arrive through the stream
                // hint, as the case text states.
                nextStage = DateTime.UtcNow.AddMinutes(1);
                await peer.Call("/v1/channels/test/stage-actions", "POST", new { emoji = 1 });
                // Waits up to 100 × 20 ms = 2 s for the first playback.
                for (int i = 0; i < 100 && played.Count < 1; i++) await Task.Delay(20);
                Check(stageFailures == 0 && played.Count == 1 && played[0] == 1 &&
                      sender == "Peer Pengirim",
                    "reaction posted by other user reaches WPF playback automatically via WebSocket hint");
                RenderTargetBitmap? rendered = null;
                int lit = 0;
                // Up to 20 attempts 40 ms apart, stopping once more than 100 pixels are
                // non-transparent.
                for (int i = 0; i < 20 && lit <= 100; i++)
                {
                    await Task.Delay(40);
                    StageEffects.InvalidateVisual();
                    StageEffects.UpdateLayout();
                    rendered = new RenderTargetBitmap(
                        (int)StageEffects.ActualWidth,
                        (int)StageEffects.ActualHeight,
                        96,
                        96,
                        PixelFormats.Pbgra32);
                    rendered.Render(StageEffects);
                    // Pbgra32 uses four bytes per pixel with alpha last, hence p starts at 3 and
                    // steps by 4. A 400×300 surface gives 480,000 bytes and 120,000 alpha samples.
                    var pixels = new byte[rendered.PixelWidth * rendered.PixelHeight * 4];
                    rendered.CopyPixels(pixels, rendered.PixelWidth * 4, 0);
                    lit = 0;
                    for (int p = 3; p < pixels.Length; p += 4)
                        if (pixels[p] > 0) lit++;
                }
                Check(lit > 100,
                    "received reaction draws actual visible pixels; playing=" + StageEffects.Playing +
                    ", visible=" + StageEffects.IsVisible + ", queued=" + StageEffects.QueuedCount);
                var encoder = new PngBitmapEncoder();
                // rendered is non-null here because the loop body runs at least once.
                encoder.Frames.Add(BitmapFrame.Create(rendered!));
                using (var file = System.IO.File.Create("stage-receive-proof.png")) encoder.Save(file);

                // Clears the first effect so the second reaction plays on its own.
                StageEffects.Reset();
                nextStage = DateTime.UtcNow.AddMinutes(1);
                await peer.Call("/v1/channels/test/stage-actions", "POST", new { emoji = 2 });
                for (int i = 0; i < 100 && played.Count < 2; i++) await Task.Delay(20);
                Check(stageFailures == 0 && played.Count == 2 && played[1] == 2,
                    "subsequent reaction is received with an advancing cursor");
                // An immediate poll after both reactions must not replay them; played has to stay
                // at two.
                nextStage = DateTime.MinValue;
                await PollStage();
                Check(played.Count == 2, "already consumed reactions do not play twice");
            }

            // The first like poll sets likeSince, and the second sends it back, mirroring the
            // stage cursor check.
            await PollLikes();
            nextLike = DateTime.MinValue;
            await PollLikes();
            Check(likeFailures == 0 && likeSince?.Contains("T") == true,
                "like polling also preserves ISO cursor on subsequent requests");

            // Reached only when every Check passed, because any failure throws before this point.
            System.IO.File.WriteAllText(
                "stage-polling-validation.json",
                new JObject
                {
                    ["passed"] = true,
                    ["cases"] = cases,
                    ["caseCount"] = cases.Count,
                    ["httpApiToRealWpfRenderer"] = true,
                    ["webSocketHintsWithoutManualPolling"] = true,
                    ["twoAuthenticatedUsers"] = true,
                    ["localOnly"] = true,
                    ["productionMutations"] = false
                }.ToString());
        }
        finally
        {
            // Cleanup runs in reverse order of setup: detach the handler, take the control out of
            // the host, then put it back before restoring the user, the channel, the sound setting,
            // the offline choice and the culture.
            stream?.Dispose();
            StageEffects.PlaybackStarted -= onPlayed;
            StageEffects.Reset();
            host.Content = null;
            host.Close();
            stageParent.Children.Insert(stageIndex, StageEffects);
            Api.SetUser(oldUser);
            Active = oldActive;
            Settings.StageReactionSound = oldSound;
            ManualOffline = oldOffline;
            CultureInfo.CurrentCulture = culture;
        }
    }
    /// <summary>
    /// Ignores a null key. Before startup is ready the link just waits in pendingExternalUri.
    /// Without a user it prompts for login unless a login is already in progress. Otherwise it
    /// starts consumption without awaiting it.
    /// </summary>
    internal void QueueExternalChannel(string? key)
    {
        if (key == null)
            return;
        pendingExternalUri = new Uri("cyvitec-wpf://ch/" + key);
        if (externalStartupReady)
        {
            if (Api.User == null)
            {
                Status("Masuk terlebih dahulu untuk membuka CH " + key + ".");
                if (!loggingIn) ShowLogin();
            }
            else _ = ConsumeExternalChannel();
        }
    }
    async Task ConsumeExternalChannel()
    {
        if (Api.User == null || externalChannelBusy) return;
        externalChannelBusy = true;
        try
        {
            // Re-reads the field after each await, so links queued while one opens are handled in
            // turn. The loop stops if the user signs out.
            while (pendingExternalUri != null && Api.User != null)
            {
                var next = pendingExternalUri;
                pendingExternalUri = null;
                await OpenMessageLink(next);
            }
        }
        finally { externalChannelBusy = false; }
    }

    /// <summary>
    /// A deferred projection: it reflects channels at the time it is enumerated, not when the
    /// property is read.
    /// </summary>
    internal IEnumerable<JObject> ChannelSnapshot => channels.Select(c => c.Data);
    internal bool IsClosing => closing;
    internal bool SettingsOpen { get; set; }
    /// <summary>
    /// Builds at or above 22000 are named Windows 11 instead of using ProductName. With no key,
    /// build is null and TryParse leaves 0, giving "Windows  (build .) x64". Any exception falls
    /// back to Environment.OSVersion.
    /// </summary>
    internal static string WindowsDescription
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var build = (string?)key?.GetValue("CurrentBuildNumber");
                int.TryParse(build, out int nativeBuild);
                string product = nativeBuild >= 22000
                    ? "Windows 11"
                    : (string?)key?.GetValue("ProductName") ?? "Windows";
                return product + " " + ((string?)key?.GetValue("DisplayVersion") ?? (string?)key?.GetValue("ReleaseId") ?? "") +
                    " (build " + build + "." + key?.GetValue("UBR") + ") " +
                    (Environment.Is64BitOperatingSystem ? "x64" : "x86");
            }
            catch
            {
                return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            }
        }
    }
    void PlayCue(string name, string source = "self")
    {
        // Values in the live audio snapshot take precedence over saved Settings, for both the
        // enable flags and the output device.
        var live = AudioSettingsSnapshot;
        // "message" cues always play; "self" follows CueSelf; every other source follows
        // CueRemote.
        bool enabled = source == "message" ? true :
            source == "self" ? (bool?)live?["CueSelf"] ?? Settings.CueSelf :
            (bool?)live?["CueRemote"] ?? Settings.CueRemote;
        float gain = CuePlaybackVolume;
        int device = (int?)live?["OutputDevice"] ?? Voice.OutputDevice;
        // A disabled cue or a gain of zero or below plays nothing.
        if (!enabled || gain <= 0) return;
        try { cues.Play(name, device, gain); }
        catch (Exception ex) { Status("Bunyi TX: " + ex.Message); }
    }
    internal void Status(string text)
    {
        // Calls from other threads are re-posted to the UI thread and return at once, without
        // waiting for the label to update.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Status(text));
            return;
        }
        if (closing)
            return;
        // Text is passed through Dialogs.Friendly before being shown.
        text = Dialogs.Friendly(text);
        StatusLabel.Text = text;
        StatusLabel.ToolTip = text;
        StatusToast.Visibility = Visibility.Visible;
        // Restarting the timer keeps the toast up for a full period after the latest message.
        toastTimer.Stop();
        toastTimer.Start();
    }
    /// <summary>
    /// Reads the version of the assembly that contains App at each access.
    /// </summary>
    internal static string ApplicationWindowTitle =>
        "Cyvitec " + typeof(App).Assembly.GetName().Version;
}
