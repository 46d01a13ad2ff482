/*
 * Runs in-process checks of the main window's interaction behaviour by calling its real handlers
 * and reading back the resulting window, settings and control state. CheckInteractions first
 * snapshots the window fields, the current user and the settings. It then drives a fixed sequence
 * of scenarios that depend on state set by earlier ones, and restores everything in a finally
 * block before writing a JSON report. Transmission goes through the fixtureTxAllowed,
 * fixtureTxStart and fixtureTxStop delegates, which decide whether TX is allowed and count start
 * and stop calls. CheckPermissionsDevicesAndRoster and CheckLightweight throw an exception on the
 * first failed condition instead of recording cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf {
    public partial class MainWindow : Window {
        /// <summary>
        /// The scenarios share one mutable window, so their order matters: for example, the
        /// hold-mode PTT checks depend on the settings applied just before them, and the sticky and
        /// lock checks reuse that setup.
        /// </summary>
        internal async Task CheckInteractions() {
            var oldCaptureDirectory = DialogWindow.CaptureDirectory;
            // Dialogs shown during the run are captured under a ui-audit folder in the working
            // directory; the previous directory is put back in the finally block.
            DialogWindow.CaptureDirectory = Path.Combine(Environment.CurrentDirectory, "ui-audit");
            AvatarView.CheckTxRing();
            bool oldDirectoryPaused = directoryPaused;
            var cases = new JArray();
            Visibility oldStageVisibility = StageBorder.Visibility;
            Brush oldContentBackground = ContentPane.Background;
            // Settings are serialized to a JObject, not kept by reference, so later changes cannot
            // alter the snapshot that the finally block writes back.
            JObject saved = JObject.FromObject(Settings);
            JObject oldUser = Api.User;
            JObject oldActive = Active;
            JObject oldSelected = selectedChannel;
            List<ChannelRow> oldChannels = channels;
            bool oldLocked = pttLocked, oldToggle = toggleMode, oldRestarting = restarting, oldJoining = joining;
            try {
                directoryPaused = false;
                // These layout checks need measured widths and a realized visual tree, so they
                // only run once the window is loaded.
                if (IsLoaded) {
                    double oldWidth = UserList.Width;
                    var oldItems = UserList.ItemsSource;
                    try {
                        UserList.Width = 240;
                        UserList.ItemsSource = new[] { new UserRow { Data = new JObject { ["id"] = "marquee-test", ["displayName"] = "Nama warga sangat panjang untuk pengujian teks berjalan", ["address"] = "Alamat warga sangat panjang untuk pengujian teks berjalan", ["statusText"] = "Status warga sangat panjang untuk pengujian teks berjalan" } } };
                        UserList.UpdateLayout();
                        // Awaiting an empty action at ContextIdle lets pending layout and loaded
                        // work finish before the visual children are searched.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                        var texts = new List<RosterText>();
                        FindVisualChildren(UserList, texts);
                        // Exactly three RosterText elements are expected (name, address and
                        // status). Each must have a positive width below the 240 list width and
                        // must be scrolling. The label lists text, width, loaded and scrolling
                        // state to help diagnose a failure.
                        Check(texts.Count == 3 && texts.All(text => text.ActualWidth > 0 && text.ActualWidth < 240 && text.IsScrolling), "Narrow resident list scrolls name address and status: " + string.Join(";", texts.Select(t => t.Text + ":" + t.ActualWidth + ":" + t.IsLoaded + ":" + t.IsScrolling)), cases);
                        // A three-letter text fits in the same width, so after layout every
                        // element must stop scrolling.
                        foreach (var text in texts) text.Text = "Pas";
                        UserList.UpdateLayout();
                        Check(texts.All(text => !text.IsScrolling), "Fitting resident text stops scrolling", cases);
                    } finally {
                        UserList.Width = oldWidth;
                        UserList.ItemsSource = oldItems;
                    }
                }
                // Each of null, empty and whitespace-only logo URLs must yield DefaultStageLogo.
                // The label names the case from null, then from Length == 0, otherwise whitespace.
                foreach (string url in new[] { null, "", "   " }) {
                    Active = new JObject { ["name"] = "CH tanpa logo", ["logoUrl"] = url };
                    ShowSpeaker(null, null);
                    var image = StageMenuButton.Content as Image;
                    Check(image?.Source == DefaultStageLogo, "Small CH logo uses Cyvitec fallback for " + (url == null ? "null" : url.Length == 0 ? "empty" : "whitespace"), cases);
                }
                DialogWindow login = BuildLogin();
                var loginBody = (StackPanel)((ScrollViewer)login.Content).Content;
                // Showing the dialog lets it be captured under CaptureFileName. The checks below
                // read the StackPanel directly, not the rendered window.
                if (DialogWindow.CaptureDirectory != null) {
                    login.CaptureFileName = "Login Google first - no server";
                    login.Show();
                }
                // Only direct Button children are read, in panel order, so the sequence check
                // fails on any extra, missing or reordered action.
                var loginButtons = loginBody.Children.OfType<Button>().Select(b => (string)b.Content).ToArray();
                Check(loginButtons.SequenceEqual(new[] { "LUPA SANDI", "MASUK DENGAN GOOGLE", "DAFTAR CYVITEC" }), "Login action order matches Electron", cases);
                Check(!loginBody.Children.OfType<Expander>().Any() && !loginBody.Children.OfType<TextBlock>().Any(t => t.Text == "Server API" || t.Text == "Pengaturan server"), "Login server configuration hidden", cases);
                // The three entries differ by server or by account. After a JSON round trip, each
                // must still resolve on its own, and the lookup with a trailing slash expects the
                // same key as one without it.
                Settings.RememberChannel("https://one.example", "alice", "last");
                Settings.RememberChannel("https://one.example", "bob", "other");
                Settings.RememberChannel("https://two.example", "alice", "second");
                var reloaded = JsonConvert.DeserializeObject<AppSettings>(JsonConvert.SerializeObject(Settings));
                Check(reloaded.LastChannel("https://one.example/", "alice") == "last" && reloaded.LastChannel("https://one.example", "bob") == "other" && reloaded.LastChannel("https://two.example", "alice") == "second", "Saved CH survives settings serialization and is scoped by server/account", cases);
                Api.SetUser(new JObject { ["id"] = "interaction", ["presenceStatus"] = "available" });
                Settings.RememberChannel(Api.BaseUrl, "interaction", "last");
                selectedChannel = null;
                // The first row is a joinable landing room and the second is the remembered
                // channel. ReconnectTarget must pick "last", then "welcome" once "last" cannot be
                // joined, then null when neither can be joined.
                channels = new List<ChannelRow> { new ChannelRow { Data = new JObject { ["slug"] = "welcome", ["isLandingRoom"] = true, ["canJoin"] = true } }, new ChannelRow { Data = new JObject { ["slug"] = "last", ["canJoin"] = true } } };
                Check((string)ReconnectTarget()["slug"] == "last", "Reconnect chooses last active CH before landing", cases);
                channels[1].Data["canJoin"] = false; Check((string)ReconnectTarget()["slug"] == "welcome", "Unavailable last CH falls back to accessible landing", cases);
                channels[0].Data["canJoin"] = false; Check(ReconnectTarget() == null, "No accessible CH does not attempt join", cases);
                // The overlay must share the resident list's parent and ignore hit testing, so
                // clicks pass through to the list.
                Check(VisualTreeHelper.GetParent(StageEffects) == VisualTreeHelper.GetParent(UserList) && !StageEffects.IsHitTestVisible, "Reactions overlay resident area without blocking clicks", cases);
                // Unlocked hold mode, no restart or join in progress, and a ptt room are the
                // preconditions the following PressPtt calls rely on to request TX.
                Settings.PttLocked = false; Settings.Mode = "hold"; ApplySettings();
                restarting = joining = false;
                Active = new JObject { ["slug"] = "interaction", ["roomType"] = "ptt" };
                int starts = 0, stops = 0;
                // Starts and stops are counted so the checks can prove whether a press reached the
                // TX engine, not just whether desiredTx changed.
                fixtureTxAllowed = () => true;
                fixtureTxStart = () => { starts++; return Task.CompletedTask; };
                fixtureTxStop = () => stops++;
                await PressPtt();
                Check(desiredTx && starts == 1, "Hold press requests TX", cases);
                ReleasePtt();
                Check(!desiredTx, "Hold release stops TX", cases);
                Settings.GlobalHotkey = false;
                await PressKeyboardPtt(Key.Space);
                // hotkeyTimer is stopped right after each keyboard press, so only the explicit
                // release calls below end the keyboard hold.
                hotkeyTimer.Stop();
                // A capture loss while only the keyboard holds PTT must not clear desiredTx, and
                // neither may a mouse release.
                Ptt_Lost(this, null);
                Check(desiredTx, "Keyboard hold survives unrelated mouse capture loss", cases);
                Keyboard.Focus(HeaderMore);
                Check(!EditableFocus(), "Ordinary button focus does not block hotkey", cases);
                ReleaseMousePtt();
                Check(desiredTx, "Unrelated mouse release does not stop keyboard TX", cases);
                ReleaseKeyboardPtt();
                Check(!desiredTx, "Keyboard release ends hold after focus changes", cases);
                await PressKeyboardPtt(Key.Space);
                hotkeyTimer.Stop();
                Check(desiredTx, "Keyboard can transmit again after focus changes", cases);
                ReleaseKeyboardPtt();
                if (IsLoaded) {
                    // The popup is closed first so the two handler calls are known to open and
                    // then close it.
                    AudioPopup.IsOpen = false;
                    AudioControl_Click(this, new RoutedEventArgs());
                    Check(AudioPopup.IsOpen, "Audio control opens popup", cases);
                    AudioControl_Click(this, new RoutedEventArgs());
                    Check(!AudioPopup.IsOpen, "Second audio control click closes popup", cases);
                    Check(AudioPopup.StaysOpen, "Audio popup delegates outside click without auto-reopen race", cases);
                    AudioPopup.IsOpen = true;
                    // A PreviewMouseDown raised on the audio control itself must leave the popup
                    // open. The same event raised on StageBorder must close it, be marked handled
                    // and collapse AudioDismissShield.
                    AudioControl.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                    Check(AudioPopup.IsOpen, "Audio control click reaches toggle without pre-dismiss", cases);
                    var outside = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent };
                    StageBorder.RaiseEvent(outside);
                    Check(!AudioPopup.IsOpen, "Click outside audio control dismisses popup", cases);
                    Check(outside.Handled, "Outside audio click must not open the underlying action", cases);
                    Check(AudioDismissShield.Visibility == Visibility.Collapsed, "Closing audio popup removes the pointer shield", cases);
                }
                Check(!PttLock.Focusable && !PttLock.IsTabStop && !StickyButton.Focusable && !StickyButton.IsTabStop, "PTT toggles cannot steal Space focus", cases);
                Check(ChannelSearch.Visibility == Visibility.Collapsed, "CH search hidden", cases);
                Check(Title == ApplicationWindowTitle && WindowTitleLabel.Text == Title, "Versioned title matches assembly and visible caption", cases);
                Check(VisualTreeHelper.GetParent(ChannelBackground) != VisualTreeHelper.GetParent(UserList), "Background covers full content instead of resident panel", cases);
                // The global presentation is saved, and the background keys added to Active are
                // removed again in the finally block, so later checks see the original state.
                var oldPresentation = globalPresentation;
                try {
                    globalPresentation = new JObject { ["backgroundUrl"] = "/v1/test/image-alt", ["stageBackgroundUrl"] = "/v1/test/image-alt" };
                    Active["backgroundUrl"] = "/v1/test/image";
                    Active["backgroundSettings"] = new JObject { ["enabled"] = true };
                    // SelectedBackground returns whichever object provides the background. Here
                    // that is Active while its settings are enabled, globalPresentation once they
                    // are disabled, and null once global settings are disabled too. The casts to
                    // object make these reference comparisons.
                    Check(SelectedBackground("background") == (object)Active, "CH background takes precedence over global", cases);
                    Active["backgroundSettings"]["enabled"] = false;
                    Check(SelectedBackground("background") == (object)globalPresentation, "Disabled CH background falls back to global", cases);
                    // Active has no stage background key, so the stage lookup must reach
                    // globalPresentation even while the channel background was enabled.
                    Check(SelectedBackground("stageBackground") == (object)globalPresentation, "Stage background uses independent global fallback", cases);
                    globalPresentation["backgroundSettings"] = new JObject { ["enabled"] = false };
                    Check(SelectedBackground("background") == null, "Disabled global background restores fallback", cases);
                } finally {
                    globalPresentation = oldPresentation;
                    Active.Remove("backgroundUrl"); Active.Remove("backgroundSettings");
                }
                DialogWindow about = features.BuildAbout();
                about.Show();
                Check(about.Title == "INFORMASI APLIKASI", "Application information rendered", cases);
                // announcementValue is set only while the overlay is built and is cleared after
                // the layout checks.
                announcementValue = new JObject { ["overlayTitle"] = "Pemberitahuan", ["overlayText"] = "Error saat tutup aplikasi diperbaiki.\nOptimasi meter, header, cache avatar, animasi, dan request backend berulang." };
                DialogWindow announcement = BuildAnnouncement();
                announcement.Show();
                var announcementPanel = (Grid)((ScrollViewer)announcement.Content).Content;
                var announcementBody = (TextBlock)announcementPanel.Children[0];
                // The body is the grid's first child, and an infinite MaxWidth means it is not
                // width-capped.
                Check(announcementBody.FontSize == 16 && announcementBody.TextAlignment == TextAlignment.Center && double.IsPositiveInfinity(announcementBody.MaxWidth), "Overlay centered full width 16px without close footer", cases);
                announcementValue = null;
                // mousePttHeld is set so that the capture loss applies to a held mouse press and
                // must end TX in hold mode.
                await PressPtt(); mousePttHeld = true; Ptt_Lost(this, null); Check(!desiredTx, "Hold capture loss stops TX", cases);
                // In sticky (toggle) mode, a release or capture loss must keep TX and leave the
                // stop count unchanged, and only a second press ends it.
                StickyButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(toggleMode && Settings.Mode == "toggle" && Equals(StickyButton.Content, "STICKY PTT: ON"), "Sticky button updates mode and label immediately", cases);
                await PressPtt();
                int before = stops;
                ReleasePtt();
                Check(desiredTx && stops == before, "Sticky release retains TX", cases);
                Ptt_Lost(this, null);
                Check(desiredTx && stops == before, "Sticky capture loss retains TX", cases);
                await PressPtt();
                Check(!desiredTx, "Second sticky press stops TX", cases);
                // TX is started again, so turning sticky off is shown to end an active
                // transmission and return Settings.Mode to "hold".
                await PressPtt();
                StickyButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(!desiredTx && !toggleMode && Settings.Mode == "hold", "Switching sticky off stops TX", cases);
                // The first click locks PTT: a press must not call the start delegate and the
                // button label must change. The second click unlocks it.
                PttLock.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                before = starts; await PressPtt();
                Check(pttLocked && !desiredTx && starts == before && Equals(PttButton.Content, "PTT TERKUNCI"), "PTT lock blocks press and updates label", cases);
                PttLock.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Each pass sets exactly one blocking condition while clearing the others. The
                // permission case blocks only through fixtureTxAllowed. Each foreach pass has its
                // own state variable, so the lambda sees that pass's value.
                foreach (string state in new[] { "joining", "restarting", "busy", "landing", "permission" }) {
                    joining = state == "joining"; restarting = state == "restarting"; Api.User["presenceStatus"] = state == "busy" ? "busy" : "available"; Active["isLandingRoom"] = state == "landing"; fixtureTxAllowed = () => state != "permission";
                    before = starts; await PressPtt(); Check(!desiredTx && starts == before, "TX blocked while " + state, cases);
                }
                // Every blocker is cleared so that the race test below starts from a state where a
                // press can transmit.
                restarting = joining = false; Api.User["presenceStatus"] = "available"; Active["isLandingRoom"] = false; fixtureTxAllowed = () => true;
                // Race check. On turn 1, the first press gets a pending gate task. StopTx follows,
                // then a second press whose start (turn 2) completes at once, and stops is
                // recorded. The gate then succeeds or fails. Either way, the obsolete first start
                // must not clear desiredTx or add a stop.
                foreach (bool fail in new[] { false, true }) {
                    var gate = new TaskCompletionSource<bool>();
                    int turn = 0;
                    fixtureTxStart = () => ++turn == 1 ? gate.Task : Task.CompletedTask;
                    var first = PressPtt(); StopTx(); await PressPtt(); before = stops;
                    if (fail) gate.SetException(new IOException("obsolete fixture start")); else gate.SetResult(true);
                    // Even in the failing pass, awaiting the first press must complete without
                    // throwing for the check to be reached.
                    await first;
                    Check(desiredTx && stops == before, fail ? "Obsolete TX failure cannot stop newer press" : "Obsolete TX completion cannot stop newer press", cases);
                    StopTx();
                }
                // Active has two occupants. Marking one as departed and rendering with
                // ExpandChannels on must leave only "remaining-peer" in the row's People.
                Active = new JObject { ["slug"] = "sidebar-audit", ["name"] = "CH AUDIT", ["canJoin"] = true, ["occupants"] = new JArray(new JObject { ["id"] = "remaining-peer", ["displayName"] = "Warga aktif" }, new JObject { ["id"] = "departed-peer", ["displayName"] = "Warga pergi" }) };
                channels = new List<ChannelRow> { new ChannelRow { Data = Active } };
                Settings.ExpandChannels = true; departedUsers.Add("departed-peer"); RenderChannels();
                Check(channels[0].People.Count == 1 && channels[0].People[0].Id == "remaining-peer", "Departed native participant removed from expanded CH users immediately", cases);
                if (IsLoaded) {
                    ChannelList.UpdateLayout();
                    int dots = 0;
                    // Borders are counted if they are 7 by 7 with a SolidColorBrush of #22D3EE at
                    // opacity zero. Exactly one is expected, for the single remaining occupant.
                    VisitVisuals(ChannelList, child => { if (child is Border border && border.Width == 7 && border.Height == 7 && border.Background is SolidColorBrush brush && brush.Opacity == 0 && brush.Color == (Color)ColorConverter.ConvertFromString("#22D3EE")) dots++; });
                    Check(dots == 1, "Expanded CH user has cyan dot marker", cases);
                }
                // With no user, Leave(true) must pause the directory and clear the channel, lists,
                // stage and images. A later RenderChannels must not refill the list while paused.
                Api.SetUser(null);
                await Leave(true);
                Check(directoryPaused && Active == null && ChannelList.ItemsSource == null && UserList.ItemsSource == null && StageBorder.Visibility == Visibility.Collapsed && ChannelBackground.Source == null && StageImage.Source == null, "Disconnect clears directory residents stage and media", cases);
                RenderChannels();
                Check(ChannelList.ItemsSource == null, "Paused directory does not repopulate on render", cases);
            } finally {
                // The fixture delegates are cleared and desiredTx is reset first. The saved fields
                // are restored next, and the control state last.
                DialogWindow.CaptureDirectory = oldCaptureDirectory; mousePttHeld = keyboardPttHeld = false;
                fixtureTxAllowed = null; fixtureTxStart = null; fixtureTxStop = null; desiredTx = false;
                directoryPaused = oldDirectoryPaused;
                StageBorder.Visibility = oldStageVisibility;
                ContentPane.Background = oldContentBackground;
                Api.SetUser(oldUser); Active = oldActive; selectedChannel = oldSelected; channels = oldChannels; joining = oldJoining; restarting = oldRestarting;
                // PopulateObject writes the snapshot back onto the existing Settings instance, and
                // Save then persists the pre-run values.
                JsonConvert.PopulateObject(saved.ToString(), Settings); Settings.Save();
                // pttLocked and toggleMode are restored before ApplySettings and UpdateControls,
                // so the controls are redrawn from the restored state.
                pttLocked = oldLocked; toggleMode = oldToggle; ApplySettings(); UpdateControls();
            }
            // This line is reached only when the try block completes without an exception
            // escaping. caseCount is taken from the collected cases.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "interaction-validation.json"), new JObject { ["cases"] = cases, ["caseCount"] = cases.Count, ["passed"] = true, ["txEngineMode"] = "controlled async fixture; real WPF handlers", ["productionMutations"] = false }.ToString());
        }


        /// <summary>
        /// The permission matrix expects the following. A plain user with no channels sees neither
        /// action. Any channel with manage_channel shows expand but not create, and create_channel
        /// also shows create. The admin role shows both with no channels, and a null user hides
        /// create.
        /// </summary>
        internal async Task CheckPermissionsDevicesAndRoster() {
            // EnsureHandle creates the native window handle without showing the window.
            new WindowInteropHelper(this).EnsureHandle();
            Api.SetUser(new JObject { ["roles"] = new JArray("user") });
            channels.Clear(); UpdateDirectoryActions();
            if (ExpandButton.Visibility != Visibility.Collapsed || CreateChannelButton.Visibility != Visibility.Collapsed) throw new Exception("Ordinary account sees management actions");
            channels.Add(new ChannelRow { Data = new JObject { ["permissions"] = new JObject { ["manage_channel"] = true } } }); UpdateDirectoryActions();
            if (ExpandButton.Visibility != Visibility.Visible || CreateChannelButton.Visibility != Visibility.Collapsed) throw new Exception("Manager received creation rights");
            channels[0].Data["permissions"]["create_channel"] = true; UpdateDirectoryActions();
            if (CreateChannelButton.Visibility != Visibility.Visible) throw new Exception("Granted creator cannot create");
            Api.SetUser(new JObject { ["roles"] = new JArray("admin") }); channels.Clear(); UpdateDirectoryActions();
            if (ExpandButton.Visibility != Visibility.Visible || CreateChannelButton.Visibility != Visibility.Visible) throw new Exception("Admin action hidden");
            Api.SetUser(null); UpdateDirectoryActions();
            if (CreateChannelButton.Visibility != Visibility.Collapsed) throw new Exception("Logout retained action");
            await features.CheckDevicePersistence();
            await CheckRealtimeRoster();
            // The report is written only after the device and roster helpers return without
            // throwing.
            File.WriteAllText("fix67-validation.json", new JObject { ["passed"] = true, ["directoryPermissions"] = true, ["deviceSaveReopenReorderUnplugReplug"] = true, ["inflightAvatarLoadDeduplicated"] = true, ["newRowOpacityFadeRemoved"] = true, ["physicalDeviceHotplugTested"] = false }.ToString());
        }

        internal async Task CheckLightweight() {
            new WindowInteropHelper(this).EnsureHandle();
            await features.CheckLightweightSettings();
            Settings.ShowLevelMeter = true; ApplySettings();
            // With the meter setting enabled, the policy must report lightweight mode with meters
            // shown but visualization off.
            if (!PresentationPolicy.Lightweight || !PresentationPolicy.ShowMeters || PresentationPolicy.Visualize) throw new Exception("Independent meter setting failed");
            var image = new Image();
            var meter = new AudioMeter { Width = 20, Height = 150 };
            var text = new TextBlock { Text = "VIP" };
            var panel = new StackPanel();
            panel.Children.Add(image); panel.Children.Add(meter); panel.Children.Add(text);
            // The zero-opacity window gives the image, meter and text real layout and rendering
            // while staying invisible.
            var testWindow = new Window { Content = panel, Width = 180, Height = 240, ShowInTaskbar = false, Opacity = 0 };
            try {
                testWindow.Show();
                // The GIF resource is copied into a byte array, which AnimatedImage.Set accepts.
                byte[] gif; using (var input = Application.GetResourceStream(new Uri("pack://application:,,,/Tests/finite.gif")).Stream) using (var copy = new MemoryStream()) { input.CopyTo(copy); gif = copy.ToArray(); }
                AnimatedImage.Set(image, gif); VipEffects.SetNameEffect(text, 1);
                // The first frame's Source is kept. After 140 ms in lightweight mode, the same
                // reference must remain, Describe must not report a running timer, and the text's
                // opacity must not be animated.
                var first = image.Source;
                await Task.Delay(140);
                if (!ReferenceEquals(first, image.Source) || AnimatedImage.Describe(image).Contains("timer=True") ||
                    DependencyPropertyHelper.GetValueSource(text, UIElement.OpacityProperty).IsAnimated) throw new Exception("Lightweight animation still active");
                // Setting a value and waiting 50 ms must leave the meter refreshing, which shows
                // that meters run on their own setting.
                meter.Value = 70; await Task.Delay(50);
                if (!meter.Refreshing) throw new Exception("Independent meter did not run in lightweight mode");
                // Disabling the meter must stop the meter's refresh and meterTimer and collapse
                // LevelMeter.
                Settings.ShowLevelMeter = false; ApplySettings();
                if (meter.Refreshing || meterTimer.IsEnabled || LevelMeter.Visibility != Visibility.Collapsed) throw new Exception("Disabled meters still run");
                Settings.LightweightMode = false; Settings.ShowLevelMeter = true; ApplySettings();
                // The loop polls up to 30 times, 20 ms apart (about 600 ms), for the frame to
                // change. An unchanged frame fails only when SystemParameters.ClientAreaAnimation
                // is on.
                for (int n = 0; n < 30 && ReferenceEquals(first, image.Source); n++) await Task.Delay(20);
                if (SystemParameters.ClientAreaAnimation && ReferenceEquals(first, image.Source)) throw new Exception("Animation did not resume after lightweight mode: " + AnimatedImage.Describe(image));
            } finally { AnimatedImage.Stop(image); testWindow.Close(); }
            // The image's animation is stopped and the test window closed in the finally block
            // before this report is written.
            File.WriteAllText("lightweight-validation.json", new JObject { ["passed"] = true, ["settingsSaveAndCancel"] = true, ["independentMeters"] = true, ["gifPausedAndResumed"] = true, ["vipAnimationStopped"] = true, ["disabledMeterTimersStopped"] = true, ["liveCpuGpuBenchmark"] = false }.ToString());
        }
    }
}
