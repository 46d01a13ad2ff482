using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

/// <summary>
/// Account sign-in and sign-out, header permissions, roster replacement with departure motion,
/// the event stream with its notification and poke fallbacks, and update announcements.
/// </summary>
public partial class MainWindow
{
    /// <summary>Ghosts of departed roster rows fade out here, laid over the roster.</summary>
    readonly Canvas RosterDepartures = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
    /// <summary>The "colek" greeting beside the new-message button on the stage.</summary>
    readonly Border PokeGreeting = new Border { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(0xE6, 0, 0, 0)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0xF3, 0xFF)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), Child = new TextBlock { Foreground = Brushes.White, FontSize = 11 } };
    int pokeGreetingRevision;
    bool pollingPokes, pokesPrimed;
    string rosterSlug;

    /// <summary>Raised with the kinds of data the event stream (or a missed-event check) marked stale.</summary>
    internal event Action<string[]> EventDataChanged;

    /// <summary>The event stream is connected and the server reports its sync state ready.</summary>
    bool EventSyncReady => pokeStream != null && !pokeStream.Unsupported && eventSync.Ready;

    void LoginFromOffline() { if (!loggingIn) ShowLogin(); }

    /// <summary>
    /// Signs out: transmission, the event stream, dialogs and the channel end first, then the
    /// server session (local tokens go even when that call fails) and the remembered offline
    /// account.
    /// </summary>
    async Task LogoutAccount()
    {
        StopTx(); CloseFeedback();
        StopEventStream(); eventSync.Reset();
        foreach (var window in Application.Current.Windows.OfType<DialogWindow>().Where(w => w.Owner == this).ToList()) window.Close();
        try { await Leave(true); }
        finally
        {
            // Api.Logout drops the tokens before a failed server call is rethrown, so the local
            // sign-out below runs either way.
            try { await Api.Logout(); }
            finally
            {
                Settings.OfflineAccount = null; Settings.OfflineServer = null; Settings.Save();
                ManualOffline = false; channels = new List<ChannelRow>(); notificationsUser = null;
                SetAccount(); UpdateControls(); Status("Anda sudah keluar dari akun.");
            }
        }
    }

    /// <summary>
    /// Global permissions (global_*) count for admins or when any listed channel grants them, as
    /// for poll_global; every other key is read from the active channel.
    /// </summary>
    internal bool Permission(string key) => key.StartsWith("global_", StringComparison.Ordinal)
        ? ((JArray)Api.User?["roles"] ?? new JArray()).Any(r => (string)r == "admin") || channels.Any(c => Features.Permission(c.Data, key)) : Features.Permission(Active, key);

    /// <summary>
    /// Rebuilds the connection of a scope ("channel:slug") after a mode change: the channel is
    /// joined again in the current mode, or left when monitor mode is on and it cannot be
    /// monitored.
    /// </summary>
    async void Rebuild(string scope) => await Run(async () =>
    {
        if (joining || restarting || !scope.StartsWith("channel:", StringComparison.Ordinal)) return;
        string slug = scope.Substring("channel:".Length);
        StopTx(); UpdateControls();
        var channel = channels.FirstOrDefault(c => c.Slug == slug)?.Data ?? ((string)Active?["slug"] == slug ? Active : null);
        if (channel == null) { Status(monitorMode ? "MODE PANTAU AKTIF · pilih CH untuk mendengarkan." : "Mode pantau dinonaktifkan."); return; }
        if (monitorMode && (bool?)channel["monitorAvailable"] != true)
        {
            await Leave(true);
            Status("MODE PANTAU AKTIF · pilih CH publik yang dapat dipantau.");
            return;
        }
        await Join(channel);
    });

    /// <summary>
    /// Shows a new roster, keeping the selected person selected by id. Rows that left the same
    /// channel fade out over the list unless lightweight mode is on.
    /// </summary>
    void ReplaceRoster(List<UserRow> rows)
    {
        if (RosterDepartures.Parent == null && UserList.Parent is Panel host) host.Children.Add(RosterDepartures);
        string slug = (string)Active?["slug"], selected = selectedRosterUser;
        var ids = new HashSet<string>(rows.Select(r => r.Id));
        if (slug != null && slug == rosterSlug && !PresentationPolicy.Lightweight && UserList.IsVisible)
            foreach (var gone in UserList.Items.OfType<UserRow>().Where(r => !ids.Contains(r.Id)).ToList()) AnimateDeparture(gone);
        rosterSlug = slug;
        UserList.ItemsSource = rows;
        UserList.SelectedItem = rows.FirstOrDefault(r => r.Id == selected);
        selectedRosterUser = selected;
    }

    void AnimateDeparture(UserRow row)
    {
        if (UserList.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement item || item.ActualWidth < 1 || item.ActualHeight < 1) return;
        var picture = new RenderTargetBitmap((int)Math.Ceiling(item.ActualWidth), (int)Math.Ceiling(item.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        picture.Render(item);
        var at = item.TranslatePoint(new Point(0, 0), RosterDepartures);
        var slide = new TranslateTransform();
        var ghost = new Image { Source = picture, Width = item.ActualWidth, Height = item.ActualHeight, RenderTransform = slide };
        Canvas.SetLeft(ghost, at.X); Canvas.SetTop(ghost, at.Y);
        RosterDepartures.Children.Add(ghost);
        // A newer motion revision has already cleared the canvas, so only a current ghost removes
        // itself.
        int revision = rosterMotionRevision;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600));
        fade.Completed += (s, e) => { if (revision == rosterMotionRevision) RosterDepartures.Children.Remove(ghost); };
        slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, 40, TimeSpan.FromMilliseconds(600)));
        ghost.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>The first scroll viewer in the visual tree below root (root included), or null.</summary>
    static ScrollViewer FindRosterScroll(DependencyObject root) => root == null ? null : Visuals(root).OfType<ScrollViewer>().FirstOrDefault();

    /// <summary>
    /// Reactions belong to the signed-in account in the active channel, with voice connected to
    /// that channel, and to the scope the reaction cursors were reset for.
    /// </summary>
    bool IsCurrentReactionScope() =>
        !ManualOffline && Api.User != null && Active != null && reactionUser == (string)Api.User["id"] && reactionSlug == (string)Active["slug"]
        && Voice.Connected && Voice.ChannelSlug == (string)Active["slug"];

    void InitializeNotifications()
    {
        if (MessageNotification.Parent is Panel bar) bar.Children.Insert(bar.Children.IndexOf(MessageNotification), PokeGreeting);
        PokeGreeting.MouseLeftButtonUp += (_, _) => PokeGreeting.Visibility = Visibility.Collapsed;
        // A missed stream event may have been any kind, so every kind is refreshed.
        eventSync.Missed += kinds => Dispatcher.BeginInvoke(new Action(() => { eventSync.Invalidate(kinds); ApplyEventKinds(kinds); }));
        notificationsTimer.Tick += async (_, _) => await PollNotifications();
        pokeTimer.Tick += async (_, _) => await PollPokes();
        Loaded += (_, _) => { notificationsTimer.Start(); pokeTimer.Start(); };
    }

    /// <summary>
    /// Starts over for the account now signed in (none while offline): the old stream is
    /// dropped, and a change of account also forgets sync state and seen pokes. Callbacks of an
    /// older stream are ignored through notificationsGeneration.
    /// </summary>
    internal void ResetNotifications()
    {
        string user = ManualOffline || closing ? null : (string)Api.User?["id"];
        if (user != notificationsUser) { eventSync.Reset(); seenPokes.Clear(); pokeOrder.Clear(); pokeAfter = "0"; pokesPrimed = false; }
        StopEventStream();
        notificationsUser = user; notificationFailures = 0; previousNotificationUnread = null;
        nextInbox = nextNotificationAttempt = DateTime.MinValue;
        if (user == null) return;
        int generation = notificationsGeneration;
        void OnUi(Action action) => Dispatcher.BeginInvoke(new Action(() => { if (generation == notificationsGeneration && !closing) action(); }));
        pokeStream = new PokeStream(Api,
            poke => OnUi(() => ReceivePoke(poke)),
            online => OnUi(() => { pokeOnline.Clear(); pokeOnline.UnionWith(online); }),
            ready => OnUi(() => { if (eventSync.SetReady(ready)) ApplyEventKinds(EventSyncState.Kinds); }),
            hint => OnUi(() => ApplyHint(hint)));
        pokeStream.Start();
    }

    /// <summary>
    /// Drops the event stream and its online set, and hides the message and poke notices; callbacks
    /// of the dropped stream are ignored through notificationsGeneration.
    /// </summary>
    void StopEventStream()
    {
        notificationsGeneration++; pokeStream?.Dispose(); pokeStream = null; pokeOnline.Clear();
        MessageNotification.Visibility = PokeGreeting.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// An invalidate or poll_hint event names the stale kinds ("kinds", or a single "kind"); a
    /// gap in its eventSequence refreshes everything instead.
    /// </summary>
    void ApplyHint(JObject hint)
    {
        if (eventSync.ObserveSequence(hint["eventSequence"]?.Type == JTokenType.Integer ? (long)hint["eventSequence"] : null)) return;
        var named = hint["kinds"] is JArray list ? list.Select(k => (string)k) : new[] { (string)hint["kind"] };
        var kinds = named.Where(k => Array.IndexOf(EventSyncState.Kinds, k) >= 0).Distinct().ToArray();
        if (kinds.Length == 0) return;
        eventSync.Invalidate(kinds); ApplyEventKinds(kinds);
    }

    /// <summary>
    /// Reads the private-message inbox (GET /v1/messages) when it is due: the badge shows while
    /// anything is unread, and a rise in the unread count plays the message cue. Reads repeat
    /// every 15 s, or 60 s while the event stream is ready; failures back off up to 60 s.
    /// </summary>
    internal async Task PollNotifications()
    {
        if (closing) return;
        if ((ManualOffline ? null : (string)Api.User?["id"]) != notificationsUser) ResetNotifications();
        if (notificationsUser == null || pollingNotifications || DateTime.UtcNow < nextInbox || DateTime.UtcNow < nextNotificationAttempt) return;
        pollingNotifications = true; int generation = notificationsGeneration;
        try
        {
            var inbox = await Api.Call("/v1/messages");
            if (generation != notificationsGeneration || closing) return;
            // The unread count of each conversation, as the PESAN screen reads it.
            int unread = ((inbox["conversations"] as JArray) ?? new JArray()).OfType<JObject>().Sum(c => (int?)c["unread"] ?? 0);
            if (previousNotificationUnread is int before && unread > before) { PlayCue("pm-received", "message"); Status("Pesan pribadi baru."); }
            previousNotificationUnread = unread;
            MessageNotification.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            notificationFailures = 0;
            nextInbox = DateTime.UtcNow.AddSeconds(EventSyncReady ? 60 : 15);
        }
        catch (ApiRateLimitException limit) { if (generation == notificationsGeneration) nextNotificationAttempt = limit.RetryAt; }
        catch
        {
            if (generation != notificationsGeneration) return;
            notificationFailures = Math.Min(5, notificationFailures + 1);
            nextNotificationAttempt = DateTime.UtcNow.AddSeconds(Math.Min(60, 2 << notificationFailures));
        }
        finally { pollingNotifications = false; }
    }

    /// <summary>
    /// Without a ready event stream, pokes are read from GET /v1/pokes/events?after=cursor. The
    /// first read of an account only moves the cursor, so old pokes are not greeted again.
    /// </summary>
    async Task PollPokes()
    {
        if (closing || ManualOffline || notificationsUser == null || EventSyncReady || pollingPokes) return;
        pollingPokes = true; int generation = notificationsGeneration; bool initial = !pokesPrimed;
        try
        {
            var list = await Api.Call("/v1/pokes/events?after=" + Uri.EscapeDataString(pokeAfter));
            if (generation != notificationsGeneration) return;
            pokeTimer.Interval = TimeSpan.FromSeconds(10); pokesPrimed = true;
            foreach (JObject poke in ((JArray)list["events"] ?? new JArray()).OfType<JObject>())
            {
                pokeAfter = (string)poke["id"] ?? pokeAfter;
                if (initial) RememberPoke((string)poke["id"]); else ReceivePoke(poke);
            }
        }
        // The event stream is the main path for pokes: a failed fallback read is not reported and
        // waits a minute before the next try.
        catch { pokeTimer.Interval = TimeSpan.FromSeconds(60); }
        finally { pollingPokes = false; }
    }

    /// <summary>Records a poke id; false when it was seen already. The last 200 ids are kept.</summary>
    bool RememberPoke(string id)
    {
        if (id == null || !seenPokes.Add(id)) return false;
        pokeOrder.Enqueue(id);
        while (pokeOrder.Count > 200) seenPokes.Remove(pokeOrder.Dequeue());
        return true;
    }

    /// <summary>Greets a poke from someone else once, with the personal-message cue, for 8 s.</summary>
    async void ReceivePoke(JObject poke)
    {
        if (!RememberPoke((string)poke["id"]) || (string)poke["senderId"] == (string)Api.User?["id"]) return;
        string text = "👋 " + ((string)poke["senderName"] ?? "Seseorang") + " mencolek Anda";
        ((TextBlock)PokeGreeting.Child).Text = text;
        PokeGreeting.Visibility = Visibility.Visible;
        PlayCue("personal-message", "message"); Status(text);
        int revision = ++pokeGreetingRevision;
        await Task.Delay(8000);
        if (revision == pokeGreetingRevision) PokeGreeting.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Announces a newer WPF release for the current server once (again on a manual check), and
    /// not over another open dialog unless asked for. Installing downloads the release and runs
    /// it only when its SHA-256 matches the one the server published.
    /// </summary>
    void ShowPendingUpdate(bool manual)
    {
        var release = pendingUpdate;
        if (release == null || closing || pendingUpdateServer != Api.BaseUrl) return;
        string version = (string)release["versionName"];
        if (!manual && (announcedUpdate == version || OwnedWindows.OfType<Window>().Any(w => w.IsVisible))) return;
        announcedUpdate = version;
        var dialog = Dialogs.Window(this, "PEMBARUAN TERSEDIA", 420, 260);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "Cyvitec Windows versi " + version + " tersedia (terpasang " + typeof(App).Assembly.GetName().Version + ").",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Salmon };
        Dialogs.Action(panel, "UNDUH DAN PASANG", async () => { await InstallUpdate(release); dialog.Close(); }, error);
        Dialogs.Action(panel, "NANTI", () => { dialog.Close(); return Task.CompletedTask; });
        panel.Children.Add(error);
        dialog.Content = panel;
        dialog.Show();
    }

    async Task InstallUpdate(JObject release)
    {
        var url = new Uri((string)release["downloadUrl"]);
        Status("Mengunduh pembaruan…");
        byte[] bytes;
        using (var http = new HttpClient()) bytes = await http.GetByteArrayAsync(url);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), (string)release["sha256"], StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Berkas pembaruan tidak cocok dengan SHA-256 rilis.");
        string extension = Path.GetExtension(url.AbsolutePath);
        string file = Path.Combine(Path.GetTempPath(), "Cyvitec-" + (string)release["versionName"] + (string.IsNullOrEmpty(extension) ? ".exe" : extension));
        await File.WriteAllBytesAsync(file, bytes);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })?.Dispose();
        Status("Pemasang pembaruan dibuka.");
    }
}
