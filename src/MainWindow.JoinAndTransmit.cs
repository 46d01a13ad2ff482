/*
 * Joins, leaves and reports presence on voice channels, and drives push-to-talk transmit,
 * including a recorder mode that records talk locally and plays it back instead of publishing it.
 * Join asks the API for a grant, configures audio, connects the voice session, then reports
 * presence; Leave resets the window and voice state and deletes server presence. The counters
 * channelRevision, txRevision and recordOperation let an async step see that a later join, leave
 * or transmit superseded it and drop its result. A local fixture routine drives these paths plus
 * header, settings and media checks against a test server and writes audit files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using SkiaSharp;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns without error when a join is already running, nobody is signed in, or takeOver is
    /// false while the session is blocked. It throws when canJoin is not true, or when monitoring
    /// is asked for on a channel without monitorAvailable. Any failure after selection is rethrown
    /// once the catch has torn the session down.
    /// </summary>
    internal async Task Join(JObject channel, bool? monitorRequest = null, bool takeOver = true, bool recovering = false, CancellationToken cancellation = default) {
if (takeOver) await ResumeSessionTakeover(); else if (sessionBlocked) return;
// A recovery-driven join keeps its own recovery running; any other join cancels pending transport
// recovery so it cannot reconnect over this one.
if (!recovering) CancelTransportRecovery();
cancellation.ThrowIfCancellationRequested();
// A null monitorRequest falls back to the window's current monitorMode.
var monitor = monitorRequest ?? monitorMode;
if (joining || Api.User is null) return;
// Only an explicit false blocks; a missing profileCompleted flag lets the join go on, and so does
// CompleteProfile returning true.
if (Api.User["profileCompleted"]?.Value<bool?>() == false && !features.CompleteProfile()) return;
if (channel["canJoin"]?.Value<bool?>() != true)
    throw new InvalidOperationException("Tidak memiliki izin bergabung.");
if (monitor && channel["monitorAvailable"]?.Value<bool?>() != true)
    throw new InvalidOperationException("Channel ini tidak dapat dipantau.");
selectedChannel = channel;
// Bumping channelRevision makes any Presence call still waiting on the semaphore drop its report.
channelRevision++;
// Set before the first await so a reentrant Join stops at the guard above and CanTx refuses
// transmit until the finally clears it.
joining = true;
UpdateControls();
try {
// Refresh and duplicate selection resolve before disconnecting the grant in use.
if (Active?["slug"]?.ToString() == channel["slug"]?.ToString() &&
    (Voice.Grant?["monitor"]?.Value<bool?>() ?? false) == monitor) {
    // Only the voice link is dropped here, so the directory view and server presence are kept,
    // unlike the Leave path.
    StopTx();
    await Voice.Disconnect();
} else {
    // Leave(false) releases the old channel but leaves the directory visible and unpaused.
    await Leave(false);
}
directoryPaused = false;
StageBorder.Visibility = Visibility.Visible;
departedUsers.Clear();
Active = channel;
RenderActive();
var slug = channel["slug"]!.ToString();
Status("Menghubungkan " + channel["name"] + "…");
cancellation.ThrowIfCancellationRequested();
// Monitor grants post an empty body to the monitor endpoint; others post takeOver to the room
// token endpoint.
var grant = await Api.Call(monitor
    ? "/v1/channels/" + Uri.EscapeDataString(slug) + "/monitor"
    : "/v1/rooms/" + Uri.EscapeDataString(slug) + "/token", "POST", monitor ? (object)new { } : new { takeOver });
cancellation.ThrowIfCancellationRequested();
// Each sessionBlocked check after an await turns a takeover seen mid-join into cancellation, which
// the catch turns into a leave.
if (sessionBlocked) throw new OperationCanceledException();
await Voice.ConfigureAudio(ResolveInputDevice(), ResolveOutputDevice(),
    Settings.Noise, Settings.Agc, false);
cancellation.ThrowIfCancellationRequested();
if (sessionBlocked) throw new OperationCanceledException();
await Voice.Connect(grant, slug);
cancellation.ThrowIfCancellationRequested();
if (sessionBlocked) throw new OperationCanceledException();
try {
    // Audio is configured again after Connect, with the last flag true only for non-monitor,
    // non-broadcast rooms. A failure here only sets the status and the join still succeeds.
    await Voice.ConfigureAudio(ResolveInputDevice(), ResolveOutputDevice(),
        Settings.Noise, Settings.Agc,
        !monitor && !Features.BroadcastRoom(channel));
} catch (Exception audio) { Status("Perangkat audio: " + audio.Message); }
// The shared switch runs only for non-monitor joins, but the private room confirm runs for both,
// sending privateGeneration or 0 when absent.
if (!monitor && grant["transportMode"]?.ToString() == "shared_ptt")
    await Api.Call("/v1/channels/" + Uri.EscapeDataString(slug) + "/shared-switch", "POST", new { });
if (grant["transportMode"]?.ToString() == "private_room")
    await Api.Call("/v1/channels/" + Uri.EscapeDataString(slug) + "/private-room/confirm",
        "POST", new { generation = grant["privateGeneration"]?.Value<int?>() ?? 0 });
RenderActive();
// Example: audioStereo true and no audioAudioBitrateKbps yields "STEREO · 32 kbps".
CodecLabel.Text = (grant["audioStereo"]?.Value<bool?>() == true ? "STEREO" : "MONO")
    + " · " + (grant["audioBitrateKbps"]?.Value<int?>() ?? 32) + " kbps";
await SyncBroadcast();
await Presence();
// Only non-monitor joins are remembered, keyed by base URL and user id.
if (!monitor) {
    Settings.RememberChannel(Api.BaseUrl, Api.User?["id"]?.ToString(), slug);
    Settings.Save();
}
Status((monitor ? "Pantau · " : "Terhubung · ") + channel["name"]);
} catch {
// A failed recovery only stops transmit and disconnects voice, without clearing Active or deleting
// server presence; other failures run the full Leave.
if (recovering) { StopTx(); await Voice.Disconnect(); }
else await Leave();
throw;
} finally { joining = false; RenderActive(); UpdateControls(); }
    }

    /// <summary>
    /// With pauseDirectory true the channel list and stage are also blanked and the directory
    /// paused; false keeps them for a join that follows. Voice is disconnected and server presence
    /// deleted last, after all local state is reset.
    /// </summary>
    internal async Task Leave(bool pauseDirectory = true) {
await features.StopChannelCapture();
CancelTransportRecovery();
directoryPaused = pauseDirectory;
if (pauseDirectory) {
    ChannelList.ItemsSource = null;
    StageBorder.Visibility = Visibility.Collapsed;
    StageCode.Text = ChannelTitle.Text = "";
    TopicLabel.Text = SpeakerName.Text = "";
    SpeakerCaption.Visibility = Visibility.Collapsed;
    StageMenuButton.Content = null;
    ContentPane.Background = null;
}
// Bumping channelRevision makes an in-flight Presence call discard its report.
channelRevision++;
rosterHintTimer.Stop();
selectedRosterUser = null;
departedUsers.Clear();
// Sorting an empty roster resets the stored roster order.
speakerRevision++; speakerId = speakerName = null; rosterOrder.Sort("", Enumerable.Empty<JObject>(), false, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
remoteCueRevision++; cues.Stop("tx-off"); remoteCueTalking = false;
lastLatencyMs = null; sentBytes = receivedBytes = 0; statisticsAt = DateTime.UtcNow;
RateLabel.Text = "TX: 0.0 KiB/s\nRX: 0.0 KiB/s";
recorderProbe.Dispose();
voiceGate.Reset();
recorder.Cancel();
// The monitor flag and slug are read before StopTx and Active = null, since both are cleared below
// but needed for the server delete.
var monitor = Voice.Grant?["monitor"]?.Value<bool?>() == true;
var slug = Active?["slug"]?.ToString();
StopTx();
Active = null;
RenderPolicyIndicators();
Ticker.Text = "";
TickerCanvas.Visibility = Visibility.Collapsed;
AnimateTicker();
announcement?.Close(); announcement = null; announcementValue = null; seenAnnouncements.Clear(); announcementOrder.Clear(); globalPresentation = null; globalPresentationAt = DateTime.MinValue; AnnouncementReplay.Visibility = Visibility.Collapsed;
StageDim.Opacity = ChannelDim.Opacity = 0;
ResetReactions();
stageVideoSurface.Clear();
channelVideoSurface.Clear();
AnimatedImage.Stop(StageImage);
AnimatedImage.Stop(ChannelBackground);
rosterKey = null;
StageOverlay.Visibility = Visibility.Collapsed;
StageImage.Tag = null; StageImage.Source = null; StageImage.Visibility = Visibility.Collapsed;
ChannelBackground.Tag = null; ChannelBackground.Source = null;
ChannelBackground.Visibility = Visibility.Collapsed;
rosterMotionRevision++; RosterDepartures.Children.Clear(); UserWave.ClearLevels();
UserList.ItemsSource = null;
RosterTitle.Text = "Belum terhubung ke channel.";
RosterTitle.Visibility = Visibility.Visible;
StageUserCount.Text = "0 USER";
StageLeft.Value = StageRight.Value = 0;
ConnectionLabel.Text = "OFFLINE";
UpdateControls();
// Disconnect errors only set the status so the presence delete below still runs.
try {
    await Voice.Disconnect();
} catch (Exception e) { Status("Koneksi audio ditutup: " + e.Message); }
// Example: non-monitor slug "lobby" sends DELETE
// /v1/channels/presence?slug=lobby&intentional=true.
if (slug is not null && Api.User is not null) {
    try {
        var path = monitor
            ? "/v1/channels/" + Uri.EscapeDataString(slug) + "/monitor"
            : "/v1/channels/presence?slug=" + Uri.EscapeDataString(slug) + "&intentional=true";
        await Api.Call(path, "DELETE", null);
    } catch (Exception e) { Status(e.Message); }
}
    }

    /// <summary>
    /// Revision and session are captured before the semaphore wait, so reports run one at a time
    /// and a queued report from a superseded channel or session returns without calling the API.
    /// Monitor grants send a PUT heartbeat; others post transmit state and then verify the
    /// microphone track.
    /// </summary>
    internal async Task Presence() {
var revision = channelRevision; var session = Api.SessionVersion;
await presenceReports.WaitAsync();
try {
// A later roster or monitor operation invalidates an earlier resolved report.
if (revision != channelRevision || session != Api.SessionVersion) return;
if (!Voice.Connected || Active is null) return;
var path = "/v1/channels/" + Uri.EscapeDataString(Active["slug"]!.ToString());
if (Voice.Grant?["monitor"]?.Value<bool?>() == true) {
    await Api.Call(path + "/monitor", "PUT", new { });
    presenceSucceededAt = DateTime.UtcNow;
    presenceSucceededRevision = revision;
    return;
}

// The publication id is sent only while transmitting; null otherwise.
var publication = Voice.Transmitting ? Voice.MicrophonePublicationSid : null;
var response = await Api.Call(path + "/presence", "POST", new {
    transmitting = Voice.Transmitting,
    microphonePublicationSid = publication,
    deviceLabel = WindowsDescription,
    clientVersion = typeof(App).Assembly.GetName().Version + "-wpf",
    clientSurface = "Cyvitec WPF",
    latencyMs = lastLatencyMs
});
// Confirm the track before recording this presence as successful.
if (revision == channelRevision && session == Api.SessionVersion) {
    try {
        await Voice.VerifyMicrophone(response["microphone"] as JObject, publication);
    } catch {
        // A failed microphone check stops transmit before the error propagates to the caller.
        StopTx(); throw;
    }
}
// The captured revision, not the current one, is stored, so readers can compare it with
// channelRevision.
presenceSucceededAt = DateTime.UtcNow; presenceSucceededRevision = revision;
} finally { presenceReports.Release(); }
    }

    /// <summary>
    /// Runs a scripted check against a local test server; every mismatch throws and ends the run,
    /// so later checks assume earlier ones passed.
    /// </summary>
    internal async Task TestApi(string server) {
await Api.Login(server, "comparison", "local-test-only", false);
SetAccount();
await Refresh();
// RunContinuationsAsynchronously keeps TrySetResult in the stream callbacks from running the
// awaiting code inline on the stream's thread.
var eventReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
var presenceReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
using (var stream = new PokeStream(Api, evt => {
if (evt["id"]?.ToString() == "fixture-poke" &&
    evt["senderId"]?.ToString() == "22222222-2222-4222-8222-222222222222") eventReceived.TrySetResult(true);
}, ids => {
if (ids.Contains("22222222-2222-4222-8222-222222222222")) presenceReceived.TrySetResult(true);
})) {
// Exercise the managed event transport against the fragmented event fixture.
stream.Start();
var events = Task.WhenAll(eventReceived.Task, presenceReceived.Task);
// Both the event and the presence id must arrive within 8000 ms.
if (await Task.WhenAny(events, Task.Delay(8000)) != events)
throw new Exception("Managed colek transport failed presence/fragmented event.");
await events;
stream.Dispose(); stream.Dispose();
}
// channels was filled by Refresh; the fixture must yield exactly two and the second becomes
// Active.
if (channels.Count != 2) throw new Exception("Channel directory fixture mismatch.");
Active = channels[1].Data; RenderActive();
var profile = await Api.Call("/v1/me/profile", "PUT", new { displayName = "WPF Comparison", gender = "LOCAL", bio = "Pengujian lokal" });
Api.SetUser((JObject)profile["user"]!);
var message = await Api.Call("/v1/messages/22222222-2222-4222-8222-222222222222", "POST", new { body = "Uji WPF native" });
if (message["message"]?["body"]?.ToString() != "Uji WPF native") throw new Exception("PM send fixture mismatch.");
var conversation = await Api.Call("/v1/messages/22222222-2222-4222-8222-222222222222", "GET", null);
if ((conversation["messages"] as JArray)?.Count != 1) throw new Exception("PM history fixture mismatch.");
await Api.Call("/v1/messages/22222222-2222-4222-8222-222222222222/read", "POST", new { });
await Api.Call("/v1/me/vip-style", "PATCH", new { textColor = "cyan", entryMotion = 1, leaveMotion = 1 });
await Api.Call("/v1/channels/test/policy", "PUT", new { dimBackgroundOnSpeaker = false, hideRoomBackground = false, globalBackgroundEnabled = false, imageAnimationEnabled = true, imageMotion = false });

await Api.Call("/v1/me/vip-style", "PATCH", new { badgeHidden = true });
// Each badge change is written and read back immediately, then restored.
if ((await Api.Call("/v1/me/vip-style", "GET", null))["style"]?["badgeHidden"]?.Value<bool?>() != true)
    throw new Exception("Immediate VIP badge persistence failed.");
await Api.Call("/v1/me/vip-style", "PATCH", new { badgeHidden = false });
if ((await Api.Call("/v1/me/vip-style", "GET", null))["style"]?["badgeHidden"]?.Value<bool?>() != false)
    throw new Exception("VIP badge restore failed.");
var denied = false;
// Only an InvalidOperationException with message permission_denied counts as denial; other
// exception types propagate out.
try { await Api.Call("/v1/admin/users", "GET", null); }
catch (InvalidOperationException exception) { denied = exception.Message == "permission_denied"; }
if (!denied) throw new Exception("Admin permission failure was not propagated.");

var image = await Api.LoadImage("/v1/test/image");
if (image is null || image.PixelWidth < 1) throw new Exception("Authenticated image load failed.");
var avatarProbe = new AvatarView { PhotoUrl = "/v1/test/image", Initials = "W" };
// Polls up to 50 times 20 ms, about one second, for the avatar photo.
for (var attempt = 0; attempt < 50 && !avatarProbe.HasPhoto; attempt++) await Task.Delay(20);
if (!avatarProbe.HasPhoto) throw new Exception("Authenticated avatar render failed.");
// Raising Unloaded must not clear the photo.
avatarProbe.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
if (!avatarProbe.HasPhoto) throw new Exception("Avatar cleared during roster reparenting.");
// The expired endpoint must succeed via a transparent token renewal.
if ((await Api.Call("/v1/test/expired", "GET", null))["renewed"]?.Value<bool?>() != true || Api.Token != "local-fixture-token-renewed")
    throw new Exception("Session refresh retry failed.");

// Settings round-trip through Save and Load; hotkey and mode are then restored in memory only.
Settings.Hotkey = "F9"; Settings.Mode = "toggle";
Settings.OutputVolume = 73; Settings.InputGain = 126;
ApplySettings(); Settings.Save();
var reloaded = AppSettings.Load();
if (reloaded.Hotkey != "F9" || reloaded.Mode != "toggle" || reloaded.OutputVolume != 73 || reloaded.InputGain != 126)
    throw new Exception("Settings persistence failed.");
Settings.Hotkey = "Space"; Settings.Mode = "hold"; ApplySettings();

Status("Pengujian API lokal berhasil");
OutputVolume.Value = AudioScale.VolumePosition(80);
InputVolume.Value = AudioScale.MicrophonePosition(125);
TxVolume.Value = AudioScale.VolumePosition(35);
// Each mute button is clicked twice; after unmuting, the sliders must return to their positions.
SoundMute_Click(SpeakerMute, new RoutedEventArgs());
if (!Voice.OutputMuted) throw new Exception("Speaker mute failed.");
SoundMute_Click(SpeakerMute, new RoutedEventArgs());
SoundMute_Click(MicrophoneMute, new RoutedEventArgs());
if (Voice.InputGain != 0) throw new Exception("Mic mute failed.");
SoundMute_Click(MicrophoneMute, new RoutedEventArgs());
SoundMute_Click(TxMute, new RoutedEventArgs());
if (Voice.TxOutputVolume != 0) throw new Exception("TX speaker mute failed.");
SoundMute_Click(TxMute, new RoutedEventArgs());
if (OutputVolume.Value != AudioScale.VolumePosition(80) ||
    InputVolume.Value != AudioScale.MicrophonePosition(125) ||
    TxVolume.Value != AudioScale.VolumePosition(35))
    throw new Exception("Audio mute restore failed.");
Settings.OutputVolume = 100; Settings.InputGain = 100;
Settings.TxVolume = 50;
ApplySettings();
DialogWindow.CaptureDirectory = Path.Combine(Environment.CurrentDirectory, "ui-audit");
DialogWindow.CaptureRecords.Clear();
var dialog = Dialogs.Window(this, "KONTROL SUARA", 292, 342);
// AudioPanel is detached from the popup before becoming dialog content because a WPF element can
// have only one logical parent; it is reattached afterwards.
AudioPopup.Child = null;
dialog.Content = AudioPanel;
dialog.ShowDialog();
dialog.Content = null;
AudioPopup.Child = AudioPanel;
DialogWindow.CaptureDirectory = null;
await Api.LoadImage(Api.User!["avatarUrl"]!.ToString());
await VideoSurface.Check(Api);
var missingImage = new MediaImage();
RenderImage(missingImage, "/v1/test/missing");
// Polls up to 60 times 50 ms, about three seconds, for the failed load to clear Tag.
for (var attempt = 0; attempt < 60 && missingImage.Tag != null; attempt++) await Task.Delay(50);
if (missingImage.Tag != null || missingImage.Source != null)
    throw new Exception("Failed media retained success cache key.");
// The second render must be held back by the retry cooldown, so the server counts exactly one
// missing request.
RenderImage(missingImage, "/v1/test/missing");
if ((await Api.Call("/v1/test/media-counts", "GET", null))["missing"]?.Value<int?>() != 1)
    throw new Exception("Failed media ignored retry cooldown.");
await features.CaptureUi();
directoryPaused = false;
await CheckRecorderPresentation();
await CheckPrivateTransport();
await Leave(false);
// Waiting at ContextIdle lets queued dispatcher work from Leave run before the checks that follow.
await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
directoryPaused = false;
CheckRosterReference();
CheckStageGeometry();
await CheckInteractions();
await CheckStartupResume();
await CheckPerformancePreservation();
await CheckPresentationRefresh();
await CheckDirectorySync();
CheckHeaderStates();
File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "ui-audit", "capture-manifest.json"),
    JsonConvert.SerializeObject(DialogWindow.CaptureRecords.Values, Formatting.Indented));
    }

/// <summary>
/// Saves user, channel and mode state, renders the header for 11 scenes at 3 widths (33 evidence
/// rows), and restores everything in the finally. Example: scenes landing, recorder and monitor
/// also get canManage, yet only private-manager may show PRIVATE ROOM.
/// </summary>
void CheckHeaderStates()
{
var oldUser = Api.User; var oldActive = Active; var oldChannels = channels;
var oldMonitor = monitorMode; var oldSelected = selectedChannel;
var oldJoining = joining; var oldRestarting = restarting;
var evidence = new JArray();
try {
    foreach (var scene in new[] { "guest", "member", "busy", "admin", "private-manager", "landing", "radio", "recorder", "monitor", "connecting", "restarting" }) {
        Api.SetUser(scene == "guest" ? null :
            new JObject { ["id"] = "fixture", ["roles"] = new JArray(scene == "admin" ? "admin" : "user"),
                          ["presenceStatus"] = scene == "busy" ? "busy" : "available" });
        Active = new JObject { ["slug"] = "fixture", ["canJoin"] = true, ["roomType"] = scene == "recorder" ? "audio_record" : "ptt",
            ["isLandingRoom"] = scene == "landing", ["broadcastMode"] = scene == "radio",
            ["privateRoom"] = new JObject { ["canManage"] = new[] { "private-manager", "landing", "recorder", "monitor" }.Contains(scene) },
            ["permissions"] = new JObject() };
        channels = new List<ChannelRow> { new() { Data = Active } }; selectedChannel = scene == "guest" ? null : Active;
        monitorMode = scene == "monitor"; joining = scene == "connecting"; restarting = scene == "restarting";
        foreach (var width in new[] { 340, 680, 1180 }) {
            AdaptHeader(width);
            var tooltips = HeaderActions.Children.OfType<Button>().Select(b => (string)b.ToolTip!)
                .Concat(headerOverflow.Select(a => a.Item2)).ToList();
            if (tooltips.Contains("PRIVATE ROOM") != (scene == "private-manager")) throw new Exception("Header private visibility mismatch: " + scene);
            if (tooltips.Contains("MASUK") != (scene == "guest") ||
                tooltips.Contains("ADMIN") != (scene == "admin") ||
                tooltips.Contains("HADIR") != (scene == "busy")) throw new Exception("Header identity/role mismatch: " + scene);
            // The connect action must be disabled exactly for guest, connecting and restarting.
            if (HeaderActionEnabled("HUBUNGKAN") != !new[] { "guest", "connecting", "restarting" }.Contains(scene))
                throw new Exception("Header connection enabled mismatch: " + scene);
            evidence.Add(new JObject { ["scene"] = scene, ["width"] = width, ["actions"] = new JArray(tooltips), ["connectEnabled"] = HeaderActionEnabled("HUBUNGKAN"), ["overflowVisible"] = HeaderMore.Visibility == Visibility.Visible });
        }
    }
    File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "ui-audit", "header-state-matrix.json"), evidence.ToString());
} finally { Api.SetUser(oldUser); Active = oldActive; channels = oldChannels; monitorMode = oldMonitor; selectedChannel = oldSelected; joining = oldJoining; restarting = oldRestarting; AdaptHeader(Width); }
}

/// <summary>
/// True only for an audio_record room that is connected with a non-monitor grant.
/// </summary>
private bool IsRecorder =>
    Active?["roomType"]?.ToString() == "audio_record" && Voice.Connected &&
    Voice.Grant?["monitor"]?.Value<bool?>() != true;

/// <summary>
/// Bumping recordOperation stops an in-flight FinishRecording from touching state in its catch or
/// finally; any playback or wait is cancelled and stoppingRecord cleared.
/// </summary>
private void BeginRecorderCapture()
{
    recordOperation++;
    if (recorder.Playing || recorder.Waiting) { recorder.Cancel(); stoppingRecord = false; }
}

/// <summary>
/// Blocks PTT only while a recorder is finishing but not yet playing or waiting. Example: (true,
/// true, false, false) gives true; once playing is true it gives false.
/// </summary>
internal static bool RecorderBlocksPtt(bool record, bool finishing, bool playing, bool waiting) =>
    record && finishing && !playing && !waiting;

    /// <summary>
    /// Window and session states refuse first; then publish rights, where fixtureTxAllowed
    /// overrides CanPublish and a recorder grant with canPublish also counts. Busy users and
    /// broadcast rooms are refused; a noInterrupt grant refuses while the channel is busy, unless
    /// in recorder mode.
    /// </summary>
    private bool CanTx() {
        if (closing || directoryPaused || SettingsAudioApplying ||
                RecorderBlocksPtt(IsRecorder, stoppingRecord, recorder.Playing, recorder.Waiting) ||
                monitorMode || pttLocked || joining || restarting) return false;
            var publishAllowed = (fixtureTxAllowed?.Invoke() ?? Voice.CanPublish) ||
                (IsRecorder && Voice.Grant?["permissions"]?["canPublish"]?.Value<bool?>() == true);
            if (!publishAllowed || Api.User?["presenceStatus"]?.ToString() == "busy" ||
                Features.BroadcastRoom(Active)) return false;
            return IsRecorder || Voice.Grant?["noInterrupt"]?.Value<bool?>() != true ||
                   !Voice.ChannelTxBusy(Active, Api.User?["id"]?.ToString());
    }

    private async Task StartTx()
    {
if (!CanTx()) return;
remoteCueRevision++; cues.Stop("tx-off");
// desiredTx and the new txRevision are set before any await, so a StopTx during the start clears
// desiredTx and bumps txRevision.
desiredTx = true; var revision = ++txRevision;
if (IsRecorder) {
    BeginRecorderCapture();
    recorderProbe.Dispose();
    // Recorder mode records locally up to audioRecordMaxSeconds, 60 by default, and returns
    // without publishing or reporting presence.
    recorder.Start(Voice.InputDevice, Voice.Grant?["audioRecordMaxSeconds"]?.Value<int?>() ?? 60, Voice.InputGain,
        Voice.Grant?["audioStereo"]?.Value<bool?>() == true, Settings.Noise, Settings.Agc, Voice.OutputDevice);
    UpdateRecordProgress("recording", 0, Voice.Grant?["audioRecordMaxSeconds"]?.Value<int?>() ?? 60);
    PlayCue("tx-on", "self"); UpdateControls(); return;
}
try {
    await (fixtureTxStart?.Invoke() ?? Voice.StartTransmit());
    // A superseded start returns without touching state.
    if (revision != txRevision) return;
    // The key may have been released or conditions changed during the await; the started transmit
    // is then stopped.
    if (!desiredTx || !CanTx()) {
        StopTx();
        return;
    }
    PlayCue("tx-on", "self");
    UpdateControls();
    try { await Presence(); }
    catch (Exception e) when (!PresenceRejected(e.Message)) { Status(e.Message); }
    if (revision != txRevision || !desiredTx) return;
} catch {
    // A failure from a superseded start is swallowed, since a later start or stop owns the state.
    if (revision != txRevision) return;
    StopTx();
    throw;
}
    }

    internal void StopTx()
    {
// Held-key flags are cleared even when nothing is transmitting, and the hotkey timer stops only
// when the global hotkey is off.
keyboardPttHeld = mousePttHeld = false;
if (!Settings.GlobalHotkey) hotkeyTimer.Stop();
if (!desiredTx && !Voice.Transmitting && !recorder.Recording) return;
if (Voice.Transmitting || recorder.Recording) PlayCue("tx-off", "self");
// Bumping txRevision makes any StartTx still awaiting return without acting.
desiredTx = false; txRevision++;
if (fixtureTxStop is not null) fixtureTxStop(); else Voice.StopTransmit();
// Finishing runs without being awaited; it plays the recording back through FinishRecording.
if (recorder.Recording) _ = FinishRecording();
if (Voice.Connected) ReportStopped();
UpdateControls();
    }

    private async Task FinishRecording()
    {
// The stoppingRecord guard keeps a second StopTx from finishing the same recording twice.
if (stoppingRecord || !recorder.Recording) return;
stoppingRecord = true; desiredTx = false;
// If BeginRecorderCapture runs meanwhile, recordOperation changes and this call leaves the error
// handling and stoppingRecord to the new capture.
var operation = recordOperation;
try { await recorder.StopAndPlay(Voice.OutputDevice, Voice.OutputMuted ? 0 : Voice.OutputVolume); }
catch (Exception e) {
    if (operation == recordOperation) { recorder.Cancel(); Status(e.Message); }
}
finally { if (operation == recordOperation) { stoppingRecord = false; UpdateControls(); } }
    }
}
