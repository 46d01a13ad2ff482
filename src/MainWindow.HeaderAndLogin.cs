/*
 * Pushes saved settings into the voice engine, recorder and audio controls, and keeps the header,
 * push-to-talk and connection captions in step with session state. It also restarts the session
 * and builds the login dialog. ApplySettings, UpdateControls and AdaptHeader share the pttLocked,
 * toggleMode, monitorMode, joining and restarting flags. UpdateControls ends by calling
 * AdaptHeader, so every control refresh also lays out the header again. Header buttons are rebuilt
 * only when a key made of capacity, monitor mode and action labels changes, and actions that do
 * not fit go to headerOverflow. Both login paths set loggingIn to block a second attempt and, on
 * success, close the dialog, refresh, and resume the last channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio.Wave;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// applyingAudioSettings stays true across the body and is cleared in finally.
        /// Volume_Changed and EffectVolume_Changed are then called once directly with the final
        /// slider values. This happens even when a step above throws.
        /// </summary>
        internal void ApplySettings()
        {
            ApplyInputProcessing();
            applyingAudioSettings = true;
            try
            {
                pttLocked = Settings.PttLocked;
                PttLock.Content = pttLocked ? "🔒 PTT TERKUNCI" : "🔓 KUNCI PTT";
                Settings.Normalize();
                ApplyPresentationSettings();
                // The hotkey timer is touched only after the window has loaded. With the global
                // hotkey off, the timer keeps running while a keyboard PTT is still held, and
                // globalKeyDown is cleared either way.
                if (IsLoaded)
                {
                    if (Settings.GlobalHotkey) hotkeyTimer.Start();
                    else
                    {
                        if (!keyboardPttHeld) hotkeyTimer.Stop();
                        globalKeyDown = false;
                    }
                }
                Voice.OutputMuted = Settings.Muted;
                toggleMode = Settings.Mode == "toggle";
                // Volumes are read into locals before the sliders move and written back to
                // Settings further down. Whatever the slider updates do to Settings in between,
                // Settings ends with the values read here.
                double output = Settings.OutputVolume, input = Settings.InputGain, tx = Settings.TxVolume;
                // Devices are swapped only while disconnected, so a live connection keeps the
                // devices it opened with.
                if (!Voice.Connected) Voice.InputDevice = ResolveInputDevice();
                if (!Voice.Connected) Voice.OutputDevice = ResolveOutputDevice();
                bool wasVoiceActivation = Voice.VoiceActivation;
                Voice.VoiceActivation = Settings.Mode == "voice";
                // Switching into or out of voice activation resets voiceGate. Leaving voice mode
                // also stops any transmission it had started.
                if (wasVoiceActivation != Voice.VoiceActivation)
                {
                    voiceGate.Reset();
                    if (wasVoiceActivation) Voice.StopTransmit();
                }
                Voice.NoiseSuppression = Settings.Noise;
                Voice.AutomaticGain = Settings.Agc;
                // Entering voice mode starts capture in the background, but only if publishing is
                // allowed and no capture is running yet.
                if (!wasVoiceActivation && Voice.VoiceActivation && Voice.CanPublish && !Voice.HasCapture) Run(() => Voice.StartTransmit(false));
                // Stored percentages become a 0–1 factor, for example TxVolume 80 gives 0.8f.
                Voice.TxOutputVolume = (float)Settings.TxVolume / 100f;
                StickyButton.Content = toggleMode ? "STICKY PTT: ON" : "STICKY PTT: OFF";
                OutputVolume.Value = AudioScale.VolumePosition(output);
                InputVolume.Value = AudioScale.MicrophonePosition(input);
                TxVolume.Value = AudioScale.VolumePosition(tx);
                CueVolume.Value = AudioScale.VolumePosition(Settings.CueVolume);
                // A missing reaction volume is treated as 100.
                ReactionVolume.Value = AudioScale.VolumePosition(Settings.ReactionVolume ?? 100);
                Settings.OutputVolume = output;
                Settings.InputGain = input;
                Settings.TxVolume = tx;
                Voice.OutputVolume = (float)output / 100f;
                Voice.InputGain = (float)input / 100f;
                Voice.ApplyVolume();
                ConfigureRecorderVoice();
                recorder.SetGain(Voice.InputGain);
                // Recorder playback is silenced while output is muted; otherwise it follows the
                // output volume.
                recorder.SetVolume(Voice.OutputMuted ? 0f : Voice.OutputVolume);
            }
            finally
            {
                applyingAudioSettings = false;
                Volume_Changed(null, null);
                EffectVolume_Changed(null, new RoutedPropertyChangedEventArgs<double>(0, CueVolume.Value));
                AudioControlsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Does nothing while a restart or join is in progress or no user is signed in. The
        /// restarting flag is cleared and the controls refreshed in finally, on every exit path.
        /// </summary>
        private async Task RestartSession()
        {
            if (restarting || joining || Api.User == null) return;
            restarting = true;
            // The active channel is captured before leaving so its slug can still be matched after
            // the channel list refreshes.
            var selected = Active;
            try
            {
                StopTx();
                Status("Memulai ulang sesi dan koneksi…");
                await Leave(false);
                await Api.Renew();
                SetAccount();
                await Refresh();
                Status("Sesi diperbarui · menyiapkan koneksi selama 4 detik…");
                await Task.Delay(4000);
                // The user may have signed out during the four-second wait; returning here still
                // runs the finally block.
                if (Api.User == null) return;
                // Prefers the previous channel by slug if it is joinable, otherwise the first
                // joinable landing room. Missing flags count as false, and if neither match exists
                // nothing is joined.
                var target = channels.FirstOrDefault(c => c.Slug == (string)selected?["slug"] && ((bool?)c.Data["canJoin"] ?? false))
                    ?? channels.FirstOrDefault(c => ((bool?)c.Data["isLandingRoom"] ?? false) && ((bool?)c.Data["canJoin"] ?? false));
                if (target != null) await Join(target.Data, null, true, false, CancellationToken.None);
            }
            finally { restarting = false; UpdateControls(); }
        }

        private static int WaveInCount() => WaveIn.DeviceCount;

        /// <summary>
        /// Builds the ordered list of header actions for the current account and permissions, fits
        /// as many as the width allows, and sends the rest to the overflow menu.
        /// </summary>
        internal void AdaptHeader(double width)
        {
            if (features == null) return;
            BrandLabel.FontSize = width < 450 ? 14 : 18;
            AccountLabel.Visibility = Api.User != null && width >= 600 ? Visibility.Visible : Visibility.Collapsed;
            // Measures the fixed header part with unlimited width so its DesiredSize can be
            // subtracted from the available width below.
            HeaderFixed.Measure(new Size(double.PositiveInfinity, 44));
            var actions = new List<Tuple<string, string, Action>>();
            void Add(string icon, string label, Action action) => actions.Add(new Tuple<string, string, Action>(icon, label, action));
            // The settings action clears SettingsAudioApplying after features.Audio returns.
            Add("☀", "PENGATURAN", () => { features.Audio(); SettingsAudioApplying = false; });
            if (Api.User != null)
            {
                Add("♫", "SUMBER AUDIO", features.MediaSources);
                Add("●", "REKAM AUDIO CH", features.OpenChannelRecorder);
                // Monitor mode is offered to admins or when any channel grants monitor_channel.
                // Toggling it rebuilds using the active channel's slug.
                if (((JArray)Api.User["roles"] ?? new JArray()).Any(r => (string)r == "admin") || channels.Any(c => Features.Permission(c.Data, "monitor_channel"))) Add("◉", "MODE PANTAU", () => { monitorMode = !monitorMode; Rebuild($"channel:{Active?["slug"]}"); });
                Add("♙", "AKUN", features.Profile); Add("⌖", "LOKASI PERANGKAT", features.DeviceLocationSettings); Add("⌖", "SUMBER ALAMAT", () => features.Settings(1));
                if (Features.GradeExchangeVisible(Api.User)) Add("↑", "NAIKKAN GRADE", features.GradeExchange);
                Add("▱", "PESAN", features.Messages);
                // The label offers the opposite of the current presence: a busy user sees HADIR,
                // anyone else sees SIBUK.
                Add("◷", (string)Api.User["presenceStatus"] == "busy" ? "HADIR" : "SIBUK", features.Busy);
                Add("♛", "MEMBER VIP", features.Vip); Add("♧", "ONLINE USERS", features.Online);
                if (!monitorMode && (bool?)Voice.Grant?["monitor"] != true && Active != null && !Features.BroadcastRoom(Active) && (string)Active["roomType"] != "audio_record" && (bool?)(Active["privateRoom"] as JObject)?["canManage"] == true) Add("◈", "PRIVATE ROOM", features.OpenPrivate);
                // restarting is held true while announcements are open. During that time
                // UpdateControls disables PTT and RestartSession returns early.
                Add("⚑", "PENGUMUMAN", () => { restarting = true; try { features.Announcements(); } finally { restarting = false; } });
                if (feedbackEnabled) Add("▱", "SARAN", OpenSuggestions);
                Add("▱", "POLLING", OpenFeedbackPolls);
                if (FeedbackScopes().Count > 0) Add("▱", "KELOLA POLLING", OpenFeedbackManagement);
                if (Permission("global_overlay")) Add("⚑", "PESAN OVERLAY GLOBAL", features.GlobalOverlay);
                if (Permission("global_background")) Add("▱", "BACKGROUND CH GLOBAL", features.GlobalBackground);
                if (Permission("global_background_stage")) Add("▱", "BACKGROUND PANGGUNG GLOBAL", features.GlobalBackground);
                if (Active != null && Features.CanManage(Active))
                    Add("♫", "KELOLA CH", features.ChannelControls);
                if (((JArray)Api.User["roles"] ?? new JArray()).Any(r => (string)r == "admin"))
                {
                    Add("▱", "Scheduler Background Global", features.BackgroundScheduler);
                    Add("⚙", "ADMIN", features.Admin);
                }
            }
            Add("ⓘ", "INFORMASI APLIKASI", features.About);
            if (Api.User == null) Add("↪", "MASUK", LoginFromOffline);
            if (Api.User != null && Voice.Connected && (bool?)Voice.Grant?["monitor"] != true) Add("↻", "MULAI ULANG", () => Run(RestartSession));
            // The label is PUTUSKAN when connected; otherwise it is MASUK if manually offline, or
            // HUBUNGKAN.
            Add("↪", Voice.Connected ? "PUTUSKAN" : ManualOffline ? "MASUK" : "HUBUNGKAN", () => Run(Voice.Connected ? DisconnectToOffline : ConnectFromOffline));
            // When manually offline, only these four labels survive, and GroupBy keeps the first
            // action for each label.
            if (ManualOffline)
                actions = actions.Where(a => new[] { "PENGATURAN", "INFORMASI APLIKASI", "AKUN", "MASUK" }.Contains(a.Item2))
                    .GroupBy(a => a.Item2)
                    .Select(g => g.First())
                    .ToList();
            // Each button takes 42 px (38 width plus 2+2 margin). Example: width 800 with a 300 px
            // fixed part leaves 486, giving capacity 11. If there are more actions than that,
            // (486−38)/42 gives 10, which leaves room for the 38 px overflow button.
            double available = Math.Max(0, width - 14 - HeaderFixed.DesiredSize.Width);
            int capacity = (int)(available / 42);
            if (capacity < actions.Count) capacity = Math.Max(0, (int)((available - 38) / 42));
            capacity = Math.Min(capacity, actions.Count);
            // The key captures everything that changes which buttons are shown. When it matches
            // the previous render, the existing buttons are kept untouched.
            string key = capacity + "|" + monitorMode + "|" + string.Join("|", actions.Select(a => a.Item2));
            if (key != headerRenderKey)
            {
                headerRenderKey = key;
                HeaderActions.Children.Clear();
                foreach (var item in actions.Take(capacity))
                {
                    // Copies the item so each click handler captures its own action.
                    var action = item;
                    var button = new Button { Content = HeaderIcons.Create(item.Item2), ToolTip = item.Item2, Width = 38, Height = 36, Padding = new Thickness(0), Margin = new Thickness(2, 0, 2, 0), FontSize = 18, Foreground = Brushes.Gold };
                    button.IsEnabled = HeaderActionEnabled(item.Item2);
                    if (item.Item2 == "MODE PANTAU" && monitorMode) button.Background = new SolidColorBrush(Color.FromRgb(48, 48, 48));
                    button.Click += (s, e) => action.Item3();
                    HeaderActions.Children.Add(button);
                }
            }
            // The overflow list is recomputed on every call, even when the buttons are not
            // rebuilt.
            headerOverflow = actions.Skip(capacity).ToList();
            HeaderMore.Visibility = headerOverflow.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AccountLabel.Visibility = Api.User != null && width >= 600 ? Visibility.Visible : Visibility.Collapsed;
            PttFooterWidth.Width = AudioFooterWidth.Width = new GridLength(width < 600 ? 70 : 120);
            PttButton.FontSize = width < 600 ? 12 : 22;
            // Resizes the sidebar only while it is visible, capping the saved width at 48% of the
            // usable width but never below 100. Example: at width 800 the cap is max(100,
            // 770×0.48) = 369.6.
            if (SidebarWidth.Width.Value > 0) SidebarWidth.Width = new GridLength(Math.Min(Settings.SidebarWidth, Math.Max(100, (width - 30) * 0.48)));
        }

        private void Sidebar_Resized(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Persists the dragged width only when the sidebar still has a positive width.
            if (SidebarWidth.ActualWidth > 0) { Settings.SidebarWidth = SidebarWidth.ActualWidth; Settings.Save(); }
        }


        private void Speaker_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Looks up the clicked speaker by speakerId among channel occupants first, then among
            // stage transmitters. If neither matches, it falls back to the channel profile.
            var speaker = ((JArray)Active?["occupants"] ?? new JArray()).OfType<JObject>().FirstOrDefault(u => (string)u["id"] == speakerId)
                ?? Voice.StageTransmitters().FirstOrDefault(p => (string)p["id"] == speakerId);
            if (speaker != null) features.SpeakerCard(new UserRow { Data = speaker });
            else if (Active != null) features.ChannelProfile(Active);
        }
        /// <summary>
        /// A failed presence report is shown in the status line instead of propagating.
        /// </summary>
        private async Task ReportStopped() { try { await Presence(); } catch (Exception e) { Status(e.Message); } }

        private void UpdateControls()
        {
            // Returns early while PttButton is still null, before the window content exists.
            if (PttButton == null) return;
            ConfigureRecorderVoice();
            if (IsRecorder && Active != null) RenderActive();
            // A locked PTT stays clickable while connected. Otherwise the button needs no join or
            // restart in progress, plus either a pending transmit request or permission to
            // transmit.
            PttButton.IsEnabled = (pttLocked && Voice.Connected) || (!joining && !restarting && (desiredTx || CanTx()));
            // The first matching condition wins, so the lock, joining and monitor captions take
            // priority over the channel, recorder and talking states.
            PttButton.Content = pttLocked ? "PTT TERKUNCI"
                : joining ? "MENGHUBUNGKAN…"
                : monitorMode || (bool?)Voice.Grant?["monitor"] == true ? "MODE PANTAU"
                : Voice.Connected && !Features.BroadcastRoom(Active) && !IsRecorder && !Voice.Transmitting && !Voice.CanPublish ? "TX DITAHAN CH"
                : Voice.Connected && !Features.BroadcastRoom(Active) && !IsRecorder && !Voice.Transmitting && (bool?)Voice.Grant?["noInterrupt"] == true && !CanTx() ? "TX SEDANG DIPAKAI"
                : recorder.Recording ? RecorderCaption("recording", recordRemaining)
                : recorder.Waiting ? RecorderCaption("waiting", 0)
                : recorder.Playing ? RecorderCaption("playback", 0)
                : Voice.Transmitting ? "SEDANG BICARA"
                : IsRecorder ? "PTT"
                : Features.BroadcastRoom(Active) ? (string)Active["pttButtonText"] ?? "SELAMAT DATANG" : "PTT";
            PttButton.Background = new SolidColorBrush(Voice.Transmitting ? Color.FromRgb(0, 117, 126) : Color.FromRgb(36, 36, 36));
            StickyButton.IsEnabled = !joining && !restarting && !SettingsAudioApplying && !monitorMode && (bool?)Voice.Grant?["monitor"] != true && !Features.BroadcastRoom(Active);
            PttLock.BorderBrush = pttLocked ? Brushes.Gold : new SolidColorBrush(Color.FromRgb(80, 80, 80));
            PttLock.Foreground = pttLocked ? Brushes.Gold : Brushes.White;
            StickyButton.Foreground = toggleMode ? Brushes.Gold : Brushes.White;
            // A connected label that already shows ping text is left as it is.
            if (!Voice.Connected) ConnectionLabel.Text = "● OFFLINE";
            else if (!ConnectionLabel.Text.Contains("PING")) ConnectionLabel.Text = "● TERHUBUNG";
            // When nothing is locked, joining, restarting, connected, recording or playing, this
            // overrides whichever caption was chosen above.
            if (!pttLocked && !joining && !restarting && !Voice.Connected && !recorder.Recording && !recorder.Playing) PttButton.Content = "BELUM TERHUBUNG";
            // Falls back to Width before layout, while ActualWidth is still 0.
            AdaptHeader(ActualWidth > 0 ? ActualWidth : Width);
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // If signed in but manually offline, the button reconnects; if signed in and online,
            // it logs out; only otherwise does it open the login dialog.
            if (ManualOffline && Api.User != null) { await Run(ConnectFromOffline); return; }
            if (Api.User != null) { await Run(LogoutAccount); return; }
            if (loggingIn) return;
            ShowLogin();
        }

        /// <summary>
        /// The buttons are first created through Dialogs.Action, then looked up by their labels,
        /// removed, and re-added in a custom layout. BATAL is removed here and not added back.
        /// </summary>
        private DialogWindow BuildLogin()
        {
            var dialog = Dialogs.Window(this, "Masuk Cyvitec", 350, 552);
            var stack = new StackPanel { Margin = new Thickness(20) };
            dialog.Content = new ScrollViewer { Content = stack };
            stack.Children.Add(new EmojiBlock { Text = "CYVITEC", Foreground = Brushes.Cyan, FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 8) });
            stack.Children.Add(new EmojiBlock { Text = "MASUK AKUN WINDOWS", Foreground = new SolidColorBrush(Color.FromRgb(145, 161, 166)), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) });
            // Server remains available but hidden.
            var server = new TextBox { Text = Api.BaseUrl ?? Settings.Server };
            var username = Dialogs.Field(stack, "Username atau email");
            stack.Children.Add(new EmojiBlock { Text = "Password", Margin = new Thickness(6, 14, 6, 4) });
            var password = new PasswordBox();
            stack.Children.Add(password);
            var remember = new CheckBox { Content = "Ingat sesi di perangkat ini", IsChecked = true, Margin = new Thickness(6, 16, 6, 16) };
            stack.Children.Add(remember);
            var error = new EmojiBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Salmon };
            stack.Children.Add(error);
            // Password login: on success the password box is cleared, the dialog closed, offline
            // and paused flags reset, the account refreshed, and the last channel resumed.
            Dialogs.Action(stack, "MASUK", async () => { if (loggingIn) return; loggingIn = true; try { await Api.Login(server.Text.Trim(), username.Text.Trim(), password.Password, remember.IsChecked == true); password.Clear(); dialog.Close(); ManualOffline = false; directoryPaused = false; SetAccount(); await Refresh(); await ResumeLastChannel(true); } finally { loggingIn = false; } }, error);
            // Closing the dialog cancels a pending Google sign-in. The token is checked after each
            // await, so a dialog closed mid-flow never reaches session acceptance.
            var googleCancel = new CancellationTokenSource();
            dialog.Closed += (s, e) => googleCancel.Cancel();
            Dialogs.Action(stack, "MASUK DENGAN GOOGLE", async () =>
            {
                if (loggingIn) return;
                loggingIn = true;
                try
                {
                    error.Text = "Lanjutkan di browser. Biarkan aplikasi Cyvitec tetap terbuka.";
                    Api.SetBase(server.Text.Trim());
                    var idToken = await GoogleAuth.SignIn(GoogleAuth.Configuration(), googleCancel.Token);
                    googleCancel.Token.ThrowIfCancellationRequested();
                    var result = await Api.Call("/v1/auth/google", "POST", new { idToken });
                    googleCancel.Token.ThrowIfCancellationRequested();
                    await Api.AcceptSession(result, remember.IsChecked == true);
                    // An incomplete profile must be completed in the profile dialog; if that
                    // returns false, the session is logged out and an exception carries the
                    // message.
                    if ((bool?)result["profileCompleted"] == false && !features.CompleteProfile()) { await Api.Logout(); throw new InvalidOperationException("Lengkapi profil untuk melanjutkan."); }
                    password.Clear(); dialog.Close(); ManualOffline = false; directoryPaused = false; SetAccount(); await Refresh(); await ResumeLastChannel(true);
                }
                finally { loggingIn = false; }
            }, error);
            Dialogs.Action(stack, "BATAL", () => { dialog.Close(); return Task.CompletedTask; });
            Dialogs.Action(stack, "LUPA SANDI", () => { Api.SetBase(server.Text.Trim()); features.Recover(); return Task.CompletedTask; }, error);
            Dialogs.Action(stack, "DAFTAR CYVITEC", () => { Api.SetBase(server.Text.Trim()); features.Register(null); return Task.CompletedTask; }, error);
            // Single throws unless exactly one button has this label, so these strings must match
            // the Dialogs.Action labels above.
            var loginButton = stack.Children.OfType<Button>().Single(b => Equals(b.Content, "MASUK"));
            var googleButton = stack.Children.OfType<Button>().Single(b => Equals(b.Content, "MASUK DENGAN GOOGLE"));
            var forgotButton = stack.Children.OfType<Button>().Single(b => Equals(b.Content, "LUPA SANDI"));
            var registerButton = stack.Children.OfType<Button>().Single(b => Equals(b.Content, "DAFTAR CYVITEC"));
            foreach (var old in stack.Children.OfType<Button>().ToArray()) stack.Children.Remove(old);
            stack.Children.Remove(remember); stack.Children.Remove(error);
            username.Margin = new Thickness(0); username.Height = 38;
            password.Margin = new Thickness(0); password.Height = 38;
            // Two columns place the remember checkbox beside a fixed 145 px login button.
            var options = new Grid { Margin = new Thickness(0, 14, 0, 10) };
            options.ColumnDefinitions.Add(new ColumnDefinition());
            options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            remember.Margin = new Thickness(0); remember.FontSize = 10; remember.VerticalAlignment = VerticalAlignment.Center;
            options.Children.Add(remember);
            loginButton.Margin = new Thickness(0); loginButton.Height = 38;
            Grid.SetColumn(loginButton, 1); options.Children.Add(loginButton);
            stack.Children.Add(options);
            forgotButton.Width = 128; forgotButton.Height = 28; forgotButton.MinHeight = 28;
            forgotButton.HorizontalAlignment = HorizontalAlignment.Center;
            forgotButton.Margin = new Thickness(0, 0, 0, 10);
            stack.Children.Add(forgotButton);
            error.Margin = new Thickness(0, 6, 0, 6);
            stack.Children.Add(error);
            googleButton.Margin = new Thickness(0, 0, 0, 14); googleButton.Height = 38;
            googleButton.Background = Brushes.White; googleButton.Foreground = Brushes.Black;
            googleButton.Style = (Style)FindResource("GoogleSignInButton");
            foreach (var buttonToStyle in new[] { loginButton, forgotButton, googleButton, registerButton })
                buttonToStyle.FontWeight = FontWeights.Bold;
            stack.Children.Add(googleButton);
            registerButton.Margin = new Thickness(0); registerButton.Height = 38;
            stack.Children.Add(registerButton);
            return dialog;
        }
        internal void ShowLogin() => BuildLogin().ShowDialog();
    }
}
