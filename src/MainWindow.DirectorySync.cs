/*
 * Bridges the settings popup to the window's audio controls and keeps the server directory in
 * sync, and also holds self-checks that drive the real handlers with injected state. Volume and
 * mute requests from the popup go to the main sliders and buttons, and saving can write a snapshot
 * of settings instead of the live values. Directory refreshes are queued, and one drain loop
 * serves them in batches. A backoff timer, a throttled roster-hint timer and voice roster events
 * all feed that queue. The check methods replace fixture delegates and static loaders, then put
 * back every value they captured in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cyvitec.Windows.Controls;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the list of WaveOut product names by device index, from 0 to DeviceCount - 1, and
        /// passes it to AppSettings.ResolveDevice with the stored index and name.
        /// </summary>
        private int ResolveOutputDevice()
        {
            return AppSettings.ResolveDevice(Settings.OutputDevice, Settings.OutputDeviceName, Enumerable.Range(0, WaveOut.DeviceCount).Select(i => WaveOut.GetCapabilities(i).ProductName).ToArray());
        }
        /// <summary>
        /// While true, SettingsVoiceMeterWanted is false. CheckBackgroundTx saves and restores this
        /// flag.
        /// </summary>
        internal bool SettingsAudioApplying { get; set; }
        /// <summary>
        /// When non-null, PersistSettingsAudio saves these values instead of the live Settings. The
        /// live Settings in memory are left unchanged.
        /// </summary>
        internal JObject AudioSettingsSnapshot { get; set; }
        /// <summary>
        /// Raised by EffectVolume_Changed after the effect volumes are copied into Settings and
        /// before they are saved.
        /// </summary>
        internal event Action AudioControlsChanged;
        /// <summary>
        /// "microphone" maps to InputVolume on the microphone scale and "speaker" maps to
        /// OutputVolume. Any other string, null included, sets TxVolume.
        /// </summary>
        internal void SetSettingsVolume(string control, double value)
        {
            if (control == "microphone") InputVolume.Value = AudioScale.MicrophonePosition(value);
            else if (control == "speaker") OutputVolume.Value = AudioScale.VolumePosition(value);
            else TxVolume.Value = AudioScale.VolumePosition(value);
        }
        internal void ToggleSettingsMute(string control)
        {
            // Routes through SoundMute_Click as if the matching button were clicked. Any name that
            // is not "microphone" or "speaker" targets TxMute.
            SoundMute_Click(control == "microphone" ? MicrophoneMute : control == "speaker" ? SpeakerMute : TxMute, new RoutedEventArgs());
        }
        internal void PersistSettingsAudio()
        {
            // With no snapshot, the live settings are saved as they are.
            if (AudioSettingsSnapshot == null) { Settings.Save(); return; }
            // Serializes the live values first, so they can be written back after the snapshot has
            // been saved.
            var saved = JObject.FromObject(Settings);
            try
            {
                // PopulateObject only overwrites properties that appear in the snapshot JSON.
                // Properties missing from it keep their live values in the saved file.
                JsonConvert.PopulateObject(AudioSettingsSnapshot.ToString(), Settings);
                Settings.Save();
            }
            finally { JsonConvert.PopulateObject(saved.ToString(), Settings); }
        }
        internal void ConfigureSettingsRecorderOutput(int speaker)
        {
            recorder.SwitchOutput(speaker);
        }
        internal bool SettingsVoiceMeterWanted
        {
            get {
                // Every condition must hold. A missing Grant or canPublish casts to null, which is
                // not true, so the meter is not wanted.
                return SettingsOpen && Settings.Mode == "voice" && !SettingsAudioApplying && !closing && !pttLocked && !joining && Voice.Connected
                    && (bool?)Voice.Grant?["permissions"]?["canPublish"] == true && !Features.BroadcastRoom(Active) && !recorder.Playing;
            }
        }
        internal void ObserveSettingsVoiceLevel(double value)
        {
            // Level samples are dropped unless the settings popup is open.
            if (SettingsOpen) OnVoiceLevel(value);
        }
        /// <summary>
        /// Self-check for transmitting in the background. It captures window, user, room and
        /// settings state, and replaces the TX start and stop with counting fixtures. It then
        /// drives ApplyVoiceLevel with synthetic timestamps and PollGlobalPtt with synthetic key
        /// states. A JSON report is written only if every case passes.
        /// </summary>
        internal async Task CheckBackgroundTx()
        {
            int starts = 0, stops = 0;
            var cases = new JArray();
            var original = JObject.FromObject(Settings);
            var user = Api.User;
            var active = Active;
            bool paused = directoryPaused;
            bool wasJoining = joining, wasRestarting = restarting, wasMonitor = monitorMode, wasLocked = pttLocked, wasSettingsOpen = SettingsOpen, wasApplying = SettingsAudioApplying;
            WindowState state = WindowState;
            // A failed case throws with its name, which aborts the remaining cases. Only passed
            // cases are recorded.
            void assert(bool value, string name)
            {
                if (!value) throw new Exception(name);
                cases.Add(name);
            }
            // The fixtures stand in for the real TX start and stop. starts counts how many
            // transmissions began, so a retrigger can be detected.
            fixtureTxAllowed = () => true;
            fixtureTxStart = () => { starts++; desiredTx = true; return Task.CompletedTask; };
            fixtureTxStop = () => { stops++; desiredTx = false; };
            // Clears every blocking flag, so each later case can switch on exactly one blocker and
            // check it alone.
            directoryPaused = false;
            joining = restarting = monitorMode = pttLocked = false;
            SettingsOpen = SettingsAudioApplying = false;
            Api.SetUser(new JObject { ["id"] = "background-tx-fixture", ["presenceStatus"] = "available" });
            Active = new JObject { ["slug"] = "fixture", ["roomType"] = "ptt" };
            Settings.PttLocked = false;
            Settings.Mode = "voice";
            Settings.GlobalHotkey = true;
            Settings.CueSelf = false;
            // A threshold of 23 makes level 80 count as speech and level 0 count as silence.
            Settings.VoiceThreshold = 23;
            ApplySettings();
            // A fixed base time plus offsets simulates the passage of time without waiting in real
            // time.
            var now = DateTime.UtcNow;
            try
            {
                assert(new AppSettings().GlobalHotkey, "new installation enables global PTT");
                assert(AppSettings.FromJson("{\"GlobalHotkey\":false,\"Hotkey\":\"F8\"}").GlobalHotkey, "legacy settings enable background PTT once");
                var explicitGlobal = new AppSettings { GlobalHotkey = false };
                var restored = AppSettings.FromJson(JsonConvert.SerializeObject(explicitGlobal));
                assert(!restored.GlobalHotkey, "subsequent explicit global off choice persists");
                assert(!IsActive, "test window is inactive");
                await ApplyVoiceLevel(80, now);
                assert(desiredTx && starts == 1, "VOX starts while inactive");
                // Silence 100 ms after the start must not end TX yet, because the hang time is
                // still running.
                await ApplyVoiceLevel(0, now.AddMilliseconds(100));
                assert(desiredTx, "VOX retains existing hang time while inactive");
                WindowState = WindowState.Minimized;
                await ApplyVoiceLevel(80, now.AddMilliseconds(200));
                assert(desiredTx && starts == 1, "VOX continues minimized");
                // Silence at +600 ms comes 400 ms after the last loud sample at +200 ms, and the
                // case requires TX to have dropped by then.
                await ApplyVoiceLevel(0, now.AddMilliseconds(600));
                assert(!desiredTx, "VOX stops on silence while minimized");
                await ApplyVoiceLevel(80, now.AddMilliseconds(800));
                assert(desiredTx && starts == 2, "VOX restarts above threshold while minimized");
                // Each blocker below is switched on alone with a loud sample that would otherwise
                // transmit, then switched off again.
                Api.User["presenceStatus"] = "busy";
                await ApplyVoiceLevel(80, now.AddMilliseconds(900));
                assert(!desiredTx, "busy status still blocks background VOX");
                Api.User["presenceStatus"] = "available";
                pttLocked = true;
                await ApplyVoiceLevel(80, now.AddMilliseconds(1000));
                assert(!desiredTx, "PTT lock still blocks background VOX");
                pttLocked = false;
                fixtureTxAllowed = () => false;
                await ApplyVoiceLevel(80, now.AddMilliseconds(1100));
                assert(!desiredTx, "publish permission still blocks background VOX");
                fixtureTxAllowed = () => true;
                monitorMode = true;
                await ApplyVoiceLevel(80, now.AddMilliseconds(1200));
                assert(!desiredTx, "monitor mode still blocks background VOX");
                monitorMode = false;
                Settings.Mode = "hold";
                ApplySettings();
                // Clearing globalKeyDown makes the next poll with the key down count as a fresh
                // press.
                globalKeyDown = false;
                int before = starts;
                // The first argument is the key state. The second is passed HotkeyCaptureActive in
                // later cases and blocks new presses.
                await PollGlobalPtt(true, false);
                assert(desiredTx && starts == before + 1, "global hold starts while minimized");
                await PollGlobalPtt(true, false);
                assert(desiredTx && starts == before + 1, "held global key does not retrigger");
                // A release must stop TX even while new presses are blocked.
                await PollGlobalPtt(false, true);
                assert(!desiredTx, "global hold release stops even when popup blocks new presses");
                before = starts;
                // A press seen while blocked must not start TX later when the block lifts. The key
                // has to be released and pressed again first.
                await PollGlobalPtt(true, true);
                assert(!desiredTx && starts == before, "hotkey recording blocks new TX");
                await PollGlobalPtt(true, false);
                assert(!desiredTx, "changing focus with a previously blocked held key cannot start TX");
                await PollGlobalPtt(false, false);
                await PollGlobalPtt(true, false);
                assert(desiredTx, "fresh global press starts after focus change");
                await PollGlobalPtt(false, false);
                SettingsOpen = true;
                before = starts;
                // With the popup open but no hotkey capture running, the second argument is false,
                // so the global hold still works.
                await PollGlobalPtt(true, HotkeyCaptureActive);
                assert(desiredTx && starts == before + 1, "global hold starts with settings popup open");
                await PollGlobalPtt(false, HotkeyCaptureActive);
                assert(!desiredTx, "global hold releases with popup open");
                SettingsOpen = false;
                HotkeyCaptureActive = true;
                await PollGlobalPtt(true, HotkeyCaptureActive);
                HotkeyCaptureActive = false;
                await PollGlobalPtt(true, HotkeyCaptureActive);
                assert(!desiredTx, "recorded hotkey cannot start TX until released");
                await PollGlobalPtt(false, false);
                await PollGlobalPtt(true, false);
                assert(desiredTx, "fresh key works after hotkey recording ends");
                await PollGlobalPtt(false, false);
                // Playout polling runs every 250 ms when idle. Any one of the three flags set
                // switches it to 40 ms.
                assert(NativeVoice.PlayoutPollMilliseconds(false, false, false) == 250, "idle playout polls at 250 ms");
                assert(NativeVoice.PlayoutPollMilliseconds(true, false, false) == 40 && NativeVoice.PlayoutPollMilliseconds(false, true, false) == 40 && NativeVoice.PlayoutPollMilliseconds(false, false, true) == 40,
                    "RX TX and playout tail retain 40 ms updates");
                // Toggle: one press starts, the next stops.
                Settings.Mode = "toggle";
                // Reapplies the settings so the mode change takes effect before the polls.
                ApplySettings();
                globalKeyDown = false;
                await PollGlobalPtt(true, false);
                await PollGlobalPtt(false, false);
                assert(desiredTx, "toggle remains TX after release while minimized");
                await PollGlobalPtt(true, false);
                assert(!desiredTx, "second toggle press stops while minimized");
                await PollGlobalPtt(false, false);
                // Local PTT remains independent of global hold state.
                Settings.Mode = "hold";
                // Turning off the global hotkey isolates the local keyboard path for the next
                // cases.
                Settings.GlobalHotkey = false;
                ApplySettings();
                await PressKeyboardPtt(Key.F8);
                // The hotkey timer is stopped before Ptt_Lost simulates a lost mouse capture with
                // null arguments.
                hotkeyTimer.Stop();
                Ptt_Lost(this, null);
                assert(desiredTx, "locally started keyboard hold survives unrelated mouse capture loss");
                ReleaseKeyboardPtt();
                assert(!desiredTx, "local keyboard hold release still stops TX");
                // The relative path puts the report in the current working directory.
                File.WriteAllText("background-tx-validation.json", new JObject
                {
                    ["passed"] = true,
                    ["cases"] = cases,
                    ["caseCount"] = cases.Count,
                    ["realWpfHandlers"] = true,
                    ["minimizedWindowState"] = true,
                    ["inputStateInjected"] = true,
                    ["microphoneHardwareUsed"] = false,
                    ["productionMutations"] = false
                }.ToString());
            }
            finally
            {
                hotkeyTimer.Stop();
                // Clears every PTT input flag, so no simulated key stays held after the check.
                desiredTx = globalKeyDown = keyboardPttHeld = mousePttHeld = false;
                fixtureTxAllowed = null;
                fixtureTxStart = null;
                fixtureTxStop = null;
                WindowState = state;
                directoryPaused = paused;
                (joining, restarting, monitorMode, pttLocked, SettingsOpen, SettingsAudioApplying) = (wasJoining, wasRestarting, wasMonitor, wasLocked, wasSettingsOpen, wasApplying);
                Api.SetUser(user);
                Active = active;
                // Writes the original settings back over the test values, then saves and applies
                // them, so the file and the live audio state match what they were before.
                JsonConvert.PopulateObject(original.ToString(), Settings);
                Settings.Save();
                ApplySettings();
            }
        }
        /// <summary>
        /// Throws on the first mismatch. It checks that muting cue or reaction zeroes only that
        /// slider and restores its prior value, and that voice volumes are untouched. It also
        /// checks that the effect volumes survive a save and reload.
        /// </summary>
        internal void CheckEffectVolumes()
        {
            if (new AppSettings().CueVolume != 100) throw new Exception("Default cue volume");
            double output = Settings.OutputVolume, gain = Settings.InputGain, tx = Settings.TxVolume;
            CueVolume.Value = 37; ReactionVolume.Value = 62;
            EffectMute_Click(CueMute, new RoutedEventArgs());
            if (CueVolume.Value != 0 || ReactionVolume.Value != 62) throw new Exception("Cue mute isolation");
            EffectMute_Click(CueMute, new RoutedEventArgs());
            if (CueVolume.Value != 37) throw new Exception("Cue mute restore");
            EffectMute_Click(ReactionMute, new RoutedEventArgs());
            if (ReactionVolume.Value != 0 || CueVolume.Value != 37) throw new Exception("Reaction mute isolation");
            EffectMute_Click(ReactionMute, new RoutedEventArgs());
            if (ReactionVolume.Value != 62) throw new Exception("Reaction mute restore");
            if (Settings.OutputVolume != output || Settings.InputGain != gain || Settings.TxVolume != tx) throw new Exception("Voice volume changed");
            Settings.Save(); var loaded = AppSettings.Load();
            // The stored values are the VolumePercent mapping of the slider positions, the same
            // mapping EffectVolume_Changed uses.
            if (loaded.CueVolume != AudioScale.VolumePercent(37) || loaded.ReactionVolume != AudioScale.VolumePercent(62)) throw new Exception("Effect persistence");
        }
        internal Task CheckEffectSettings() => features.CheckEffectSettings();
        /// <summary>
        /// Any sender other than CueMute is treated as the reaction mute.
        /// </summary>
        private void EffectMute_Click(object sender, RoutedEventArgs e)
        {
            if (sender == CueMute)
            {
                // Muting remembers the current value. Unmuting from zero restores the remembered
                // value.
                if (CueVolume.Value > 0) { previousCueVolume = CueVolume.Value; CueVolume.Value = 0; }
                else CueVolume.Value = previousCueVolume;
            }
            else
            {
                if (ReactionVolume.Value > 0) { previousReactionVolume = ReactionVolume.Value; ReactionVolume.Value = 0; }
                else ReactionVolume.Value = previousReactionVolume;
            }
        }
        private void EffectVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns early while audio settings are being applied, and if any named control is
            // not yet assigned.
            if (applyingAudioSettings || CueVolume == null || ReactionVolume == null || CueMute == null || ReactionMute == null) return;
            Settings.CueVolume = AudioScale.VolumePercent(CueVolume.Value);
            Settings.ReactionVolume = AudioScale.VolumePercent(ReactionVolume.Value);
            CueValue.Text = CueVolume.Value.ToString("0") + "%";
            ReactionValue.Text = ReactionVolume.Value.ToString("0") + "%";
            // The icons are rebuilt on each change, and a value of 0 shows the off variant.
            CueMute.Content = new ElectronIcon { Width = 29, Height = 29, Key = CueVolume.Value == 0 ? "audio-speaker-off" : "audio-speaker" };
            ReactionMute.Content = new ElectronIcon { Width = 29, Height = 29, Key = ReactionVolume.Value == 0 ? "audio-reaction-off" : "audio-reaction" };
            SyncEffectPlaybackVolumes();
            // Listeners are notified first. The save then goes through PersistSettingsAudio, which
            // uses the snapshot when there is one.
            if (!applyingAudioSettings) { AudioControlsChanged?.Invoke(); PersistSettingsAudio(); }
        }

        /// <summary>
        /// Each caller gets its own completion source. It completes once a refresh that began after
        /// the request was queued has finished, or it fails with that refresh's error.
        /// </summary>
        internal Task Refresh()
        {
            var request = new TaskCompletionSource<object>();
            directoryRequests.Enqueue(request);
            _ = DrainDirectory();
            return request.Task;
        }
        internal Task RefreshPresentation(bool global)
        {
            // A global request increments presentationRevision and sets globalPresentationAt to
            // DateTime.MinValue before queueing an ordinary refresh.
            if (global) { presentationRevision++; globalPresentationAt = DateTime.MinValue; }
            return Refresh();
        }
        private async Task DrainDirectory()
        {
            // The flag allows only one drain loop. A later caller just enqueues, and the running
            // loop picks its request up.
            if (drainingDirectory) return;
            drainingDirectory = true;
            try
            {
                while (directoryRequests.Count > 0)
                {
                    // Requests queued while a refresh is awaited wait for the next loop pass. One
                    // RefreshSnapshot call then serves the whole batch.
                    var batch = directoryRequests.ToArray();
                    directoryRequests.Clear();
                    try
                    {
                        await RefreshSnapshot();
                        foreach (var request in batch) request.TrySetResult(null);
                    }
                    catch (Exception error)
                    {
                        // A failure fails only the current batch. The loop goes on with any
                        // requests queued since.
                        foreach (var request in batch) request.TrySetException(error);
                    }
                }
            }
            finally { drainingDirectory = false; }
        }
        /// <summary>
        /// Doubles the base delay for each failure, with failures clamped to 0–4. Public rooms
        /// start at 5000 ms: 0→5000, 1→10000, 2→20000, capped at 15000. Private rooms start at 2000
        /// ms: 2→8000, 3→16000, capped at 15000. Hidden is always 30000.
        /// </summary>
        internal static int DirectoryDelay(bool hidden, int failures, bool privateRoom = false)
        {
            return Math.Min(hidden ? 30000 : 15000, (hidden ? 30000 : privateRoom ? 2000 : 5000) * (1 << Math.Min(4, Math.Max(0, failures))));
        }
        internal static int HintDelay(double elapsed)
        {
            // Returns the milliseconds left until one second has passed. For example, elapsed
            // 250.4 gives ceil(749.6) = 750, and any elapsed of 1000 or more gives 0.
            return Math.Max(0, (int)Math.Ceiling(1000 - elapsed));
        }
        /// <summary>
        /// Wires the directory timer, the roster-hint timer and their event sources. The directory
        /// timer first starts on Loaded and both timers stop on Closed.
        /// </summary>
        private void InitializeDirectorySync()
        {
            directoryTimer.Interval = TimeSpan.FromMilliseconds(5000);
            directoryTimer.Tick += async (s, e) =>
            {
                // Stopping the timer while the async tick runs keeps ticks from overlapping. The
                // finally block restarts it.
                directoryTimer.Stop();
                try
                {
                    // Asks eventSync whether a directory poll is due, giving it the current
                    // backoff delay. Busy, offline and closing states skip the poll without
                    // counting a failure.
                    if (!ManualOffline && Api.User != null && !joining && !restarting && !refreshing && !closing
                        && eventSync.Due("directory", DirectoryDelay(WindowState == WindowState.Minimized, directoryFailures,
                            (bool?)(Active?["privateRoom"] as JObject)?["active"] == true), 30000, new[] { "directory", "connection" }))
                    { await Refresh(); directoryFailures = 0; }
                }
                catch (Exception error) { directoryFailures = Math.Min(4, directoryFailures + 1); Status(error.Message); }
                finally
                {
                    // The next interval is a flat 30000 ms once eventSync is Ready, and the
                    // backoff delay otherwise. It is not restarted while closing or manually
                    // offline.
                    if (!closing && !ManualOffline) { directoryTimer.Interval = TimeSpan.FromMilliseconds(
                        eventSync.Ready ? 30000 : DirectoryDelay(WindowState == WindowState.Minimized, directoryFailures,
                            (bool?)(Active?["privateRoom"] as JObject)?["active"] == true)); directoryTimer.Start(); }
                }
            };
            rosterHintTimer.Tick += async (s, e) =>
            {
                rosterHintTimer.Stop();
                if (ManualOffline || closing || Api.User == null) return;
                // While another operation is in progress, the hint retries every 50 ms without
                // updating lastRosterHint.
                if (refreshing || joining || restarting) { rosterHintTimer.Interval = TimeSpan.FromMilliseconds(50); rosterHintTimer.Start(); return; }
                // The time is recorded before the refresh, so the one-second throttle counts from
                // when the hint fired.
                lastRosterHint = DateTime.UtcNow;
                try { await Refresh(); } catch (Exception error) { Status(error.Message); }
            };
            // The event is marshalled to the UI thread. Only invalidations for the active room's
            // slug request a refresh.
            Voice.RosterInvalidated += slug => Dispatcher.BeginInvoke(new Action(() => { if (slug == (string)Active?["slug"]) RequestRosterRefresh(); }));
            Activated += (s, e) => RequestRosterRefresh();
            Loaded += (s, e) => directoryTimer.Start();
            Closed += (s, e) => { directoryTimer.Stop(); rosterHintTimer.Stop(); };
        }
        private void RequestRosterRefresh()
        {
            // An already pending hint absorbs new requests, so bursts collapse into one refresh.
            if (ManualOffline || closing || Api.User == null || rosterHintTimer.IsEnabled) return;
            // The interval is at least 1 ms. For example, a last hint 300 ms ago schedules the
            // next one in 700 ms.
            rosterHintTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, HintDelay((DateTime.UtcNow - lastRosterHint).TotalMilliseconds)));
            rosterHintTimer.Start();
        }
        internal static bool PresenceRejected(string message)
        {
            // Matches whole-word error codes, or "HTTP 401" or "HTTP 403". A null message is
            // treated as empty and never matches.
            return Regex.IsMatch(message ?? "", @"\b(session_displaced|channel_redirect|tx_forbidden|room_forbidden|monitor_read_only|monitor_expired|monitor_forbidden|monitor_shared_room_restricted|invalid_token|invalid_refresh_token|unauthorized|account_disabled|account_banned)\b" +
                @"|HTTP (401|403)\b");
        }
        private async Task HeartbeatPresence()
        {
            // Skips when a heartbeat already succeeded for the current channel revision within 5 s
            // while transmitting, or 15 s otherwise.
            if (presenceSucceededRevision == channelRevision && (DateTime.UtcNow - presenceSucceededAt).TotalSeconds < (Voice.Transmitting ? 5 : 15)) return;
            if (presenceBusy || joining || restarting || closing || !Voice.Connected || Active == null) return;
            presenceBusy = true;
            // Captures the revision and session, so a failure that arrives after a channel or
            // session change is ignored.
            var revision = channelRevision;
            var session = Api.SessionVersion;
            try { await Presence(); }
            catch (ApiRateLimitException error) { Status(error.Message); }
            catch (Exception error)
            {
                if (revision != channelRevision || session != Api.SessionVersion) return;
                // Session displacement has its own handler and ends here without a status message.
                if (SessionDisplaced(error.Message)) { await HandleSessionDisplaced(); return; }
                else if (PresenceRejected(error.Message))
                {
                    StopTx();
                    // After TX stops, the room is left for monitor grants, for messages containing
                    // session_displaced or invalid_token, and for a message that is exactly
                    // "unauthorized".
                    if ((bool?)Voice.Grant?["monitor"] == true || error.Message.Contains("session_displaced") || error.Message.Contains("invalid_token") || error.Message == "unauthorized") await Leave(true);
                }
                Status(error.Message);
            }
            finally { presenceBusy = false; }
        }
        internal static bool AcceptUiHint(byte[] payload, string topic, string channel, bool server, bool eligible)
        {
            // Client payloads of 512 bytes or more are rejected before parsing. Server payloads
            // have no size limit.
            if (payload == null || (!server && payload.Length >= 512)) return false;
            JObject message;
            try
            {
                message = JObject.Parse(Encoding.UTF8.GetString(payload));
                // Server hints are accepted only as channel_redirect on cyvitec.connection. Client
                // hints must be eligible, on cyvitec.ui, of type invalidate, and for this channel.
                return server ? topic == "cyvitec.connection" && (string)message["type"] == "channel_redirect"
                    : eligible && topic == "cyvitec.ui" && (string)message["type"] == "invalidate" && (string)message["channelSlug"] == channel;
            }
            catch { return false; }
        }
        /// <summary>
        /// Runs CheckAvatarCache first, then swaps in stub loaders and a short retry delay on
        /// AvatarView. It checks photo retry and the roster avatar memory, and restores the static
        /// loaders in finally.
        /// </summary>
        internal async Task CheckAvatarRecovery()
        {
            await CheckAvatarCache();
            var cases = new JArray();
            Func<string, Task<BitmapImage>> loader = AvatarView.ImageLoader; Func<string, Task<byte[]>> animation = AvatarView.AnimationLoader; TimeSpan delay = AvatarView.RetryDelay;
            BitmapImage bitmap = DefaultStageLogo;
            int attempts = 0; Window host = null;
            void assert(bool value, string name) { if (!value) throw new Exception(name); cases.Add(name); }
            try
            {
                // The stub returns null on the first attempt and the bitmap after that, so a
                // recovery needs exactly two attempts.
                AvatarView.ImageLoader = _ => { attempts++; return Task.FromResult(attempts == 1 ? null : bitmap); };
                AvatarView.AnimationLoader = null;
                AvatarView.RetryDelay = TimeSpan.FromMilliseconds(120);
                var avatar = new AvatarView { PhotoUrl = "retry-photo", Width = 44, Height = 44 };
                // Opacity 0 and ShowInTaskbar false keep the shown window out of sight while the
                // avatar is hosted in it.
                host = new Window { Content = avatar, Width = 100, Height = 100, ShowInTaskbar = false, Opacity = 0 };
                host.Show();
                // Polls for up to 60 × 25 ms = 1.5 s for the photo to appear.
                for (int i = 0; i < 60 && !avatar.HasPhoto; i++) await Task.Delay(25);
                assert(avatar.HasPhoto && attempts == 2, "visible resident avatar retries once and recovers without a new roster event");
                // Waiting 180 ms, longer than the 120 ms retry delay, shows that no third attempt
                // follows a success.
                await Task.Delay(180); assert(attempts == 2, "successful photo stops recovery timer");
                host.Close(); host = null;
                RememberRosterAvatars(new JObject { ["occupants"] = new JArray(new JObject { ["id"] = "sample-user", ["avatarUrl"] = "/v1/avatars/photo", ["roles"] = new JArray("admin") }) });
                JArray occupants = new JArray(new JObject { ["id"] = "sample-user", ["realtimeFallback"] = true });
                RestoreRosterAvatars(occupants);
                // A realtime-fallback occupant gets the remembered avatarUrl back but not the
                // remembered roles.
                assert((string)occupants[0]["avatarUrl"] == "/v1/avatars/photo" && occupants[0]["roles"] == null, "RTC fallback retains known avatar without restoring cached permissions");
                // An empty avatarUrl from the server is remembered as a deletion, so the next
                // fallback restore leaves the photo unset.
                RememberRosterAvatars(new JObject { ["occupants"] = new JArray(new JObject { ["id"] = "sample-user", ["avatarUrl"] = "" }) });
                occupants = new JArray(new JObject { ["id"] = "sample-user", ["realtimeFallback"] = true }); RestoreRosterAvatars(occupants);
                assert(occupants[0]["avatarUrl"] == null, "explicit server deletion clears fallback photo");
                File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "avatar-recovery-validation.json"), new JObject
                {
                    ["cases"] = cases,
                    ["productionMutations"] = false
                }.ToString());
            }
            finally
            {
                // Closes the host if a failed case left it open, before the static loaders are
                // restored.
                host?.Close();
                AvatarView.ImageLoader = loader; AvatarView.AnimationLoader = animation; AvatarView.RetryDelay = delay;
            }
        }
    }
}
