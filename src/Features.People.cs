using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvitec.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The people screens: profile cards (UserProfile, SpeakerCard) kept current by UpdateOpenProfiles,
// the roster's person menu, ONLINE USERS and the private room invitation.
sealed partial class Features
{
    /// <summary>An open profile card: its window, the person's id and how it redraws itself.</summary>
    sealed class PersonCard { internal DialogWindow Window; internal string Id; internal Action<JObject> Render; }
    readonly List<PersonCard> personCards = new List<PersonCard>();
    DialogWindow invitation;
    string invitationKey;

    /// <summary>Channel permissions that let someone act on the people of a channel.</summary>
    static readonly string[] PeopleModeration = { "block_tx", "block_rx", "kick_channel", "move_user", "pull_user", "manage_citizens", "manage_privileges", "manage_temporary_operator", "manage_permanent_operator", "manage_channel_moderator", "manage_host" };

    /// <summary>
    /// The newest known data of a person: the active channel's occupant, else any channel's; for
    /// the signed-in account its own newer account data goes over the occupant's.
    /// </summary>
    JObject LatestPerson(string id)
    {
        var found = ((window.Active?["occupants"] as JArray) ?? new JArray()).OfType<JObject>()
            .Concat(window.ChannelSnapshot.SelectMany(c => ((c["occupants"] as JArray) ?? new JArray()).OfType<JObject>()))
            .FirstOrDefault(p => (string)p["id"] == id);
        if (id != (string)window.Api.User?["id"] || window.Api.User == null) return found;
        if (found == null) return window.Api.User;
        var merged = (JObject)found.DeepClone();
        merged.Merge(window.Api.User, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union });
        return merged;
    }

    /// <summary>Double-click on a person in the roster or the directory: the profile card.</summary>
    internal void UserProfile(UserRow row) => PersonCardWindow(row, "PROFIL WARGA", false);

    /// <summary>A click on the stage speaker: the same card, compact, titled for the stage.</summary>
    internal void SpeakerCard(UserRow row) => PersonCardWindow(row, "PEMBICARA", true);

    void PersonCardWindow(UserRow row, string title, bool compact)
    {
        if (row?.Data == null) return;
        // One card per person: a second click brings the open one forward.
        var open = personCards.FirstOrDefault(c => c.Id == row.Id && !c.Window.IsClosed && c.Window.Title == title);
        if (open != null) { open.Window.Activate(); return; }
        var dialog = Popup(title, 400, compact ? 460 : 640, out var panel);
        dialog.CaptureFileName = title + " " + row.Id;
        var body = new StackPanel();
        panel.Children.Add(body);
        var card = new PersonCard { Window = dialog, Id = row.Id };
        card.Render = data => PersonCardBody(body, new UserRow { Data = data }, compact);
        card.Render(row.Data);
        bool self = row.Id == (string)window.Api.User?["id"];
        bool automatic = ParticipantRules.Automated(row.Data);
        if (self) Dialogs.Action(panel, "EDIT PROFIL", () => { dialog.Close(); Profile(); return Task.CompletedTask; });
        else if (!automatic && window.Api.User != null) Dialogs.Action(panel, "KIRIM PESAN", async () => { await ContactFromRoster(row); dialog.Close(); });
        if (!automatic) Dialogs.Action(panel, "SUMBER ALAMAT", () => { AddressSource(row); return Task.CompletedTask; });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Closed += (s, e) => personCards.Remove(card);
        personCards.Add(card);
        dialog.Show();
    }

    /// <summary>
    /// The card's content; only what the server lets others see (UserRow's metadata rules) is
    /// shown.
    /// </summary>
    void PersonCardBody(StackPanel body, UserRow person, bool compact)
    {
        body.Children.Clear();
        var data = person.Data;
        var avatar = new AvatarView { Width = compact ? 72 : 96, Height = compact ? 72 : 96, HorizontalAlignment = HorizontalAlignment.Center, PhotoUrl = (string)data["avatarUrl"], Initials = person.Initial, IsBusy = person.Busy, IsTalking = person.Talking, Margin = new Thickness(0, 4, 0, 4) };
        body.Children.Add(avatar);
        var name = Line(body, person.Name, 20, (Brush)new BrushConverter().ConvertFromString(person.Color));
        name.HorizontalAlignment = HorizontalAlignment.Center; name.FontWeight = FontWeights.Bold; name.Effect = person.Aura;
        VipEffects.SetNameEffect(name, person.NameEffect);
        if (ParticipantRules.Jingle(data)) { Line(body, "Jingle / siaran otomatis CH", 12, Brushes.LightGray).HorizontalAlignment = HorizontalAlignment.Center; return; }
        var badges = new List<string>();
        if (person.BadgeVisibility == "Visible") badges.Add("♛ MEMBER VIP");
        if (person.RoleBadge.Length > 0) badges.Add(person.RoleBadge);
        if (person.HostVisibility == "Visible") badges.Add("HOST");
        if (person.CitizenVisibility == "Visible") badges.Add("🏠 WARGA");
        if (person.PcVisibility == "Visible") badges.Add("💻 WINDOWS");
        if (badges.Count > 0) Line(body, string.Join("  ·  ", badges), 11, Brushes.Gold).HorizontalAlignment = HorizontalAlignment.Center;
        if (person.Uid.Length > 0) Line(body, "UID " + person.Uid, 11, Brushes.LightGray).HorizontalAlignment = HorizontalAlignment.Center;
        if (person.Busy) Line(body, person.BusyCaption, 12, Brushes.Orange);
        if (person.Talking) Line(body, "🎙 Sedang bicara", 12, Brushes.Cyan);
        if (person.ProfileStatus.Length > 0) Line(body, person.ProfileStatus, 12);
        if (person.EventLabel.Length > 0) Line(body, person.EventLabel, 12);
        var address = (string)data["address"] ?? (string)data["callsign"];
        if (!string.IsNullOrWhiteSpace(address)) Line(body, "Alamat: " + address, 12);
        var location = data["location"] as JObject;
        if (DeviceLocationProfile.Consent(location))
        {
            Line(body, "Lokasi perangkat: " + DeviceLocationProfile.Description(location), 12);
            if (DeviceLocationProfile.MapUrl(location) is string map) Dialogs.Action(body, "BUKA PETA", () => { OpenMap(map); return Task.CompletedTask; });
        }
        if (person.HomeVisibility == "Visible") Line(body, "Rumah CH: " + person.HomeSummary, 12);
        var counters = string.Join("   ", new[] { person.LikeText, person.PointsText, person.GradeText }.Where(t => t.Length > 0));
        if (counters.Length > 0) Line(body, counters, 12, Brushes.LightGray);
        if (!compact && !string.IsNullOrWhiteSpace((string)data["bio"])) Line(body, (string)data["bio"], 12, Brushes.LightGray);
        if (person.Restrictions.Length > 0) Line(body, person.Restrictions.Trim(), 11, Brushes.Salmon);
    }

    /// <summary>Redraws every open profile card from the newest directory and account data.</summary>
    internal void UpdateOpenProfiles()
    {
        personCards.RemoveAll(c => c.Window.IsClosed);
        foreach (var card in personCards.ToArray())
            if (LatestPerson(card.Id) is JObject latest) card.Render(latest);
    }

    /// <summary>The clipboard can be held by another program; that is reported, not thrown.</summary>
    void CopyText(string text, string done)
    {
        try { Clipboard.SetText(text); window.Status(done); }
        catch (Exception e) { window.Status(e.Message); }
    }

    /// <summary>Right-click on a roster person or address: the person's menu.</summary>
    internal void UserMenu(FrameworkElement anchor, UserRow row)
    {
        if (anchor == null || row?.Data == null) return;
        var menu = new ContextMenu();
        void Item(string header, Action action) => ChannelMenuItem(menu, header, action);
        bool self = row.Id == (string)window.Api.User?["id"];
        Item("LIHAT PROFIL", () => UserProfile(row));
        if (!self && window.Api.User != null && !ParticipantRules.Jingle(row.Data)) Item("KIRIM PESAN", () => _ = window.Run(() => ContactFromRoster(row)));
        // LIKE and COLEK go to the endpoints that ActionCooldown guards; its errors name the wait.
        if (!self && window.Api.User != null && (string)window.Active?["slug"] is string slug)
            Item("KIRIM LIKE", () => _ = window.Run(async () => { await window.Api.Call("/v1/channels/" + Uri.EscapeDataString(slug) + "/likes/" + Uri.EscapeDataString(row.Id), "POST"); window.ShowSentLike(row.Name); }));
        if (!self && window.Api.User != null) Item("COLEK", () => _ = window.Run(async () => { await window.Api.Call("/v1/pokes/" + Uri.EscapeDataString(row.Id), "POST"); window.Status("Colekan terkirim ke " + row.Name + "."); }));
        Item("SUMBER ALAMAT", () => AddressSource(row));
        if (DeviceLocationProfile.MapUrl(row.Data["location"] as JObject) is string map) Item("BUKA PETA LOKASI", () => OpenMap(map));
        if (row.Uid.Length > 0) Item("SALIN UID", () => CopyText(row.Uid, "UID disalin."));
        // Moderation belongs to the channel's menu, offered when the signed-in user may act here.
        if (!self && window.Active is JObject channel && (PlatformAdmin || PeopleModeration.Any(key => Permission(channel, key))))
            Item("KELOLA WARGA…", () => DirectoryMenu(anchor, row, channel));
        anchor.ContextMenu = menu;
        menu.PlacementTarget = anchor;
        menu.IsOpen = true;
    }

    /// <summary>
    /// ONLINE USERS: everyone the directory lists in a channel, searchable, with their channel; a
    /// double-click opens the profile.
    /// </summary>
    internal void Online()
    {
        var dialog = Dialogs.Window(window, "ONLINE USERS", 460, 640, "online-users");
        var root = new DockPanel { Margin = new Thickness(14) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var search = Dialogs.Field(top, "Cari nama, username atau UID");
        var count = Line(top, "", 11, Brushes.LightGray);
        var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(list);
        void Render()
        {
            var query = search.Text.Trim();
            var people = window.ChannelSnapshot
                .SelectMany(c => ((c["occupants"] as JArray) ?? new JArray()).OfType<JObject>().Where(p => !ParticipantRules.Jingle(p)).Select(p => new { Person = p, Channel = c }))
                .GroupBy(x => (string)x.Person["id"]).Select(g => g.First())
                .Where(x => query.Length == 0 || new[] { "displayName", "username", "userCode" }.Any(k => ((string)x.Person[k] ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(x => (string)x.Person["displayName"] ?? (string)x.Person["username"], StringComparer.CurrentCultureIgnoreCase).ToList();
            count.Text = people.Count + " warga online";
            list.Items.Clear();
            foreach (var x in people)
            {
                var row = new UserRow { Data = x.Person };
                var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Tag = row };
                var avatar = new AvatarView { Width = 32, Height = 32, PhotoUrl = (string)x.Person["avatarUrl"], Initials = row.Initial, IsBusy = row.Busy, Margin = new Thickness(0, 0, 10, 0) };
                line.Children.Add(avatar);
                var text = new StackPanel();
                text.Children.Add(new EmojiBlock { Text = row.Name, FontSize = 13, Foreground = (Brush)new BrushConverter().ConvertFromString(row.Color) });
                text.Children.Add(new EmojiBlock { Text = new ChannelRow { Data = x.Channel }.Label + (row.Busy ? " · " + row.BusyCaption : ""), FontSize = 10, Foreground = Brushes.LightGray });
                line.Children.Add(text);
                list.Items.Add(line);
            }
        }
        list.MouseDoubleClick += (s, e) => { if ((list.SelectedItem as FrameworkElement)?.Tag is UserRow row) UserProfile(row); };
        list.MouseRightButtonUp += (s, e) => { if ((list.SelectedItem as FrameworkElement)?.Tag is UserRow row) UserMenu(list, row); };
        search.TextChanged += (s, e) => Render();
        Dialogs.Action(bottom, "MUAT ULANG", async () => { await window.Refresh(); Render(); });
        Dialogs.Action(bottom, "TUTUP", () => ChannelClose(dialog));
        dialog.Content = root;
        Render();
        dialog.Show();
    }

    /// <summary>
    /// After each directory refresh: an invitation into the active channel's private room (one not
    /// forced by the host) is offered once per room generation, and withdrawn when it lapses.
    /// </summary>
    internal void UpdateInvitations()
    {
        var channel = window.Active;
        var room = channel?["privateRoom"] as JObject;
        bool invited = (bool?)room?["active"] == true && (bool?)room["selfInvited"] == true && (bool?)room["selfInPrivate"] != true
            && (string)room["selfInviteMode"] != "force" && (bool?)window.Voice.Grant?["monitor"] != true;
        var key = invited ? (string)channel["slug"] + "|" + (int?)room["generation"] : null;
        if (key == invitationKey) return;
        if (invitation != null && !invitation.IsClosed) invitation.Close();
        invitation = null; invitationKey = key;
        if (key == null) return;
        var slug = (string)channel["slug"];
        int generation = (int?)room["generation"] ?? 0;
        var dialog = Popup("UNDANGAN PRIVATE ROOM", 380, 300, out var panel);
        Line(panel, "Anda diundang masuk ke private room di CH " + (string)channel["name"] + ".", 13);
        async Task Answer(bool accept)
        {
            await window.Api.Call("/v1/channels/" + Uri.EscapeDataString(slug) + "/private-room/respond", "POST", new { generation, accept });
            dialog.Close();
            // The next directory snapshot moves the voice into the private room (or leaves it).
            await window.Refresh();
        }
        Dialogs.Action(panel, "TERIMA", () => Answer(true));
        Dialogs.Action(panel, "TOLAK", () => Answer(false));
        invitation = dialog;
        dialog.Show();
    }
}
