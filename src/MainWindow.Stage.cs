/*
 * Refreshes the channel stage from the active channel JSON and the global presentation settings:
 * header text, running ticker, occupant roster, stage and channel backgrounds, overlay
 * announcement and the featured speaker. RenderActive is the entry point. It derives each
 * occupant's talking state, then sorts, filters and flags the roster, and rebuilds the list only
 * when a signature string built from every visible row changes. Backgrounds come from
 * BackgroundChoice, and because video and image loads are asynchronous, the loaders re-check after
 * each await that their request is still the current one. Announcements are de-duplicated by a
 * content key that is remembered for at most 64 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds every stage element from Active and globalPresentation, where Active is null
        /// when no channel is joined. Most lookups use ?. and ??, so a null Active falls back to
        /// placeholder text, an empty roster and no backgrounds. It ends by restarting the ticker,
        /// re-evaluating the announcement and re-showing the current speaker, and that last step
        /// can clear the speaker if they are gone.
        /// </summary>
        private void RenderActive()
        {
            // Called before anything below reads Active's occupants.
            SupplementRealtimeRoster(Active);
            // The stage border is only ever made visible here, never hidden.
            if (Active != null) StageBorder.Visibility = Visibility.Visible;
            RenderPolicyIndicators();
            ChannelTitle.Text = " " + ((string)Active?["name"] ?? "Selamat datang");
            StageCode.Text = (string)Active?["channelCode"] ?? "";
            ConfigureStageHeading();
            // Falls back from topic to description and then to an empty string.
            TopicLabel.Text = (string)Active?["topic"] ?? (string)Active?["description"] ?? "";
            // The global running text overrides the channel's whenever it is non-empty. The result
            // is trimmed, so whitespace-only text collapses the ticker on the next line.
            Ticker.Text = (string.IsNullOrEmpty((string)globalPresentation?["runningText"])
                ? (string)Active?["runningText"] ?? ""
                : (string)globalPresentation["runningText"]).Trim();
            TickerCanvas.Visibility = string.IsNullOrWhiteSpace(Ticker.Text) ? Visibility.Collapsed : Visibility.Visible;
            // Writes wpfTalking onto the original occupant objects, not copies, so the directory
            // rows further down can read it.
            foreach (JObject u in (Active?["occupants"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string uid = (string)u["id"];
                // In audio_record rooms only the local user can be talking, and only while the
                // record phase says so. When voice is connected, the local user (unless the grant
                // is monitor-only) counts as talking if transmitting or wanting to transmit. Other
                // users come from remote transmit state. Disconnected gives null, meaning unknown.
                bool? displayTalking = (string)Active?["roomType"] == "audio_record" ? uid == (string)Api.User?["id"] && RecorderTalking(recordPhase)
                    : Voice.Connected && !((bool?)Voice.Grant?["monitor"] ?? false) && uid == (string)Api.User?["id"]
                        ? desiredTx || Voice.Transmitting : Voice.Connected ? Voice.RemoteTransmitting(uid) : (bool?)null;
                // An unknown state removes the flag rather than leaving a stale value behind.
                if (displayTalking != null) u["wpfTalking"] = displayTalking.Value; else u.Remove("wpfTalking");
            }
            // Occupants are deep-cloned so the overrides below never alter Active itself.
            // moveTalkingFirst counts as true unless it is explicitly false. The local user id is
            // passed only while joining outside monitor mode.
            List<UserRow> visible = rosterOrder.Sort((string)Active?["slug"],
                (Active?["occupants"] as JArray ?? new JArray()).OfType<JObject>().Select(u =>
                {
                    var display = (JObject)u.DeepClone();
                    JToken joined = Voice.ParticipantJoined((string)u["id"]);
                    // The voice-reported join time replaces joinedAt only outside private_room
                    // transport and only when it is numeric and later. For example, known 1000 and
                    // seen 1500 gives 1500, while seen 900 keeps 1000. An unparseable joinedAt is
                    // always replaced.
                    if ((string)Voice.Grant?["transportMode"] != "private_room" && double.TryParse((string)joined, out double seen)
                        && (!double.TryParse((string)display["joinedAt"], out double known) || seen > known))
                        display["joinedAt"] = joined;
                    // transmitting is overridden only when the talking state is known.
                    if (u["wpfTalking"] != null) display["transmitting"] = u["wpfTalking"];
                    return display;
                })
                 .Where(u => !ParticipantRules.Jingle(u))
                 .Where(u => !Features.BroadcastRoom(Active) || !((bool?)Active?["hideBroadcasters"] ?? false) || !((bool?)u["broadcaster"] ?? false)),
                (bool?)Active?["policy"]?["moveTalkingFirst"] != false,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, joining && !monitorMode ? (string)Api.User?["id"] : null, joining)
                .Select(u => new UserRow { Data = u, Avatar = Api.MediaUrl((string)u["avatarUrl"]) }).ToList();
            var privateRoom = Active?["privateRoom"] as JObject;
            var insidePrivate = (string)Voice.Grant?["transportMode"] == "private_room";
            // Member ids of the private room. The set is empty when no private room exists.
            var privateIds = new HashSet<string>((privateRoom?["memberIds"] as JArray ?? new JArray()).Select(x => (string)x));
            if ((bool?)privateRoom?["active"] ?? false)
            {
                // Admins never hide anyone. Other users hide the opposite side when the mode is
                // hidden, or when the mode is one_way and they are outside the room. So members
                // inside a one_way room still see everyone.
                bool hideOpposite = !((Api.User?["roles"] as JArray ?? new JArray()).Any(x => (string)x == "admin"))
                    && ((string)privateRoom["visibilityMode"] == "hidden" || ((string)privateRoom["visibilityMode"] == "one_way" && !insidePrivate));
                // When hiding, only users on the local user's own side remain. Either way, the
                // stable OrderBy puts the own side first and keeps the sort order within each
                // side.
                visible = visible.Where(u => !hideOpposite || privateIds.Contains(u.Id) == insidePrivate)
                    .OrderBy(u => privateIds.Contains(u.Id) == insidePrivate ? 0 : 1).ToList();
            }
            // Per-row flags consumed by the row templates, recomputed on every render.
            foreach (UserRow u in visible)
            {
                u.Data["wpfBroadcast"] = Features.BroadcastRoom(Active);
                u.Data["wpfActiveSlug"] = (string)Active?["slug"];
                features.ApplyAddress(u);
                u.Data["wpfSelf"] = u.Id == (string)Api.User?["id"];
                u.Data["wpfPrivate"] = ((bool?)privateRoom?["active"] ?? false) && privateIds.Contains(u.Id);
                // True for members whose side differs from the local user's side; for example, a
                // room member seen by someone outside it.
                u.Data["wpfOtherSide"] = ((bool?)privateRoom?["active"] ?? false) && privateIds.Contains(u.Id) != insidePrivate;
                u.Data["wpfRecord"] = (string)Active?["roomType"] == "audio_record";
                u.Data["wpfRecording"] = IsRecorder && u.Id == (string)Api.User?["id"] && RecorderTalking(recordPhase);
            }
            // While recording, the local user is moved to the top. OrderByDescending is stable, so
            // everyone else keeps their order.
            if (IsRecorder && recorder.Recording)
                visible = visible.OrderByDescending(u => u.Id == (string)Api.User?["id"]).ToList();
            ScheduleOrdering();
            // Only rows of the active channel get a talking value, taken from the wpfTalking
            // written above. People in other channels get null.
            foreach (ChannelRow row in channels)
                foreach (UserRow person in row.People)
                {
                    JObject occupant = row.Slug == (string)Active?["slug"] ? ((Active["occupants"] as JArray ?? new JArray()).OfType<JObject>()
                        .FirstOrDefault(p => (string)p["id"] == person.Id)) : null;
                    person.SetDirectoryTalking((bool?)occupant?["wpfTalking"]);
                }
            var current = UserList.Items.OfType<UserRow>().ToDictionary(row => row.Id);
            // Counters are refreshed in place on existing rows even when the list itself is not
            // replaced.
            foreach (UserRow next in visible) if (current.TryGetValue(next.Id, out UserRow existing)) existing.UpdateCountersFrom(next);
            // The key joins the slug with every displayed field of every row in order. Any visible
            // change, or a change in order, therefore rebuilds the roster. Opacity uses the
            // invariant culture so the key does not depend on the locale's decimal separator.
            string key = (string)Active?["slug"] + "|" + string.Join("|", visible.Select(u => string.Join(";", new[] { u.MetadataSignature, u.Id, u.Name, u.EventLabel, u.Detail,
                u.ProfileStatus, u.BusyCaption, u.Busy.ToString(), u.CitizenVisibility, u.Status, u.Avatar, u.Crown, u.Color, u.BadgeVisibility, u.RoleBadge,
                u.SelfVisibility, u.PrivateVisibility, u.RowOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture), u.Restrictions, u.Talking.ToString(), u.AutoTx.ToString(), u.AutoRx.ToString(),
                u.NameEffect.ToString(), (((int?)u.Data["vipAura"]) ?? 0).ToString() })));
            if (key != rosterKey)
            {
                rosterKey = key;
                ReplaceRoster(visible);
            }
            // The placeholder shows only for an empty roster, and its text depends on whether a
            // channel is active.
            RosterTitle.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RosterTitle.Text = Active != null ? "Menunggu warga channel…" : "Belum terhubung ke channel.";
            StageUserCount.Text = ChannelRow.DisplayCount(Active) + " USER";
            JObject stage = SelectedBackground("stageBackground");
            string stageImage = Api.MediaUrl((string)stage?["stageBackgroundUrl"]);
            JObject stageSettings = stage?["stageBackgroundSettings"] as JObject;
            // Without a stage background the border is transparent. With one, a dark fill sits
            // behind the image.
            StageBorder.Background = stage == null ? Brushes.Transparent
                : new SolidColorBrush(Color.FromRgb(17, 17, 17));
            // The image is hidden when there is no URL or when the settings explicitly disable it.
            // A missing enabled flag counts as enabled.
            StageImage.Visibility = stageImage == null || (bool?)stageSettings?["enabled"] == false ? Visibility.Collapsed : Visibility.Visible;
            if (stageImage != null) RenderImage(StageImage, stageImage);
            // contain maps to Uniform, stretch to Fill, and any other or missing mode to
            // UniformToFill.
            StageImage.Stretch = (string)stageSettings?["mode"] == "contain" ? Stretch.Uniform : (string)stageSettings?["mode"] == "stretch" ? Stretch.Fill : Stretch.UniformToFill;
            MediaImage.Configure(StageImage, stageSettings);
            // Opacity and dim are percentages: 40 becomes 0.4. Opacity defaults to 100 and dim to
            // 0.
            StageImage.Opacity = ((double?)stageSettings?["opacity"] ?? 100) / 100d;
            StageDim.Opacity = stage == null ? 0 : ((double?)stageSettings?["dim"] ?? 0) / 100d;
            // A stage video that starts playing later hides the image and overrides the fill and
            // the dim.
            SelectVideo(StageImage, stageVideoSurface, stage, "stageBackground");

            JObject channel = SelectedBackground("background");
            // With no channel background, the ContentFallback resource image fills the pane
            // instead of the dark colour.
            ContentPane.Background = channel == null ? new ImageBrush((ImageSource)FindResource("ContentFallback")) { Stretch = Stretch.UniformToFill }
                : new SolidColorBrush(Color.FromRgb(17, 17, 17));
            RenderBackground(ChannelBackground, (string)channel?["backgroundUrl"], channel?["backgroundSettings"] as JObject);
            SelectVideo(ChannelBackground, channelVideoSurface, channel, "background");
            AnimateTicker(); UpdateAnnouncement(); ShowSpeaker(speakerId, speakerName);
        }
        private JObject SelectedBackground(string prefix)
        {
            return BackgroundChoice.Image(Active, globalPresentation, prefix);
        }
        private JObject SelectedVideo(string prefix)
        {
            return BackgroundChoice.Video(Active, globalPresentation, prefix);
        }
        /// <summary>
        /// async void, so errors are caught here and reported through Status. The video choice is
        /// read from BackgroundChoice for prefix.
        /// </summary>
        private async void SelectVideo(Image image, VideoSurface surface, JObject source, string prefix)
        {
            source = SelectedVideo(prefix);
            surface.Configure(source?[prefix + "VideoSettings"] as JObject);
            string url = Api.MediaUrl((string)source?[prefix + "VideoUrl"]);
            // With no video the surface is cleared and the image state set by RenderActive stays.
            if (url == null) { surface.Clear(); return; }
            try
            {
                await surface.Show(url);
                // The selection is re-read after the await. If it changed meanwhile, a newer call
                // owns the surface, so this one stops.
                source = SelectedVideo(prefix);
                if (Api.MediaUrl((string)source?[prefix + "VideoUrl"]) != url) return;
                // The fallback image and the pane background are replaced only once the video is
                // actually displaying.
                if (surface.IsDisplaying)
                {
                    image.Visibility = Visibility.Collapsed;
                    if (prefix == "background")
                    {
                        ContentPane.Background = new SolidColorBrush(Color.FromRgb(17, 17, 17));
                        ChannelDim.Opacity = ((double?)source?[prefix + "VideoSettings"]?["dim"] ?? 0) / 100d;
                    }
                    else
                    {
                        StageBorder.Background = new SolidColorBrush(Color.FromRgb(17, 17, 17));
                        StageDim.Opacity = ((double?)source?[prefix + "VideoSettings"]?["dim"] ?? 0) / 100d;
                    }
                }
            }
            catch (Exception error) { Status("Video: " + error.Message); }
        }
        /// <summary>
        /// True only when overlayActive is set and now lies inside the optional window. A missing
        /// or unparseable time counts as an open bound. The start is inclusive and the end
        /// exclusive: with an end of 11:00, at exactly 11:00 the overlay is off.
        /// </summary>
        static bool OverlayActive(JObject data)
        {
            if (!((bool?)data?["overlayActive"] ?? false)) return false;
            DateTime now = DateTime.UtcNow;
            return !(DateTime.TryParse((string)data["overlayStartsAt"], out DateTime start) && now < start.ToUniversalTime())
                && !(DateTime.TryParse((string)data["overlayEndsAt"], out DateTime end) && now >= end.ToUniversalTime());
        }
        private void UpdateAnnouncement()
        {
            StageOverlay.Visibility = Visibility.Collapsed;
            // The round overlay must contain a deliberately set WPF notice.
            // Reusing Platform/channel property text would make every channel
            // label and description appear as a large marquee.
            announcementValue = OverlayActive(globalPresentation) ? globalPresentation : OverlayActive(Active) ? Active : null;
            // The replay button appears whenever an overlay is active, even one already seen.
            AnnouncementReplay.Visibility = announcementValue == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateStageNotificationLayout();
            // With no active overlay, any open announcement dialog is closed.
            if (announcementValue == null) { announcement?.Close(); announcement = null; return; }
            // The key covers the slug and every overlay field, so the same text in another
            // channel, or edited text or times, shows again.
            string key = (string)Active?["slug"] + "|" + string.Join("|", new[] { "overlayTitle", "overlayText", "overlayStartsAt", "overlayEndsAt", "overlayDurationSeconds" }
                .Select(k => (string)announcementValue[k]));
            if (seenAnnouncements.Contains(key)) return;
            seenAnnouncements.Add(key); announcementOrder.Enqueue(key);
            while (announcementOrder.Count > 64) seenAnnouncements.Remove(announcementOrder.Dequeue());
            ShowAnnouncement();
        }
        void Announcement_Click(object sender, RoutedEventArgs e) { ShowAnnouncement(); }
        /// <summary>
        /// The title and text are joined by a newline, and empty parts are dropped, so a text-only
        /// overlay has no blank first line.
        /// </summary>
        DialogWindow BuildAnnouncement()
        {
            DialogWindow dialog = Dialogs.Window(this, "PESAN OVERLAY", 560, 320);
            var message = MessageLinks.Render(string.Join("\n",
                new[] { (string)announcementValue?["overlayTitle"], (string)announcementValue?["overlayText"] }
                .Where(x => !string.IsNullOrEmpty(x))), OpenMessageLink);
            message.MaxWidth = double.PositiveInfinity;
            message.Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 132));
            message.FontSize = 16; message.LineHeight = 25.6;
            message.TextAlignment = TextAlignment.Center;
            message.HorizontalAlignment = HorizontalAlignment.Stretch;
            message.VerticalAlignment = VerticalAlignment.Center;
            var centered = new Grid { Margin = new Thickness(40, 20, 40, 20) };
            centered.Children.Add(message);
            dialog.Content = new ScrollViewer { Content = centered, VerticalContentAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; return dialog;
        }
        /// <summary>
        /// Does nothing while the window is closing. Any previous dialog is closed first, so at
        /// most one announcement is open.
        /// </summary>
        void ShowAnnouncement()
        {
            if (announcementValue == null || closing) return; announcement?.Close(); announcement = BuildAnnouncement();
            // Captured locally so the timer closes this dialog even if the announcement field is
            // replaced by a later call.
            var displayed = announcement;
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(Math.Max(3, Math.Min(60, (int?)announcementValue["overlayDurationSeconds"] ?? 10))) };
            timer.Tick += (s, e) => { timer.Stop(); displayed.Close(); };
            // Closing the dialog by hand stops the timer, so the tick never fires on a closed
            // dialog.
            displayed.Closed += (s, e) => timer.Stop();
            displayed.Show(); timer.Start();
        }
        /// <summary>
        /// Frozen so the one bitmap can be shared between controls.
        /// </summary>
        static BitmapImage CreateDefaultStageLogo()
        {
            var icon = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
            icon.Freeze();
            return icon;
        }
        private void ShowSpeaker(string id, string name)
        {
            // Looks in the channel occupants first, then among the voice stage transmitters.
            JObject participant = (Active?["occupants"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(p => (string)p["id"] == id)
                ?? Voice.StageTransmitters().FirstOrDefault(p => (string)p["id"] == id);
            // Jingle participants display the channel logo as their avatar.
            if (ParticipantRules.Jingle(participant)) participant["avatarUrl"] = Active?["logoUrl"]?.DeepClone();
            // The id is kept in two cases. One is the local user recording in an audio_record
            // room. The other is a user who has not departed and who is either a known participant
            // or on the voice stage of this same channel. Otherwise the stage falls back to the
            // idle view: channel name and logo.
            if (id != null && !(((string)Active?["roomType"] == "audio_record" && id == (string)Api.User?["id"] && RecorderTalking(recordPhase))
                || (!departedUsers.Contains(id) && (participant != null || (Voice.ChannelSlug == (string)Active?["slug"] && Voice.HasStageParticipant(id))))))
            { id = null; name = null; participant = null; }
            // Name fallback: given name, then participant display name, then channel name, then
            // the fixed default.
            speakerId = id; speakerName = name; SpeakerName.Text = name ?? (string)participant?["displayName"] ?? (string)Active?["name"] ?? "CYVITEC";
            SpeakerStatus.Visibility = Visibility.Collapsed;
            string avatar = Api.MediaUrl((string)(id == null ? Active?["logoUrl"] : participant?["avatarUrl"]));
            // The initial letter replaces the avatar only for a real speaker without an avatar.
            // The idle view with no logo shows the default logo instead.
            bool initialOnly = id != null && avatar == null;
            SpeakerInitialHost.Visibility = initialOnly ? Visibility.Visible : Visibility.Collapsed;
            SpeakerAvatar.Visibility = initialOnly ? Visibility.Collapsed : Visibility.Visible;
            // Takes two chars when the first is a high surrogate, so a character outside the BMP
            // is not split. "◈" is used when the name is empty.
            SpeakerInitial.Text = string.IsNullOrEmpty(SpeakerName.Text) ? "◈"
                : SpeakerName.Text.Substring(0, char.IsHighSurrogate(SpeakerName.Text[0]) && SpeakerName.Text.Length > 1 ? 2 : 1).ToUpperInvariant();
            if (avatar == null)
            {
                AnimatedImage.Stop(SpeakerAvatar);
                SpeakerAvatar.Tag = null;
                SpeakerAvatar.Source = DefaultStageLogo;
            }
            else RenderImage(SpeakerAvatar, avatar);
            // The idle view is 124×108, or 90×108 when the viewport is at most 620 wide. A speaker
            // is 88, or 64 on landing.
            SpeakerAvatar.Width = id == null ? (StageViewportWidth <= 620 ? 90 : 124) : (StageLanding ? 64 : 88);
            SpeakerAvatar.Height = id == null ? 108 : (StageLanding ? 64 : 88);
            SpeakerAvatarFrame.Width = SpeakerAvatar.Width;
            SpeakerAvatarFrame.Height = SpeakerAvatar.Height;
            // The size lives on the frame. The avatar is set to auto so it fills the frame.
            SpeakerAvatar.Width = double.NaN; SpeakerAvatar.Height = double.NaN;
            SpeakerAvatar.VerticalAlignment = VerticalAlignment.Top;
            // Only speakers get the circular clip, sized to the frame's centre and radii.
            SpeakerAvatar.Clip = id == null ? null : new EllipseGeometry(new Point(SpeakerAvatarFrame.Width / 2,
                SpeakerAvatarFrame.Height / 2), SpeakerAvatarFrame.Width / 2, SpeakerAvatarFrame.Height / 2);
            StageMenuButton.Visibility = Features.BroadcastRoom(Active) && (bool?)Active?["hideRosterLogo"] == true ? Visibility.Collapsed : Visibility.Visible;
            string menuLogo = Api.MediaUrl((string)Active?["logoUrl"]);
            // The menu image is rebuilt only when the logo URL changes or the content is no longer
            // an Image. The default logo shows until the load finishes.
            if (menuLogo != stageMenuLogo || !(StageMenuButton.Content is Image))
            {
                stageMenuLogo = menuLogo;
                var image = new Image { Width = 34, Height = 34, Stretch = Stretch.Uniform, Source = DefaultStageLogo };
                StageMenuButton.Content = image;
                if (menuLogo != null) RenderImage(image, menuLogo);
            }
            SpeakerCaption.Visibility = id == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateMultiStage(); PositionStageSpeaker();
        }
        /// <summary>
        /// Skips the work before layout, while the width is under 1. Because the key covers text,
        /// width and the animate flag, repeated renders do not restart the scroll.
        /// </summary>
        private void AnimateTicker()
        {
            double width = TickerCanvas.ActualWidth;
            if (width < 1) return;
            string key = Ticker.Text + "|" + width + "|" + PresentationPolicy.Animate;
            if (key == tickerKey) return; tickerKey = key;
            (Ticker.RenderTransform as TranslateTransform)?.BeginAnimation(TranslateTransform.XProperty, null);
            var translate = new TranslateTransform(); Ticker.RenderTransform = translate;
            if (string.IsNullOrEmpty(Ticker.Text) || !PresentationPolicy.Animate) return;
            Ticker.Measure(new Size(double.PositiveInfinity, 26));
            double loop = Ticker.DesiredSize.Width;
            // Scrolls from the right edge until the text is fully off the left. The duration is
            // 0.3 s per character, clamped to 12–90 s: 100 characters take 30 s and 20 take 12 s.
            translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(width, -loop,
                TimeSpan.FromSeconds(Math.Max(12, Math.Min(90, Ticker.Text.Length * 0.3)))) { RepeatBehavior = RepeatBehavior.Forever });
        }
        /// <summary>
        /// The same rules as the stage image, but the dim goes to ChannelDim and is 0 when there
        /// are no settings at all.
        /// </summary>
        private void RenderBackground(Image target, string value, JObject settings)
        {
            string url = Api.MediaUrl(value); target.Visibility = url == null || (bool?)settings?["enabled"] == false
                ? Visibility.Collapsed : Visibility.Visible;
            if (url != null) RenderImage(target, url);
            target.Stretch = (string)settings?["mode"] == "contain" ? Stretch.Uniform : (string)settings?["mode"] == "stretch" ? Stretch.Fill : Stretch.UniformToFill;
            target.Opacity = ((double?)settings?["opacity"] ?? 100) / 100d;
            ChannelDim.Opacity = settings == null ? 0 : ((double?)settings["dim"] ?? 0) / 100d;
            MediaImage.Configure(target, settings);
        }
        /// <summary>
        /// Fire-and-forget; load failures are handled inside RenderImageAsync.
        /// </summary>
        internal void RenderImage(Image target, string url) { _ = RenderImageAsync(target, url); }
        /// <summary>
        /// target.Tag holds the key of the request that currently owns the control. After each
        /// await, results are applied only if Tag still matches, so a newer request for the same
        /// control wins. If the same key is already set, nothing is reloaded.
        /// </summary>
        internal async Task RenderImageAsync(Image target, string url)
        {
            string key = Api.MediaCacheScope + "|" + url;
            if ((string)target.Tag == key) return;
            AnimatedImage.Stop(target); target.Tag = null; target.Source = null;
            // While imageRetry blocks the key, the control is left empty and Tag is cleared, so a
            // later call tries again.
            if (!imageRetry.Allowed(key, DateTime.UtcNow)) return;
            target.Tag = key;
            try
            {
                if (target is MediaImage)
                {
                    AnimatedImage.Stop(target);
                    byte[] bytes = await Api.LoadMedia(url, 8388608);
                    if ((string)target.Tag == key) AnimatedImage.Set(target, bytes);
                }
                else
                {
                    AnimatedImage.Stop(target);
                    // Non-media images show the static bitmap first and then layer optional
                    // animation bytes on top. SpeakerAvatar uses the avatar loader.
                    BitmapImage image = target == SpeakerAvatar ? await Api.LoadAvatar(url) : await Api.LoadImage(url);
                    if ((string)target.Tag == key)
                    {
                        target.Source = image;
                        byte[] bytes = await Api.LoadAvatarAnimation(Api.MediaUrl(url));
                        if ((string)target.Tag == key && bytes != null) AnimatedImage.Set(target, bytes);
                    }
                }
                imageRetry.Succeeded(key);
            }
            catch (Exception error) { imageRetry.Failed(key, error, DateTime.UtcNow); if ((string)target.Tag == key) { target.Tag = null; Status("Gambar: " + error.Message); } }
        }
    }
}
