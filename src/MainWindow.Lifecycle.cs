/*
 * Holds the main window's state fields and its constructor, which wires the controls, timers,
 * recorder, voice engine and API client together before the window loads. Recorder and voice
 * events that touch the UI are mostly posted through Dispatcher.BeginInvoke, and most of them end
 * by re-rendering the active channel and the controls. The Loaded handler either restores a saved
 * session or starts offline, then starts the periodic timers. The Closing handler cancels the
 * first close, stops the timers, leaves the channel and disposes resources, then posts Close
 * again. Nearly every handler checks the shared closing flag, so callbacks that arrive after
 * shutdown has begun do nothing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf
{
    public partial class MainWindow
    {
        internal readonly PlatformApi Api = new PlatformApi();
        internal readonly NativeVoice Voice = new NativeVoice();
        internal readonly AppSettings Settings = AppSettings.Load();
        readonly VoiceGate voiceGate = new VoiceGate();
        readonly LocalRecorder recorder = new LocalRecorder();
        readonly Dictionary<string, UserOrder> directoryOrders = new();
        readonly UserOrder rosterOrder = new();
        readonly HashSet<string> departedUsers = new();
        readonly DispatcherTimer orderingTimer = new DispatcherTimer();
        List<ChannelRow> channels = new();
        /// <summary>
        /// Fires every 5 seconds and runs HeartbeatPresence; it is started only in Loaded.
        /// </summary>
        readonly DispatcherTimer heartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Polls key state every 30 ms for push-to-talk; the tick stops the timer itself once the
        /// global hotkey is off and no keyboard push-to-talk is held.
        /// </summary>
        readonly DispatcherTimer hotkeyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        DateTime globalPresentationAt = DateTime.MinValue;
        /// <summary>
        /// Every 2 seconds, reads transport statistics to update the rate and ping labels.
        /// </summary>
        readonly DispatcherTimer statisticsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        DateTime lastMeterFrame = DateTime.MinValue;
        /// <summary>
        /// Every 40 ms, runs FlushAudioMeters; SyncAudioMeterTimer starts it after load and again
        /// on each window state change.
        /// </summary>
        readonly DispatcherTimer meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>
        /// Start of the current rate window; each successful statistics read divides the byte
        /// deltas by the time since this value, then resets it.
        /// </summary>
        DateTime statisticsAt = DateTime.UtcNow;
        readonly CuePlayer cues = new();
        readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        readonly HashSet<string> seenAnnouncements = new();
        readonly Queue<string> announcementOrder = new();
        readonly MediaRetry imageRetry = new();
        /// <summary>
        /// A semaphore with a single slot, so only one holder can be inside at a time.
        /// </summary>
        readonly SemaphoreSlim presenceReports = new(1, 1);
        List<Tuple<string, string, Action>> headerOverflow = new();
        double previousTx = AudioScale.VolumePosition(50);
        double previousCueVolume = 100;
        double previousReactionVolume = 100;
        readonly Queue<TaskCompletionSource<object>> directoryRequests = new();
        readonly DispatcherTimer directoryTimer = new DispatcherTimer();
        readonly DispatcherTimer rosterHintTimer = new DispatcherTimer();
        DateTime lastRosterHint = DateTime.MinValue;
        DateTime presenceSucceededAt = DateTime.MinValue;
        int presenceSucceededRevision = -1;
        readonly object audioMeterLock = new object();
        /// <summary>
        /// Seeded from a fresh GUID's hash instead of a fixed seed, so each window gets its own
        /// sequence.
        /// </summary>
        readonly Random transportRecoveryRandom = new Random(Guid.NewGuid().GetHashCode());
        readonly Dictionary<string, Tuple<string, DateTime>> rosterAvatarCache = new();
        int rosterAvatarSession = -1;
        readonly DispatcherTimer updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        DateTime nextUpdateCheck = DateTime.MinValue;
        readonly StageReactionSounds reactionSounds = new();
        readonly DispatcherTimer notificationsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        readonly DispatcherTimer pokeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        readonly HashSet<string> pokeOnline = new();
        readonly HashSet<string> seenPokes = new();
        readonly Queue<string> pokeOrder = new();
        string pokeAfter = "0";
        DateTime nextInbox = DateTime.MinValue;
        DateTime nextNotificationAttempt = DateTime.MinValue;
        readonly EventSyncState eventSync = new EventSyncState(null);
        readonly FeedbackReadPolicy feedbackPolicy = new();
        readonly DispatcherTimer feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readonly HashSet<string> feedbackDismissed = new();
        List<JObject> feedbackPolls = new();
        int feedbackSession = -1;
        readonly DispatcherTimer reactionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        string stageAfter = "0";
        string likeAfter = "0";
        DateTime nextStage = DateTime.MinValue;
        DateTime stageRetry = DateTime.MinValue;
        DateTime likeRetry = DateTime.MinValue;
        DateTime nextLike = DateTime.MinValue;
        readonly HashSet<string> seenStage = new();
        readonly Dictionary<int, int> pendingStage = new();
        readonly MicrophoneProbe recorderProbe = new();
        DateTime recorderProbeRetry = DateTime.MinValue;

        public MainWindow()
        {
            // These static loaders are set before InitializeComponent, so avatar controls created
            // from the XAML already have them.
            Cyvitec.Windows.Controls.AvatarView.ImageLoader = (uri) => Api.LoadAvatar(uri);
            Cyvitec.Windows.Controls.AvatarView.AnimationLoader = (uri) => Api.LoadAvatarAnimation(uri);
            InitializeComponent();
            Title = ApplicationWindowTitle;
            WindowTitleLabel.Text = Title;
            // A zero caption height with no Aero caption buttons leaves the title bar and caption
            // buttons to the window's own content, while a 5-pixel border keeps the edges
            // resizable.
            WindowChrome.SetWindowChrome(this, new WindowChrome {
                CaptionHeight = 0, GlassFrameThickness = new Thickness(0), ResizeBorderThickness = new Thickness(5),
                CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
            });
            // Waits for SourceInitialized because the native window handle exists only from that
            // point.
            SourceInitialized += (_, _) => Dialogs.DarkTitleBar(this);
            InitializeStageLayout();
            InitializeDirectorySync();
            InitializeReactions();
            stageVideoSurface = new VideoSurface(StageVideo, Api);
            channelVideoSurface = new VideoSurface(ChannelVideo, Api);
            stageVideoSurface.PlaybackChanged += () => { if (!closing && Active != null) RenderActive(); };
            channelVideoSurface.PlaybackChanged += () => { if (!closing && Active != null) RenderActive(); };
            InitializeNotifications();
            InitializeUpdates();
            features = new Features(this);
            InitializeVoiceEvents();
            InitializeFeedback();
            WindowMemory.Attach(this, "main");
            // A hidden sidebar gets a column width of 0 rather than its saved width.
            SidebarWidth.Width = new GridLength(Settings.SidebarVisible ? Settings.SidebarWidth : 0);
            AdaptHeader(Width);
            // Keeps the last selected roster id; a deselection adds no items, so the previous id
            // stays.
            UserList.SelectionChanged += (_, args) => {
                if (args.AddedItems.Count > 0 && args.AddedItems[0] is UserRow row) selectedRosterUser = row.Id;
            };
            // Acts as a one-shot timer: the first tick stops it before it re-renders.
            orderingTimer.Tick += (_, _) => { orderingTimer.Stop(); RenderChannels(); if (Active != null) RenderActive(); };
            toastTimer.Tick += (_, _) => { StatusToast.Visibility = Visibility.Collapsed; toastTimer.Stop(); };
            SizeChanged += (_, _) => { AdaptHeader(ActualWidth); };
            StageBorder.SizeChanged += (_, _) => { AnimateTicker(); if (Active != null) RenderActive(); };
            ApplySettings();
            meterTimer.Tick += (_, _) => FlushAudioMeters();
            // The recorder's level event also has a second handler further down that feeds the
            // user's own wave display.
            recorder.AudioLevel += QueueAudioLevel;
            recorder.StereoLevel += QueueStereoLevel;
            recorder.ProgressDetails += (phase, elapsed, duration) => Dispatcher.BeginInvoke(new Action(() => UpdateRecordProgress(phase, elapsed, duration)));
            recorder.Error += Status;
            recorder.Finished += () => Dispatcher.BeginInvoke(new Action(() => { PlayCue("tx-off", "remote"); UpdateControls(); }));
            recorder.Expired += () => Dispatcher.BeginInvoke(new Action(async () => await FinishRecording()));
            // Returns true only when the active channel's occupants contain an entry with this id
            // whose transmitting flag is true. With no active channel it searches an empty array
            // and returns false.
            Voice.RosterTransmitting = (id) => ((JArray)Active?["occupants"] ?? new JArray()).OfType<JObject>().Any(p => (string)p["id"] == id && (bool?)p["transmitting"] == true);
            Voice.Status += Status;
            Voice.ParticipantPresence += (id, connected) => Dispatcher.BeginInvoke(new Action(() => {
                if (closing || Active == null) return;
                // Departed ids are kept so FilterDepartures can hide them from the roster; a
                // reconnect removes the id again.
                if (connected) departedUsers.Remove(id); else { departedUsers.Add(id); UserWave.RemoveLevel(id); }
                FilterDepartures(Active, false); RenderChannels(); RenderActive();
            }));
            Voice.ParticipantLevel += UserWave.SetLevel;
            // Scales the recorder level down by 100 for the wave display, so a level of 50 becomes
            // 0.5, shown under the signed-in user's id.
            recorder.AudioLevel += level => UserWave.SetLevel((string)Api.User?["id"], level / 100);
            // In audio_record rooms the recorder drives the meters, so the voice engine's levels
            // are ignored there.
            Voice.StereoLevel += (left, right) => { if ((string)Active?["roomType"] != "audio_record") QueueStereoLevel(left, right); };
            InitializeVoiceActivation();
            Voice.Level += value => { if ((string)Active?["roomType"] != "audio_record") QueueAudioLevel(value); };
            Voice.Changed += () => Dispatcher.BeginInvoke(new Action(() => { if (!closing) { if (Active != null) RenderActive(); UpdateControls(); BeginTransportRecovery(); } }));
            // Each change bumps remoteCueRevision, and when talking starts any playing tx-off cue
            // is stopped. After someone stops talking, the cue plays 300 ms later only if no newer
            // change came in and the channel is unchanged. For example, a stop at 0 ms followed by
            // a restart at 100 ms raises the revision, so the delayed cue is skipped.
            Voice.RemoteTalking += talking => Dispatcher.BeginInvoke(new Action(async () => {
                if (closing || remoteCueTalking == talking) return;
                bool finished = remoteCueTalking && !talking;
                remoteCueTalking = talking;
                int revision = ++remoteCueRevision;
                if (talking) cues.Stop("tx-off");
                if (Active != null) RenderActive();
                if (!finished) return;
                string slug = (string)Active?["slug"];
                await Task.Delay(300);
                // The cue is also skipped while the local user wants to transmit or is
                // transmitting, or once voice has disconnected.
                if (!closing && revision == remoteCueRevision && !remoteCueTalking && !desiredTx && !Voice.Transmitting && Voice.Connected && slug == (string)Active?["slug"])
                    PlayCue("tx-off", "remote");
            }));
            Voice.Speaker += (id, name) => Dispatcher.BeginInvoke(new Action(async () => {
                if (closing || (string)Active?["roomType"] == "audio_record") return;
                int revision = ++speakerRevision; string slug = (string)Active?["slug"];
                if (Active != null) RenderActive(); UpdateControls();
                // When the current speaker clears, the label waits one second. The update is
                // dropped if another speaker event arrives or the channel changes meanwhile, which
                // keeps short pauses from flickering the label.
                if (id == null && speakerId != null) { await Task.Delay(1000); if (closing || revision != speakerRevision || slug != (string)Active?["slug"]) return; }
                ShowSpeaker(id, name);
                if (Active != null) RenderActive(); UpdateControls();
            }));
            // Displacement reported by either the voice engine or the API goes to the same
            // handler.
            Voice.Displaced += () => Dispatcher.BeginInvoke(new Action(async () => await HandleSessionDisplaced()));
            Api.SessionDisplaced += () => Dispatcher.BeginInvoke(new Action(async () => await HandleSessionDisplaced()));
            statisticsTimer.Tick += async (_, _) => {
                // The readingStatistics flag keeps ticks from overlapping when an asynchronous
                // read takes longer than the 2-second interval.
                if (closing || readingStatistics || !Voice.Connected) return;
                readingStatistics = true;
                try {
                    var stats = await Voice.Statistics();
                    if (closing || ManualOffline || !Voice.Connected) return;
                    // Latency is kept only when it is positive and finite, is rounded and is
                    // capped at 60000 ms; any other value becomes null.
                    lastLatencyMs = stats.Item3 > 0 && !double.IsNaN(stats.Item3) && !double.IsInfinity(stats.Item3) ? (int?)Math.Min(60000, Math.Round(stats.Item3)) : null;
                    // The elapsed time is clamped to at least 0.1 s, so the division below can
                    // never be by zero.
                    double seconds = Math.Max(.1, (DateTime.UtcNow - statisticsAt).TotalSeconds);
                    // A counter lower than the stored one yields 0 rather than a negative rate.
                    // For example, 204800 new bytes over 2 s shows 100.0 KiB/s.
                    RateLabel.Text = $"TX: {(stats.Item1 >= sentBytes ? stats.Item1 - sentBytes : 0) / 1024.0 / seconds:0.0} KiB/s\nRX: {(stats.Item2 >= receivedBytes ? stats.Item2 - receivedBytes : 0) / 1024.0 / seconds:0.0} KiB/s";
                    ConnectionLabel.Text = $"● PING: {stats.Item3:0} ms";
                    sentBytes = stats.Item1; receivedBytes = stats.Item2; statisticsAt = DateTime.UtcNow;
                } catch { RateLabel.Text = "TX: -- KiB/s\nRX: -- KiB/s"; } finally { readingStatistics = false; }
            };
            hotkeyTimer.Tick += async (_, _) => {
                if (keyboardPttHeld) {
                    // The 0x8000 bit of GetAsyncKeyState means the key is down right now.
                    // Modifiers are checked only while the held key is still the configured
                    // push-to-talk key.
                    bool held = (GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(heldPttKey)) & 0x8000) != 0 && (heldPttKey != PttKey || MatchesPttModifiers(true));
                    if (!held) ReleaseKeyboardPtt();
                }
                // Global polling is off when the hotkey is disabled, when push-to-talk is locked,
                // or in voice mode. The timer stops only when the hotkey is disabled and no
                // keyboard push-to-talk is held, so the release of a held key is still detected.
                if (!Settings.GlobalHotkey || pttLocked || Settings.Mode == "voice") {
                    globalKeyDown = false;
                    if (!Settings.GlobalHotkey && !keyboardPttHeld) hotkeyTimer.Stop();
                    return;
                }
                bool pressed = (GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(PttKey)) & 0x8000) != 0 && MatchesPttModifiers(true);
                await PollGlobalPtt(pressed, HotkeyCaptureActive);
            };
            // The dismiss shield is shown exactly while the audio popup is open; an outside click
            // and window deactivation both close the popup.
            DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup)).AddValueChanged(AudioPopup, (_, _) => AudioDismissShield.Visibility = AudioPopup.IsOpen ? Visibility.Visible : Visibility.Collapsed);
            PreviewMouseDown += AudioPopupOutsideClick;
            Deactivated += (_, _) => AudioPopup.IsOpen = false;
            heartbeat.Tick += async (_, _) => await HeartbeatPresence();
            Loaded += async (_, _) => {
                try {
                    // The explicit comparison with false means only that setting chooses offline
                    // start; any other value attempts to restore the saved session.
                    if (Settings.StartupAutoConnect == false) {
                        ManualOffline = true;
                        directoryPaused = true;
                        Api.RestoreOffline(Settings.OfflineAccount, Settings.OfflineServer);
                        OfflineShell();
                    } else if (await Api.Restore()) { SetAccount(); await Refresh(); await ResumeLastChannel(true); }
                } catch (Exception ex) { Status("Sesi tersimpan: " + ex.Message); }
                // External channel links can be handled only from this point. One already waiting
                // opens the login dialog when no user is signed in, and otherwise joins the linked
                // channel.
                externalStartupReady = true;
                if (pendingExternalUri != null) {
                    if (Api.User == null) ShowLogin();
                    else await ConsumeExternalChannel();
                }
                // If the window began closing during the awaits above, the timers are not started.
                if (closing) return;
                // Updates are part of the client contract, including when no account is signed in.
                CheckWpfUpdate(false);
                heartbeat.Start();
                if (Settings.GlobalHotkey) hotkeyTimer.Start();
                statisticsTimer.Start();
                SyncAudioMeterTimer();
            };
            StateChanged += (_, _) => SyncAudioMeterTimer();
            // The first close is cancelled so the asynchronous cleanup can finish. The Close
            // posted at the end re-enters this handler, finds closing already set, returns without
            // cancelling, and the window closes.
            Closing += async (_, args) => {
                if (closing) return;
                args.Cancel = true; closing = true; IsEnabled = false;
                reactionTimer.Stop();
                updateTimer.Stop();
                notificationsTimer.Stop();
                pokeTimer.Stop(); pokeStream?.Dispose();
                StageEffects.Reset();
                AudioPopup.IsOpen = false;
                directoryTimer.Stop(); rosterHintTimer.Stop(); heartbeat.Stop(); hotkeyTimer.Stop(); statisticsTimer.Stop(); toastTimer.Stop(); orderingTimer.Stop(); meterTimer.Stop();
                // Leaving runs before the voice engine and recorder are disposed, and a failure is
                // swallowed so shutdown still completes.
                try { await Leave(true); } catch { }
                await features.StopChannelCapture();
                features.DisposeAudioTools();
                recorderProbe.Dispose();
                recorder.Dispose();
                cues.Dispose();
                Voice.Dispose();
                // The width is saved only while the sidebar is visible, so a hidden sidebar's 0
                // never overwrites the stored width.
                if (SidebarWidth.ActualWidth > 0) Settings.SidebarWidth = SidebarWidth.ActualWidth;
                Settings.Save(); Api.Dispose(); Dispatcher.BeginInvoke(new Action(Close));
            };
        }

        /// <summary>
        /// Runs an action, turning any exception into a stop of transmission plus a status message
        /// instead of letting it propagate.
        /// </summary>
        internal async Task Run(Func<Task> action)
        { try { await action(); } catch (Exception exception) { StopTx(); Status(exception.Message); } }

        /// <summary>
        /// Shows the fallback label text when no user is loaded, and uses the declared Width if no
        /// layout pass has set ActualWidth yet.
        /// </summary>
        internal void SetAccount()
        { RememberOfflineAccount(); UpdateDirectoryActions(); AccountLabel.Text = (string)Api.User?["displayName"] ?? "Belum masuk"; AdaptHeader(ActualWidth > 0 ? ActualWidth : Width); }
    }
}
