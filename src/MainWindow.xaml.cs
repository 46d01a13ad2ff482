/*
 * Rebuilds the channel directory from a server snapshot and shows it in the channel list.
 * RefreshSnapshot fetches the snapshot and drops it if the session, channel revision or active
 * slug changed during the fetch. It then handles a changed voice server, a displaced connection,
 * lost monitor rights or a server redirect, and fetches the global presentation when it is due.
 * After that it brings the active channel's permissions, codec settings and private-room state
 * into line with the voice grant. RenderChannels turns the channels into display rows, sorting
 * occupants with a per-slug UserOrder kept in directoryOrders, and ScheduleOrdering arms
 * orderingTimer for the earliest re-sort any order asks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns at once when no user is signed in, a refresh is already running or the directory
        /// is paused, so overlapping calls are dropped rather than queued.
        /// </summary>
        async Task RefreshSnapshot()
        {
            if (Api.User == null || refreshing || directoryPaused) return;
            SetAccount();
            // Set before the first await, so a second call that arrives while this one is
            // suspended sees the flag and returns.
            refreshing = true;
            eventSync.Begin("directory", "directory", "connection");
            try
            {
                // Captured before the fetch so that Stale can compare them with the values current
                // after each await.
                int requestedSession = Api.SessionVersion, requestedChannel = channelRevision;
                string requestedSlug = Active?["slug"]?.ToString();
                // The session, channel revision and active slug may all change during an await;
                // if any differs, this snapshot describes a stale state and applying it would
                // overwrite newer data.
                bool Stale() => closing || requestedSession != Api.SessionVersion || requestedChannel != channelRevision
                    || requestedSlug != Active?["slug"]?.ToString();
                // DirectoryFetch, when assigned, replaces Api.Call for the same URL. connected is
                // true only when voice is connected, no join is in progress, a slug is active and
                // the grant is not a monitor grant. For example, a monitor grant on slug lobby
                // sends connected=false&currentChannel=lobby, and a null slug sends an empty
                // currentChannel.
                var snapshot = await (DirectoryFetch == null
                    ? Api.Call("/v1/channels?connected=" + ((Voice.Connected && !joining
                            && !string.IsNullOrEmpty(requestedSlug) && Voice.Grant?["monitor"]?.Value<bool>() != true)
                            ? "true" : "false")
                        + "&currentChannel=" + Uri.EscapeDataString(requestedSlug ?? ""))
                    : DirectoryFetch("/v1/channels?connected=" + ((Voice.Connected && !joining
                            && !string.IsNullOrEmpty(requestedSlug) && Voice.Grant?["monitor"]?.Value<bool>() != true)
                            ? "true" : "false")
                        + "&currentChannel=" + Uri.EscapeDataString(requestedSlug ?? "")));
                if (Stale()) return;
                // For a connected session that is not displaced, a voice server URL in the
                // snapshot that differs from the grant's URL stops transmitting and starts a route
                // change instead of applying the snapshot.
                if (snapshot["connectionDisplaced"]?.Value<bool>() != true && Active != null && Voice.Connected
                    && !string.IsNullOrEmpty(snapshot["livekitUrl"]?.ToString())
                    && !string.IsNullOrEmpty(Voice.Grant?["url"]?.ToString())
                    && snapshot["livekitUrl"].ToString() != Voice.Grant["url"].ToString())
                {
                    StopTx(); Status("Server suara diganti · menyambung ulang…"); BeginVoiceRouteChange(); return;
                }
                // Displacement is acted on only with an active channel and a grant that is not a
                // monitor grant. A monitor session ignores it and continues.
                if (snapshot["connectionDisplaced"]?.Value<bool>() == true && Active != null && Voice.Grant?["monitor"]?.Value<bool>() != true)
                {
                    await HandleSessionDisplaced(); return;
                }
                // Landing rooms come first. OrderBy is stable, so the server order is kept within
                // each group, and a missing channels array gives an empty list.
                channels = ((JArray)snapshot["channels"] ?? new JArray()).OfType<JObject>()
                    .OrderBy(c => c["isLandingRoom"]?.Value<bool>() == true ? 0 : 1).Select(c => new ChannelRow { Data = c }).ToList();
                // Monitor mode needs the admin role or the monitor_channel permission on at least
                // one listed channel. Otherwise it is switched off and the channel is left.
                if (monitorMode && !((JArray)Api.User?["roles"] ?? new JArray()).Any(r => r.ToString() == "admin")
                    && !channels.Any(c => Features.Permission(c.Data, "monitor_channel")))
                {
                    monitorMode = false; await Leave(true); Status("Tidak memiliki izin mode pantau."); return;
                }
                // A redirect is followed only outside monitor grants, and only to a listed channel
                // whose canJoin is true.
                if (Voice.Grant?["monitor"]?.Value<bool>() != true
                    && snapshot["channelRedirect"] is JObject redirect
                    && redirect["channelSlug"] != null)
                {
                    var destinationSlug = redirect["channelSlug"].ToString();
                    var destination = channels.FirstOrDefault(c => c.Slug == destinationSlug
                        && c.Data["canJoin"]?.Value<bool>() == true);
                    // Joins when the destination is not the active channel, or when it is but
                    // voice is disconnected. A redirect to the channel already joined and
                    // connected falls through to the normal refresh.
                    if (destination != null && (Active?["slug"]?.ToString() != destinationSlug || !Voice.Connected))
                    {
                        StopTx();
                        await Join(destination.Data);
                        Status("Dialihkan ke " + destination.Data["name"]); return;
                    }
                }
                // The global presentation is fetched on first use or when eventSync says it is
                // due. Its result is dropped if the presentation or channel revision moved or the
                // directory paused during the call, and a failure does not abort the directory
                // refresh. A session, channel or slug change during the call drops the snapshot.
                if (globalPresentationAt == DateTime.MinValue || eventSync.Due("presentation", 15000, 30000, "presentation"))
                {
                    try
                    {
                        eventSync.Begin("presentation", "presentation");
                        int revision = presentationRevision;
                        var value = (JObject)(await Api.Call("/v1/presentation/global"))["presentation"];
                        if (revision == presentationRevision && requestedChannel == channelRevision && !directoryPaused)
                        {
                            globalPresentation = value; globalPresentationAt = DateTime.UtcNow; eventSync.Complete("presentation");
                        }
                    }
                    catch { eventSync.Failed("presentation"); }
                    if (Stale()) return;
                }
                // The active channel's fresh data is passed to FilterDepartures with true before
                // rendering. RenderChannels later passes false.
                var revised = channels.FirstOrDefault(c => c.Slug == Active?["slug"]?.ToString());
                if (revised != null) FilterDepartures(revised.Data, true);
                RenderChannels();
                if (Active != null)
                {
                    var refreshed = channels.FirstOrDefault(c => c.Slug == Active["slug"].ToString());
                    // Leaves when the active channel has disappeared from the list or has lost
                    // canJoin.
                    if (refreshed == null || refreshed.Data["canJoin"]?.Value<bool>() != true)
                    {
                        await Leave(true); return;
                    }
                    // Active is replaced with the fresh object, so the checks below read the new
                    // permissions.
                    Active = refreshed.Data;
                    // A monitor grant is dropped when the channel no longer offers monitoring, its
                    // private room has become active, or its roomType is private or audio_record.
                    if (Voice.Grant?["monitor"]?.Value<bool>() == true
                        && (Active["monitorAvailable"]?.Value<bool>() != true
                            || (Active["privateRoom"] as JObject)?["active"]?.Value<bool>() == true
                            || new[] { "private", "audio_record" }.Contains((string)Active["roomType"])))
                    {
                        await Leave(true); Status("Izin pemantauan dicabut."); return;
                    }
                    // Publishing is allowed only for grants that are not monitor grants on
                    // channels with canPublish. Subscribing follows canSubscribe.
                    if (Voice.Grant != null)
                        Voice.ApplyPermissions(Voice.Grant["monitor"]?.Value<bool>() != true && Active["canPublish"]?.Value<bool>() == true,
                            Active["canSubscribe"]?.Value<bool>() == true);
                    if (Voice.Grant != null)
                    {
                        // Codec fields present on the channel are deep-cloned into the grant.
                        // Fields the channel lacks keep their earlier grant value.
                        foreach (var codecField in new[] { "audioBitrateKbps", "audioStereo", "audioDtx", "audioRed", "audioRecordMaxSeconds", "audioRecordAndroidMaxSeconds" })
                            if (Active[codecField] != null) Voice.Grant[codecField] = Active[codecField].DeepClone();
                        // Broadcast rooms never enforce no-interrupt. Other rooms take
                        // noInterruptEnforced, and a missing value counts as false.
                        Voice.Grant["noInterrupt"] = Features.BroadcastRoom(Active) ? false : Active["noInterruptEnforced"]?.Value<bool>() == true;
                        // For example, audioStereo true with audioBitrateKbps 64 shows STEREO · 64
                        // kbps, while missing fields show MONO · 32 kbps.
                        CodecLabel.Text = (Voice.Grant["audioStereo"]?.Value<bool>() == true ? "STEREO" : "MONO")
                            + " · " + (Voice.Grant["audioBitrateKbps"]?.Value<int>() ?? 32) + " kbps";
                    }
                    var privateState = Active["privateRoom"] as JObject;
                    // The user counts as inside an active private room when they are in it or hold
                    // a forced invitation.
                    bool privateSelf = privateState?["active"]?.Value<bool>() == true &&
                        (privateState["selfInPrivate"]?.Value<bool>() == true ||
                         (privateState["selfInvited"]?.Value<bool>() == true && (string)privateState["selfInviteMode"] == "force"));
                    bool privateGrant = (string)Voice.Grant?["transportMode"] == "private_room";
                    // Rejoins when the private state and the grant's transport mode disagree, or
                    // when both are private but the generations differ. For example, a privateRoom
                    // generation of 3 against a grant privateGeneration of 2 rejoins, and so does
                    // a missing generation on either side against a present one.
                    if (Voice.Grant != null && Voice.Grant["monitor"]?.Value<bool>() != true && privateState != null
                        && (privateSelf != privateGrant ||
                            (privateSelf && (int?)privateState["generation"] != (int?)Voice.Grant["privateGeneration"])))
                    {
                        await Join(Active, null, true);
                    }
                    RenderActive(); features.UpdateInvitations(); await SyncBroadcast();
                    // Stops a transmission the user still wants when the refreshed permissions no
                    // longer allow it.
                    if (desiredTx && !CanTx()) StopTx();
                }
                features.UpdateOpenProfiles();
                UpdateControls();
                eventSync.Complete("directory");
            }
            catch
            {
                // The failure is recorded for eventSync and the exception is rethrown to the
                // caller.
                eventSync.Failed("directory");
                throw;
            }
            finally { refreshing = false; }
        }
        /// <summary>
        /// Reads channels, so it reflects the last applied snapshot. Admins, or users with
        /// create_channel on any listed channel, qualify.
        /// </summary>
        internal bool CanCreateChannel => Api.User != null &&
            (((JArray)Api.User["roles"] ?? new JArray()).Any(r => r.ToString() == "admin") ||
             channels.Any(c => Features.Permission(c.Data, "create_channel")));
        bool CanManageDirectory => CanCreateChannel ||
            (Api.User != null && channels.Any(c => Features.Permission(c.Data, "manage_channel") ||
                                                    c.Data["canManage"]?.Value<bool>() == true));
        void UpdateDirectoryActions()
        {
            ExpandButton.Visibility = CanManageDirectory ? Visibility.Visible : Visibility.Collapsed;
            CreateChannelButton.Visibility = CanCreateChannel ? Visibility.Visible : Visibility.Collapsed;
            // Expanded view is forced off for users who cannot manage the directory, so the
            // setting cannot stay on after those rights are gone.
            if (!CanManageDirectory) Settings.ExpandChannels = false;
            ExpandButton.Content = Settings.ExpandChannels ? "CIUTKAN" : "LUASKAN";
        }
        void RenderChannels()
        {
            UpdateDirectoryActions();
            // A paused directory shows an empty list, after the action buttons have been updated.
            if (directoryPaused) { ChannelList.ItemsSource = null; return; }
            double nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var slugs = new HashSet<string>(channels.Select(c => c.Slug));
            // Removes orders for slugs that are no longer listed. ToList is needed because the
            // dictionary is changed while its keys are enumerated.
            foreach (var key in directoryOrders.Keys.Where(k => !slugs.Contains(k)).ToList())
                directoryOrders.Remove(key);
            foreach (var channel in channels)
            {
                SupplementRealtimeRoster(channel.Data);
                if (channel.Slug == Active?["slug"]?.ToString()) FilterDepartures(channel.Data, false);
                if (!directoryOrders.TryGetValue(channel.Slug, out var order))
                    directoryOrders[channel.Slug] = order = new UserOrder();
                // Occupants are deep-cloned so joinedAt can be filled in without changing the
                // channel data. In the active channel, a missing, empty or "0" joinedAt takes the
                // voice participant's join time, or 0. Broadcasters are hidden in broadcast rooms
                // with hideBroadcasters, unless the viewer is an admin or has
                // manage_policy_hide_broadcasters. Every channel is sorted against the same nowMs.
                channel.People = order.Sort(channel.Slug,
                    ((JArray)channel.Data["occupants"] ?? new JArray()).OfType<JObject>()
                        .Select(u => { var c = (JObject)u.DeepClone();
                            if (channel.Slug == Active?["slug"]?.ToString() &&
                                (c["joinedAt"] == null || string.IsNullOrEmpty((string)c["joinedAt"]) || (string)c["joinedAt"] == "0"))
                                c["joinedAt"] = Voice.ParticipantJoined((string)u["id"]) ?? new JValue(0L);
                            return c; })
                        .Where(u => !(Features.BroadcastRoom(channel.Data) && channel.Data["hideBroadcasters"]?.Value<bool>() == true &&
                            u["broadcaster"]?.Value<bool>() == true &&
                            !((JArray)Api.User?["roles"] ?? new JArray()).Values<string>().Contains("admin") &&
                            !Features.Permission(channel.Data, "manage_policy_hide_broadcasters"))),
                    nowMs: nowMs).Select(u => new UserRow { Data = u }).ToList();
            }
            // Runs after every order has sorted, so it sees each order's updated next delay.
            ScheduleOrdering();
            foreach (var active in channels.Where(c => c.Slug == Active?["slug"]?.ToString()))
                FilterDepartures(active.Data, false);
            foreach (var c in channels) c.Data["wpfActive"] = c.Slug == Active?["slug"]?.ToString();
            // Scroll offset and selection are read before ItemsSource is replaced, because
            // replacing it resets both. UpdateLayout lays out the new items so the saved offset
            // can be restored.
            var scroll = FindRosterScroll(ChannelList)?.VerticalOffset ?? 0;
            // Falls back to selectedChannel's slug when nothing in the list is selected.
            string selected = (ChannelList.SelectedItem as ChannelRow)?.Slug ?? selectedChannel?["slug"]?.ToString();
            foreach (var c in channels) c.Data["wpfExpanded"] = Settings.ExpandChannels;
            // Matches the search text case-insensitively anywhere in the label and slug, and an
            // empty search shows every channel. A selected channel that is filtered out ends up
            // unselected.
            var visibleChannels = channels.Where(c => (c.Label + " " + c.Slug)
                .IndexOf(ChannelSearch.Text ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ChannelList.ItemsSource = visibleChannels;
            ChannelList.SelectedItem = visibleChannels.FirstOrDefault(c => c.Slug == selected);
            ChannelList.UpdateLayout();
            FindRosterScroll(ChannelList)?.ScrollToVerticalOffset(scroll);
        }
        void ScheduleOrdering()
        {
            // Collects every pending delay, including the roster's own. For example, 1200, null
            // and 800 give an 800 ms interval. The timer is stopped first, so it stays stopped
            // when no delay is pending or the window is closing.
            var delays = directoryOrders.Values.Select(o => o.NextRefreshDelay).Concat(new[] { rosterOrder.NextRefreshDelay })
                .Where(d => d.HasValue).Select(d => d.Value).ToList();
            orderingTimer.Stop();
            if (delays.Count > 0 && !closing)
            {
                orderingTimer.Interval = TimeSpan.FromMilliseconds(delays.Min());
                orderingTimer.Start();
            }
        }
    }
}
