/*
 * Builds the channel screens of a WPF client from channel JSON objects and sends their changes to
 * the channel REST paths. Static helpers such as Permission, CanManage, BroadcastRoom and CanMove
 * only read a channel object and decide which menu entries and dialog parts appear. The instance
 * screens use window for the API, the user, the active channel and the channel snapshot. Each
 * write goes through window.Api.Call or ChannelUpload, then sets a status line and refreshes with
 * window.Refresh, or with RefreshPresentation for global editors. ManageChannel assembles the
 * logo, overlay and background editors and the member rows from MemberActions, and after a member
 * action it reopens from the fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The channel screens: profile, menus, stage actions, creation, private room and KELOLA CH, with
// the channel rules that the rest of the program asks.
sealed partial class Features
{
    /// <summary>The channel rights that open KELOLA CH, here and in the header menu.</summary>
    static readonly string[] ChannelManageKeys = { "manage_channel", "manage_policy", "background_channel", "background_stage", "manage_citizens", "manage_privileges", "session_override", "block_tx", "block_rx", "kick_channel", "manage_temporary_operator", "manage_permanent_operator", "manage_channel_moderator", "manage_host" };
    /// <summary>
    /// ChannelPolicyKeys and ChannelPolicyLabels are parallel arrays with 11 entries each, and
    /// ChannelProfile and ManageChannel take label i for key i, so a new key needs its label at the
    /// same position.
    /// </summary>
    static readonly string[] ChannelPolicyKeys = { "autoTxBlock", "autoRxBlock", "citizensOnly", "moveTalkingFirst", "noInterrupt", "dimBackgroundOnSpeaker", "hideRoomBackground", "globalBackgroundEnabled", "imageAnimationEnabled", "imageMotion", "useMotionAnimation" };
    static readonly string[] ChannelPolicyLabels = { "Blokir TX otomatis", "Blokir RX otomatis", "Khusus warga", "Pembicara di atas", "Dilarang menyela", "Redupkan background saat bicara", "Sembunyikan background CH", "Pakai background global", "Animasi gambar", "Gerak gambar", "Animasi gerak" };
    /// <summary>
    /// ChannelRoles and ChannelRoleNames are parallel. "manage_" plus a role gives its own right,
    /// so "host" gives "manage_host", which is also one of the ChannelManageKeys.
    /// </summary>
    static readonly string[] ChannelRoles = { "host", "temporary_operator", "permanent_operator", "channel_moderator" };
    static readonly string[] ChannelRoleNames = { "HOST", "OPERATOR SEMENTARA", "OPERATOR TETAP", "MODERATOR CH" };
    /// <summary>
    /// Each pair holds the value sent to the server and its caption. CreateChannel shows Item2 and
    /// preselects the first pair, shared_ptt, and ChannelProfile maps a stored type back to its
    /// caption.
    /// </summary>
    static readonly Tuple<string, string>[] ChannelTypes = { Tuple.Create("shared_ptt", "PTT BERSAMA"), Tuple.Create("dedicated_audio", "AUDIO KHUSUS"), Tuple.Create("dedicated_video", "VIDEO KHUSUS"), Tuple.Create("broadcast", "SIARAN"), Tuple.Create("event", "ACARA"), Tuple.Create("audio_record", "REKAM AUDIO") };

    /// <summary>A channel right is granted only by a boolean true in the channel's permissions ("true" as text is no grant).</summary>
    internal static bool Permission(JObject channel, string key) => (channel?["permissions"] as JObject)?[key] is JValue { Type: JTokenType.Boolean } value && (bool)value;

    /// <summary>Any one of the KELOLA CH rights in the channel opens KELOLA CH.</summary>
    internal static bool CanManage(JObject channel) => ChannelManageKeys.Any(k => Permission(channel, k));

    /// <summary>Radio (broadcast mode) and landing rooms: nobody keys PTT there, the button greets instead.</summary>
    internal static bool BroadcastRoom(JObject channel) => (bool?)channel?["broadcastMode"] == true || (bool?)channel?["isLandingRoom"] == true;

    /// <summary>
    /// Moving someone else into another joinable channel: "move" needs move_user on the source,
    /// "pull" needs pull_user on the destination. Access to the source itself is not required.
    /// </summary>
    internal static bool CanMove(JObject source, JObject destination, string self, string target, string mode)
    {
        // Null channels, an empty target or the user himself as target all give false before any
        // right is read.
        if (source == null || destination == null || string.IsNullOrEmpty(target) || target == self) return false;
        // A move within the same slug is refused, and the destination must report canJoin as true;
        // a missing canJoin counts as false.
        if ((string)source["slug"] == (string)destination["slug"] || (bool?)destination["canJoin"] != true) return false;
        // Any mode other than "move" or "pull" gives false. For example, "pull" with pull_user
        // true on the destination is true even when the source grants nothing.
        return mode == "move" ? Permission(source, "move_user") : mode == "pull" && Permission(destination, "pull_user");
    }

    /// <summary>
    /// Without a user or a roles array, an empty array is used, so the result is false.
    /// </summary>
    bool PlatformAdmin => ((window.Api.User?["roles"] as JArray) ?? new JArray()).Any(r => (string)r == "admin");
    // The channels whose polls one may manage, as MainWindow.FeedbackScopes lists them.
    bool ChannelPolls(JObject channel) => (bool?)channel["canJoin"] == true && (PlatformAdmin || Permission(channel, "poll_channel"));
    /// <summary>
    /// The slug is escaped before the tail is appended, so slug "a b" with tail "/policy" gives
    /// "/v1/channels/a%20b/policy".
    /// </summary>
    static string ChannelPath(JObject channel, string tail = "") => "/v1/channels/" + Uri.EscapeDataString((string)channel["slug"]) + tail;
    /// <summary>
    /// Finds the same slug in the current snapshot, so dialogs rebuilt after a refresh see the new
    /// state; a channel missing from the snapshot falls back to the object passed in.
    /// </summary>
    JObject ChannelFresh(JObject channel) => window.ChannelSnapshot.FirstOrDefault(c => (string)c["slug"] == (string)channel["slug"]) ?? channel;

    /// <summary>
    /// Line returns the element it adds, so the heading only gets a larger top margin to set it
    /// apart from the part before it.
    /// </summary>
    static void ChannelHeading(Panel panel, string text) { Line(panel, text, 14, Brushes.Gold).Margin = new Thickness(6, 20, 6, 4); }
    static CheckBox ChannelCheck(Panel panel, string label, bool value)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(6, 6, 6, 2), Foreground = Brushes.White };
        panel.Children.Add(box);
        return box;
    }
    /// <summary>
    /// Returns a completed task so it can be passed straight to Dialogs.Action, as the other
    /// handlers here are async lambdas.
    /// </summary>
    static Task ChannelClose(Window dialog) { dialog.Close(); return Task.CompletedTask; }

    /// <summary>
    /// Read-only profile popup whose buttons depend on the state: join only when not already active
    /// and joinable, manage and polling only with the matching rights.
    /// </summary>
    internal void ChannelProfile(JObject channel)
    {
        if (channel == null) return;
        var dialog = Popup("PROFIL CH", 460, 600, out var panel);
        // MediaUrl can give null, and the logo image is added only when it gives a URL.
        string logo = window.Api.MediaUrl((string)channel["logoUrl"]);
        if (logo != null)
        {
            var image = new Image { Width = 96, Height = 96, Margin = new Thickness(0, 6, 0, 10), HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(image); window.RenderImage(image, logo);
        }
        Line(panel, (string)channel["name"], 20, Brushes.Cyan).FontWeight = FontWeights.Bold;
        // An audio_record room wins over transportMode, because CreateChannel stores such rooms
        // with transportMode "record", which has no caption. A missing transportMode counts as
        // shared_ptt.
        string type = (string)channel["roomType"] == "audio_record" ? "audio_record" : (string)channel["transportMode"] ?? "shared_ptt";
        // Empty parts are dropped and Distinct removes a second "SIARAN". For example, code
        // "CH111", transportMode "broadcast" and broadcastMode true give "CH111 · SIARAN".
        Line(panel, string.Join(" · ", new[] { (string)channel["channelCode"], ChannelTypes.FirstOrDefault(t => t.Item1 == type)?.Item2, BroadcastRoom(channel) ? "SIARAN" : null }.Where(s => !string.IsNullOrEmpty(s)).Distinct()));
        Line(panel, (string)channel["topic"], 14);
        Line(panel, (string)channel["description"]);
        // A citizens-only channel hides its count, as the directory row does.
        if ((bool?)channel["citizensOnlyRestricted"] != true) Line(panel, ChannelRow.DisplayCount(channel) + " USER");
        var policy = channel["policy"] as JObject;
        // Only policy keys stored as true are listed, so defaults that ManageChannel treats as on,
        // such as a missing moveTalkingFirst, are not shown here.
        var rules = ChannelPolicyKeys.Select((key, i) => (bool?)policy?[key] == true ? ChannelPolicyLabels[i] : null).Where(s => s != null).ToList();
        if (rules.Count > 0) Line(panel, "Aturan: " + string.Join(", ", rules), 11, Brushes.LightGray);
        // With no active channel the right side is null, so a channel with a slug never counts as
        // active.
        bool active = (string)channel["slug"] == (string)window.Active?["slug"];
        if (!active && (bool?)channel["canJoin"] == true)
            Dialogs.Action(panel, "MASUK CH", () => { dialog.Close(); return window.Run(() => window.Join(channel)); });
        if (CanManage(channel)) Dialogs.Action(panel, "KELOLA CH", () => { dialog.Close(); ManageChannel(channel); return Task.CompletedTask; });
        if (ChannelPolls(channel)) Dialogs.Action(panel, "POLLING CH", () => { dialog.Close(); window.OpenChannelPolling(channel); return Task.CompletedTask; });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    }

    static void ChannelMenuItem(ItemsControl menu, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // The menu item keeps the action and runs it on each click.
        item.Click += (s, e) => action();
        menu.Items.Add(item);
    }

    /// <summary>The channel's context menu; without a channel there is none.</summary>
    internal void ChannelMenu(FrameworkElement target, JObject channel)
    {
        if (channel == null) return;
        var menu = new ContextMenu();
        bool active = (string)channel["slug"] == (string)window.Active?["slug"];
        ChannelMenuItem(menu, "PROFIL CH", () => ChannelProfile(channel));
        // The task from window.Run is discarded, because a menu click cannot await it.
        if (!active && (bool?)channel["canJoin"] == true) ChannelMenuItem(menu, "MASUK CH", () => _ = window.Run(() => window.Join(channel)));
        // Stage reactions are offered only for the channel the user is in.
        if (active) ChannelMenuItem(menu, "AKSI PANGGUNG", () => StageActions(channel));
        if (CanManage(channel)) ChannelMenuItem(menu, "KELOLA CH", () => ManageChannel(channel));
        if (ChannelPolls(channel)) ChannelMenuItem(menu, "POLLING CH", () => window.OpenChannelPolling(channel));
        // The menu is placed at the target and opened at once, without being stored on the
        // element.
        menu.PlacementTarget = target; menu.IsOpen = true;
    }

    /// <summary>The menu of a person shown in the directory under the given channel.</summary>
    internal void DirectoryMenu(FrameworkElement element, UserRow user, JObject channel)
    {
        var menu = new ContextMenu();
        // When no user is signed in, self is null and only the profile entry is added.
        string self = (string)window.Api.User?["id"];
        ChannelMenuItem(menu, "LIHAT PROFIL", () => UserProfile(user));
        if (user.Id != self && self != null)
        {
            ChannelMenuItem(menu, "KIRIM PESAN", () => _ = window.Run(() => ContactFromRoster(user)));
            var move = new MenuItem { Header = "PINDAHKAN KE CH" };
            // Adds one entry per snapshot channel that passes CanMove in move mode. The list is
            // built first, and the submenu is added only when it has items.
            foreach (var destination in window.ChannelSnapshot.Where(d => CanMove(channel, d, self, user.Id, "move")).ToList())
                ChannelMenuItem(move, (string)destination["name"], () => _ = window.Run(() => MoveMember(channel, destination, user, "move")));
            if (move.Items.Count > 0) menu.Items.Add(move);
            // The active channel is captured when the menu is built, so a later click pulls into
            // that channel. A null active channel makes CanMove false.
            var here = window.Active;
            if (CanMove(channel, here, self, user.Id, "pull")) ChannelMenuItem(menu, "TARIK KE CH INI", () => _ = window.Run(() => MoveMember(channel, here, user, "pull")));
            // Each tuple holds the caption, the action path segment and the request body built by
            // MemberActions.
            foreach (var action in MemberActions(channel, user.Data))
                ChannelMenuItem(menu, action.Item1, () => _ = window.Run(() => Moderate(channel, user.Data, action.Item2, action.Item3)));
        }
        element.ContextMenu = menu; menu.PlacementTarget = element; menu.IsOpen = true;
    }

    async Task MoveMember(JObject source, JObject destination, UserRow user, string mode)
    {
        // Both modes post to the source channel's member path; the body names the destination slug
        // and whether it is a move or a pull.
        await window.Api.Call(ChannelPath(source, "/members/" + Uri.EscapeDataString(user.Id) + "/move"), "POST", new { destination = (string)destination["slug"], mode });
        window.Status(user.Name + " dipindahkan ke " + (string)destination["name"] + ".");
        await window.Refresh();
    }

    /// <summary>
    /// The moderation entries that the channel's rights allow on this person, as caption, action
    /// and request body. Nobody acts on himself or on a higher role (ParticipantRules.MayModerate);
    /// the own rank counts the account roles and the roles held in this channel.
    /// </summary>
    List<Tuple<string, string, object>> MemberActions(JObject channel, JObject person)
    {
        // The list is built in a fixed order: TX, RX, citizen, the roles in ChannelRoles order,
        // then kick.
        var list = new List<Tuple<string, string, object>>();
        string self = (string)window.Api.User?["id"], id = (string)person?["id"];
        // A missing channel, user or person id, or the user himself, gives an empty list, so no
        // menu entries appear.
        if (channel == null || self == null || id == null || id == self) return list;
        // The user's own occupant entry supplies the roles held in this channel; if he is not
        // among the occupants, none are added.
        var own = ((channel["occupants"] as JArray) ?? new JArray()).OfType<JObject>().FirstOrDefault(p => (string)p["id"] == self);
        // self being non-null means User is set here. The actor's roles join account and channel
        // roles, so account ["admin"] with channel ["host"] becomes ["admin","host"].
        var actor = new JObject { ["id"] = self, ["roles"] = new JArray(((window.Api.User["roles"] as JArray) ?? new JArray()).Concat((own?["roles"] as JArray) ?? new JArray()).Select(r => (string)r).ToArray()) };
        if (!ParticipantRules.MayModerate(actor, person)) return list;
        // Each toggle's caption and body come from the current state. For example, txRestricted
        // true gives "BUKA BLOKIR TX" with blocked false.
        bool tx = (bool?)person["txRestricted"] == true, rx = (bool?)person["rxRestricted"] == true, citizen = (bool?)person["citizen"] == true;
        if (Permission(channel, "block_tx")) list.Add(Tuple.Create(tx ? "BUKA BLOKIR TX" : "BLOKIR TX", "block-tx", (object)new { blocked = !tx }));
        if (Permission(channel, "block_rx")) list.Add(Tuple.Create(rx ? "BUKA BLOKIR RX" : "BLOKIR RX", "block-rx", (object)new { blocked = !rx }));
        if (Permission(channel, "manage_citizens")) list.Add(Tuple.Create(citizen ? "CABUT WARGA" : "JADIKAN WARGA", "citizen", (object)new { citizen = !citizen }));
        var roles = ((person["roles"] as JArray) ?? new JArray()).Select(r => (string)r).ToList();
        for (int i = 0; i < ChannelRoles.Length; i++)
        {
            string role = ChannelRoles[i]; bool held = roles.Contains(role);
            // Either the role's own right or manage_privileges allows the entry. For example, a
            // person holding host, with manage_privileges granted, gives "CABUT HOST" with role
            // "host" and granted false.
            if (Permission(channel, "manage_" + role) || Permission(channel, "manage_privileges"))
                list.Add(Tuple.Create((held ? "CABUT " : "JADIKAN ") + ChannelRoleNames[i], "role", (object)new { role, granted = !held }));
        }
        // The kick request needs no fields, so an empty object is sent as the body.
        if (Permission(channel, "kick_channel")) list.Add(Tuple.Create("KELUARKAN DARI CH", "kick", (object)new { }));
        return list;
    }

    async Task Moderate(JObject channel, JObject person, string action, object body)
    {
        // The action string becomes the last path segment, for example
        // ".../members/{id}/block-tx", and the tuple's body is posted as is.
        await window.Api.Call(ChannelPath(channel, "/members/" + Uri.EscapeDataString((string)person["id"]) + "/" + action), "POST", body);
        // The status names the person by displayName, falling back to username.
        window.Status("Perubahan untuk " + ((string)person["displayName"] ?? (string)person["username"]) + " tersimpan.");
        await window.Refresh();
    }

    /// <summary>
    /// Icons for reactions 1 to 40, indexed by action minus one; reactions above 40 have no icon
    /// here.
    /// </summary>
    static readonly string[] ReactionIcons = { "😂", "😊", "😘", "🕺", "👏", "🎉", "😱", "😴", "🤦", "💪", "🌹", "🐉", "🎆", "👑", "🪩", "☄", "🌀", "🪽", "💸", "✨", "❤️", "😢", "😡", "👍", "👎", "🙏", "🤔", "😎", "👌", "👋", "🔥", "🌌", "⚡", "💎", "🌈", "🏰", "🚀", "💫", "🏆", "☀️" };

    /// <summary>
    /// AKSI PANGGUNG: the stage reactions 1–46 (41 is the like, sent elsewhere). Reactions 11–20,
    /// 31–40 and 42–46 are for active VIP members as the server reports them; the server decides.
    /// </summary>
    internal void StageActions(JObject channel)
    {
        if (channel == null) return;
        var dialog = Popup("AKSI PANGGUNG", 470, 520, out var panel);
        Line(panel, "Kirim reaksi ke panggung " + (string)channel["name"], 13);
        // A missing user or vipActive counts as not VIP, which disables the VIP-only buttons.
        bool vip = (bool?)window.Api.User?["vipActive"] == true;
        var grid = new WrapPanel { Margin = new Thickness(2, 6, 2, 6) };
        // Reactions 1 to 46 without 41 give 45 buttons.
        foreach (int action in Enumerable.Range(1, 46).Where(a => a != 41))
        {
            // For example, reaction 15 and reaction 44 are VIP-only, while reaction 21 is not.
            bool vipOnly = action >= 11 && action <= 20 || action >= 31 && action <= 40 || action >= 42 && action <= 46;
            // Reactions 42 to 46 show a mask followed by their offset from 41, so 43 shows "🎭2";
            // buttons are disabled only when VIP-only and the user is not VIP.
            var button = new Button
            {
                Content = new EmojiBlock { Text = action <= 40 ? ReactionIcons[action - 1] : "🎭" + (action - 41), FontSize = 22 },
                Width = 58, Height = 52, Margin = new Thickness(3), ToolTip = "Reaksi " + action + (vipOnly ? " · VIP" : ""), IsEnabled = !vipOnly || vip
            };
            button.Click += async (s, e) =>
            {
                // Clears the previous error before each send, so an old message does not stay next
                // to a new attempt.
                dialog.ReportError(null);
                // The dialog closes only after a successful send. On failure, the error is shown
                // only if the user has not closed the dialog in the meantime.
                try { await window.SendStageReaction(channel, action); dialog.Close(); }
                catch (Exception error) { if (!dialog.IsClosed) dialog.ReportError(Dialogs.Friendly(error.Message)); }
            };
            grid.Children.Add(button);
        }
        panel.Children.Add(grid);
        if (!vip) Line(panel, "Reaksi bertanda VIP tersedia untuk MEMBER VIP aktif.", 11, Brushes.LightGray);
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    }

    internal void CreateChannel()
    {
        // Without the window's create right nothing opens.
        if (!window.CanCreateChannel) return;
        var dialog = Popup("BUAT CH", 460, 640, out var panel);
        var name = Dialogs.Field(panel, "Nama CH"); name.MaxLength = 80;
        var code = Dialogs.Field(panel, "Kode CH (contoh CH111)"); code.MaxLength = 16;
        var topic = Dialogs.Field(panel, "Topik"); topic.MaxLength = 200;
        var description = Dialogs.Field(panel, "Deskripsi", "", true); description.MaxLength = 2000;
        Line(panel, "Jenis CH");
        var type = new ComboBox { ItemsSource = ChannelTypes, DisplayMemberPath = "Item2", SelectedIndex = 0, Margin = new Thickness(6) };
        panel.Children.Add(type);
        Dialogs.Action(panel, "BUAT CH", async () =>
        {
            // Validation throws before any request, so an invalid form sends nothing.
            if (name.Text.Trim().Length == 0) throw new InvalidOperationException("Isi nama CH terlebih dahulu.");
            // The code is optional. When given, it must be 2 to 16 letters, digits, "-" or "_"
            // after trimming, and it is sent upper-cased, so "ch111" is stored as "CH111".
            if (code.Text.Trim().Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(code.Text.Trim(), "^[A-Za-z0-9_-]{2,16}$")) throw new InvalidOperationException("Kode CH hanya huruf, angka, - atau _ (2–16 karakter).");
            // The combo box starts at index 0, so a type is selected unless the selection has been
            // cleared.
            string kind = ((Tuple<string, string>)type.SelectedItem).Item1;
            // "audio_record" is sent as roomType "audio_record" with transportMode "record". Every
            // other kind is sent as roomType "ptt" with the kind as transportMode, for example
            // "broadcast".
            await window.Api.Call("/v1/channels", "POST", new
            {
                name = name.Text.Trim(), channelCode = code.Text.Trim().ToUpperInvariant(), topic = topic.Text.Trim(), description = description.Text.Trim(),
                roomType = kind == "audio_record" ? "audio_record" : "ptt", transportMode = kind == "audio_record" ? "record" : kind
            });
            // The dialog closes as soon as the server accepts, before the status line and refresh.
            dialog.Close();
            window.Status("CH " + name.Text.Trim() + " dibuat.");
            await window.Refresh();
        });
        Dialogs.Action(panel, "BATAL", () => ChannelClose(dialog));
        dialog.Show();
    }

    /// <summary>
    /// PRIVATE ROOM of the active channel: the manager picks who joins and whether the invitation
    /// can be declined; the refresh that follows moves the voice link (MainWindow rejoins when the
    /// private generation changes).
    /// </summary>
    internal void OpenPrivate()
    {
        var channel = window.Active;
        var state = channel?["privateRoom"] as JObject;
        // The dialog opens only when the active channel's privateRoom reports canManage as exactly
        // true.
        if (channel == null || (bool?)state?["canManage"] != true) return;
        var dialog = Popup("PRIVATE ROOM", 460, 620, out var panel);
        bool active = (bool?)state["active"] == true;
        // The current member ids preset the check boxes, so an update starts from the present
        // selection.
        var members = new HashSet<string>(((state["memberIds"] as JArray) ?? new JArray()).Select(x => (string)x));
        Line(panel, active ? "Private room sedang aktif di " + (string)channel["name"] + "." : "Pilih warga yang diajak masuk private room.", 13);
        string self = (string)window.Api.User?["id"];
        var boxes = new List<Tuple<string, CheckBox>>();
        // Lists every occupant except the user himself and occupants for which
        // ParticipantRules.Jingle is true.
        foreach (var person in ((channel["occupants"] as JArray) ?? new JArray()).OfType<JObject>().Where(p => (string)p["id"] != self && !ParticipantRules.Jingle(p)))
            boxes.Add(Tuple.Create((string)person["id"], ChannelCheck(panel, (string)person["displayName"] ?? (string)person["username"], members.Contains((string)person["id"]))));
        if (boxes.Count == 0) Line(panel, "Belum ada warga lain di CH ini.", 12, Brushes.LightGray);
        Line(panel, "Cara mengajak");
        var mode = new ComboBox { ItemsSource = new[] { Tuple.Create("invite", "Undang (boleh menolak)"), Tuple.Create("force", "Langsung masukkan") }, DisplayMemberPath = "Item2", SelectedIndex = 0, Margin = new Thickness(6) };
        panel.Children.Add(mode);
        Dialogs.Action(panel, active ? "PERBARUI PRIVATE ROOM" : "MULAI PRIVATE ROOM", async () =>
        {
            // Only ticked boxes are sent, and at least one is required.
            var ids = boxes.Where(b => b.Item2.IsChecked == true).Select(b => b.Item1).ToArray();
            if (ids.Length == 0) throw new InvalidOperationException("Pilih minimal satu warga.");
            // The same POST starts or updates the room. The mode is "invite" or "force", taken
            // from the selected pair.
            await window.Api.Call(ChannelPath(channel, "/private-room"), "POST", new { userIds = ids, mode = ((Tuple<string, string>)mode.SelectedItem).Item1 });
            dialog.Close(); window.Status("Private room diperbarui."); await window.Refresh();
        });
        // Ending is offered only while the room is active, and it is a DELETE without a body.
        if (active) Dialogs.Action(panel, "AKHIRI PRIVATE ROOM", async () =>
        {
            await window.Api.Call(ChannelPath(channel, "/private-room"), "DELETE", null);
            dialog.Close(); window.Status("Private room diakhiri."); await window.Refresh();
        });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    }

    /// <summary>
    /// Opens KELOLA CH for the active channel; a null channel or missing rights end in
    /// ManageChannel without a dialog.
    /// </summary>
    internal void ChannelControls() => ManageChannel(window.Active);

    /// <summary>KELOLA CH: each part is shown only to holders of the channel right that governs it.</summary>
    void ManageChannel(JObject channel)
    {
        // The rights are checked here as well as by the callers, so every entry point is covered.
        if (channel == null || !CanManage(channel)) return;
        var dialog = Popup("KELOLA CH", 580, 760, out var panel);
        Line(panel, (string)channel["name"], 18, Brushes.Cyan).FontWeight = FontWeights.Bold;
        // Reopen rebuilds the dialog from ChannelFresh so captions such as BLOKIR and BUKA BLOKIR
        // follow the saved state. It does nothing once the dialog is closed, so an action that
        // finishes late does not reopen it.
        void Reopen() { if (!dialog.IsClosed) { dialog.Close(); ManageChannel(ChannelFresh(channel)); } }
        if (Permission(channel, "manage_channel"))
        {
            ChannelHeading(panel, "PROFIL CH");
            var name = Dialogs.Field(panel, "Nama CH", (string)channel["name"]); name.MaxLength = 80;
            var topic = Dialogs.Field(panel, "Topik", (string)channel["topic"]); topic.MaxLength = 200;
            var description = Dialogs.Field(panel, "Deskripsi", (string)channel["description"], true); description.MaxLength = 2000;
            // The PTT button text field exists only in broadcast and landing rooms; otherwise
            // greeting stays null and the key is left out of the PUT.
            var greeting = BroadcastRoom(channel) ? Dialogs.Field(panel, "Teks tombol PTT (CH siaran)", (string)channel["pttButtonText"]) : null;
            Dialogs.Action(panel, "SIMPAN PROFIL CH", async () =>
            {
                if (name.Text.Trim().Length == 0) throw new InvalidOperationException("Isi nama CH terlebih dahulu.");
                // The PUT carries only the trimmed profile fields, plus pttButtonText when that
                // field is shown.
                var body = new JObject { ["name"] = name.Text.Trim(), ["topic"] = topic.Text.Trim(), ["description"] = description.Text.Trim() };
                if (greeting != null) body["pttButtonText"] = greeting.Text.Trim();
                await window.Api.Call(ChannelPath(channel), "PUT", body);
                window.Status("Profil CH tersimpan."); await window.Refresh();
            });
            LogoEditor(panel, channel);
            OverlayEditor(panel, "PESAN OVERLAY CH", ChannelPath(channel, "/presentation"), channel, false);
        }
        if (Permission(channel, "manage_policy"))
        {
            ChannelHeading(panel, "KEBIJAKAN CH");
            var policy = channel["policy"] as JObject;
            // moveTalkingFirst and globalBackgroundEnabled are on unless the channel turns them off (as the roster and BackgroundChoice read them).
            var checks = ChannelPolicyKeys.Select((key, i) => ChannelCheck(panel, ChannelPolicyLabels[i], (bool?)policy?[key] ?? key is "moveTalkingFirst" or "globalBackgroundEnabled")).ToArray();
            // Hiding broadcasters needs both a broadcast or landing room and a separate right,
            // manage_policy_hide_broadcasters, which alone does not open KELOLA CH.
            var hide = BroadcastRoom(channel) && Permission(channel, "manage_policy_hide_broadcasters") ? ChannelCheck(panel, "Sembunyikan penyiar dari daftar", (bool?)channel["hideBroadcasters"] == true) : null;
            Dialogs.Action(panel, "SIMPAN KEBIJAKAN", async () =>
            {
                var body = new JObject();
                // checks[i] pairs with ChannelPolicyKeys[i] because both follow the key order.
                // Every key is sent, so the PUT writes the whole policy, including unchanged
                // values.
                for (int i = 0; i < checks.Length; i++) body[ChannelPolicyKeys[i]] = checks[i].IsChecked == true;
                if (hide != null) body["hideBroadcasters"] = hide.IsChecked == true;
                await window.Api.Call(ChannelPath(channel, "/policy"), "PUT", body);
                window.Status("Kebijakan CH tersimpan."); await window.Refresh();
            });
        }
        // Both background editors use the presentation path, and the prefix chooses "background"
        // or "stageBackground" fields and upload path.
        if (Permission(channel, "background_channel")) BackgroundEditor(panel, "BACKGROUND CH", ChannelPath(channel, "/presentation"), channel, "background", false);
        if (Permission(channel, "background_stage")) BackgroundEditor(panel, "BACKGROUND PANGGUNG", ChannelPath(channel, "/presentation"), channel, "stageBackground", false);
        if (Permission(channel, "session_override"))
        {
            ChannelHeading(panel, "SESI TX");
            Line(panel, "Hentikan TX yang sedang berjalan agar CH dapat dipakai.", 11, Brushes.LightGray);
            // The takeover needs no fields, so an empty object is posted.
            Dialogs.Action(panel, "AMBIL ALIH SESI TX", async () => { await window.Api.Call(ChannelPath(channel, "/session-override"), "POST", new { }); window.Status("Sesi TX diambil alih."); await window.Refresh(); });
        }
        // The heading is added lazily before the first occupant who has any action, so it is left
        // out when no action applies to anyone.
        bool heading = false;
        foreach (var person in ((channel["occupants"] as JArray) ?? new JArray()).OfType<JObject>())
        {
            var actions = MemberActions(channel, person);
            if (actions.Count == 0) continue;
            if (!heading) { ChannelHeading(panel, "WARGA DI CH"); heading = true; }
            // Only channel roles are named, through their index in ChannelRoles; account roles
            // such as admin are not shown.
            var roles = ((person["roles"] as JArray) ?? new JArray()).Select(r => (string)r).Where(r => ChannelRoles.Contains(r)).Select(r => ChannelRoleNames[Array.IndexOf(ChannelRoles, r)]);
            Line(panel, string.Join(" · ", new[] { (string)person["displayName"] ?? (string)person["username"] }.Concat(roles)
                .Concat((bool?)person["txRestricted"] == true ? new[] { "TX ⊘" } : new string[0]).Concat((bool?)person["rxRestricted"] == true ? new[] { "RX ⊘" } : new string[0])), 13).Margin = new Thickness(6, 12, 6, 0);
            var row = new WrapPanel();
            panel.Children.Add(row);
            // Moderate already refreshes, and Reopen then rebuilds the dialog from the refreshed
            // snapshot.
            foreach (var action in actions) Dialogs.Action(row, action.Item1, async () => { await Moderate(channel, person, action.Item2, action.Item3); Reopen(); });
        }
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    }

    /// <summary>Square channel logo framed with PickSquareImage and saved as PNG.</summary>
    void LogoEditor(Panel panel, JObject channel)
    {
        ChannelHeading(panel, "LOGO CH");
        // The preview sits on a black 128 by 128 frame and shows the stored logo when MediaUrl
        // gives one.
        var preview = new Image { Width = 128, Height = 128, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(6) };
        panel.Children.Add(new Border { Background = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Left, Child = preview, Margin = new Thickness(6) });
        string logo = window.Api.MediaUrl((string)channel["logoUrl"]);
        if (logo != null) window.RenderImage(preview, logo);
        var progress = ChannelProgress(panel);
        Dialogs.Action(panel, "GANTI LOGO", async () =>
        {
            // A null result from PickSquareImage ends the handler without an upload.
            var png = PickSquareImage("ATUR LOGO CH");
            if (png == null) return;
            // The empty body is filled by ChannelUpload with the base64 data and the content type.
            await ChannelUpload(ChannelPath(channel, "/logo"), new JObject(), png, "image/png", progress);
            // The preview shows the uploaded PNG bytes directly instead of waiting for the
            // refreshed logo URL.
            preview.Tag = null; preview.Source = ChannelBitmap(png);
            window.Status("Logo CH tersimpan."); await window.Refresh();
        });
    }

    /// <summary>
    /// Overlay message of a channel or of the whole platform: the fields that
    /// MainWindow.UpdateAnnouncement reads, written with PUT to the presentation path.
    /// </summary>
    void OverlayEditor(Panel panel, string caption, string path, JObject source, bool global)
    {
        ChannelHeading(panel, caption);
        var active = ChannelCheck(panel, "Tampilkan overlay", (bool?)source?["overlayActive"] == true);
        var title = Dialogs.Field(panel, "Judul", (string)source?["overlayTitle"]); title.MaxLength = 120;
        var text = Dialogs.Field(panel, "Pesan", (string)source?["overlayText"], true); text.MaxLength = 2000;
        // Stored start and end times are shown in local time; a missing value leaves the field
        // empty.
        var starts = Dialogs.Field(panel, "Mulai (yyyy-MM-dd HH:mm, kosong = sekarang)", ChannelLocalTime(source?["overlayStartsAt"]));
        var ends = Dialogs.Field(panel, "Selesai (yyyy-MM-dd HH:mm, kosong = tanpa batas)", ChannelLocalTime(source?["overlayEndsAt"]));
        // A missing duration is shown as 10 seconds.
        var duration = Dialogs.Field(panel, "Lama tampil (3–60 detik)", ((int?)source?["overlayDurationSeconds"] ?? 10).ToString(CultureInfo.InvariantCulture));
        Dialogs.Action(panel, "SIMPAN OVERLAY", async () =>
        {
            // The range is inclusive, so "2" is rejected and "60" is accepted; non-numbers are
            // rejected too.
            if (!int.TryParse(duration.Text.Trim(), out int seconds) || seconds < 3 || seconds > 60) throw new InvalidOperationException("Lama tampil harus 3 sampai 60 detik.");
            // Title or text is required only when the overlay is shown; a hidden overlay may be
            // saved empty.
            if (active.IsChecked == true && title.Text.Trim().Length == 0 && text.Text.Trim().Length == 0) throw new InvalidOperationException("Isi judul atau pesan overlay.");
            // Blank fields give null, meaning no bound, and a badly formatted time throws before
            // anything is sent.
            string from = ChannelUtc(starts.Text), until = ChannelUtc(ends.Text);
            // Both values are ISO UTC strings parsed the same way, so the order holds; an equal
            // start and end, such as 19:30 and 19:30, is rejected.
            if (from != null && until != null && DateTime.Parse(until, CultureInfo.InvariantCulture) <= DateTime.Parse(from, CultureInfo.InvariantCulture)) throw new InvalidOperationException("Waktu selesai harus setelah waktu mulai.");
            await window.Api.Call(path, "PUT", new { overlayActive = active.IsChecked == true, overlayTitle = title.Text.Trim(), overlayText = text.Text.Trim(), overlayStartsAt = from, overlayEndsAt = until, overlayDurationSeconds = seconds });
            window.Status("Pesan overlay tersimpan.");
            // Platform overlays refresh the presentation, and channel overlays refresh the channel
            // data.
            await (global ? window.RefreshPresentation(true) : window.Refresh());
        });
    }

    /// <summary>
    /// Background of a channel, a stage or the platform (prefix "background" or "stageBackground"):
    /// the media is uploaded with progress, and the display settings (the fields the stage and
    /// MediaImage read: enabled, mode, opacity, dim, zoom, x, y) are previewed live and saved.
    /// </summary>
    void BackgroundEditor(Panel panel, string caption, string path, JObject source, string prefix, bool global)
    {
        ChannelHeading(panel, caption);
        // A missing settings object becomes an empty one, so every read below gives null and falls
        // back to its default.
        var settings = source?[prefix + "Settings"] as JObject ?? new JObject();
        var preview = new MediaImage { Stretch = Stretch.UniformToFill };
        panel.Children.Add(new Border { Background = Brushes.Black, Height = 150, Margin = new Thickness(6), ClipToBounds = true, Child = preview });
        string url = window.Api.MediaUrl((string)source?[prefix + "Url"]);
        if (url != null) window.RenderImage(preview, url);
        // A missing enabled value counts as enabled.
        var enabled = ChannelCheck(panel, "Aktif", (bool?)settings["enabled"] ?? true);
        Line(panel, "Tampilan");
        // Any stored mode other than "contain" or "stretch" shows as "cover".
        var mode = new ComboBox { ItemsSource = new[] { "cover", "contain", "stretch" }, SelectedItem = (string)settings["mode"] is "contain" or "stretch" ? (string)settings["mode"] : "cover", Margin = new Thickness(6) };
        panel.Children.Add(mode);
        var sliders = new Dictionary<string, Slider>();
        // Each tuple is key, label, minimum, maximum and default.
        foreach (var (key, label, min, max, initial) in new[] { ("opacity", "Opasitas %", 0d, 100d, 100d), ("dim", "Redup %", 0d, 100d, 0d), ("zoom", "Zoom %", 100d, 300d, 100d), ("x", "Geser kiri/kanan", -1d, 1d, 0d), ("y", "Geser atas/bawah", -1d, 1d, 0d) })
        {
            Line(panel, label);
            // Stored values are clamped into the range, so a saved zoom of 50 shows as 100.
            var slider = new Slider { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, (double?)settings[key] ?? initial)), Margin = new Thickness(6, 0, 6, 0) };
            panel.Children.Add(slider); sliders[key] = slider;
        }
        JObject Current()
        {
            // Current is the settings object used for preview, upload and save. Slider values are
            // rounded to two decimals, so an x of 0.3333 becomes 0.33.
            var value = new JObject { ["enabled"] = enabled.IsChecked == true, ["mode"] = (string)mode.SelectedItem };
            foreach (var slider in sliders) value[slider.Key] = Math.Round(slider.Value.Value, 2);
            return value;
        }
        void Apply()
        {
            var value = Current();
            MediaImage.Configure(preview, value);
            // A disabled background previews at 25% opacity; otherwise the opacity percentage is
            // scaled, so 60 becomes 0.6.
            preview.Opacity = (bool)value["enabled"] ? (double)value["opacity"] / 100 : .25;
            // Mode maps to Stretch: contain gives Uniform, stretch gives Fill, and cover gives
            // UniformToFill.
            preview.Stretch = (string)value["mode"] == "contain" ? Stretch.Uniform : (string)value["mode"] == "stretch" ? Stretch.Fill : Stretch.UniformToFill;
        }
        foreach (var slider in sliders.Values) slider.ValueChanged += (s, e) => Apply();
        mode.SelectionChanged += (s, e) => Apply();
        enabled.Click += (s, e) => Apply();
        // The first Apply makes the preview match the stored settings before any control changes.
        Apply();
        var progress = ChannelProgress(panel);
        // Media goes to path plus "/background" or "/stage-background", for example
        // "/v1/channels/x/presentation/stage-background".
        string media = path + "/" + (prefix == "background" ? "background" : "stage-background");
        // The local Refresh picks a presentation refresh for global editors and a channel refresh
        // otherwise.
        Task Refresh() => global ? window.RefreshPresentation(true) : window.Refresh();
        Dialogs.Action(panel, "PILIH GAMBAR / VIDEO", async () =>
        {
            string file = ChannelPickFile("Gambar atau video|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.mp4;*.webm");
            if (file == null) return;
            byte[] bytes = File.ReadAllBytes(file);
            // The upload carries the current display settings along with the media, so both are
            // stored together.
            await ChannelUpload(media, new JObject { ["settings"] = Current() }, bytes, ChannelContentType(file), progress);
            // Videos have no still preview here; the stage shows them once saved.
            preview.Tag = null; preview.Source = ChannelContentType(file).StartsWith("image/", StringComparison.Ordinal) ? ChannelBitmap(bytes) : null;
            window.Status(caption + " diunggah."); await Refresh();
        });
        // Saving sends only the prefixed settings object, such as stageBackgroundSettings, and
        // leaves the media untouched.
        Dialogs.Action(panel, "SIMPAN TAMPILAN", async () => { await window.Api.Call(path, "PUT", new JObject { [prefix + "Settings"] = Current() }); window.Status(caption + " tersimpan."); await Refresh(); });
        // The delete uses the media path and clears the preview after the server accepts it.
        Dialogs.Action(panel, "HAPUS " + caption, async () => { await window.Api.Call(media, "DELETE", null); preview.Tag = null; preview.Source = null; window.Status(caption + " dihapus."); await Refresh(); });
    }

    static ProgressBar ChannelProgress(Panel panel)
    {
        // The bar stays collapsed until an upload starts.
        var bar = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(6, 8, 6, 0), Visibility = Visibility.Collapsed };
        panel.Children.Add(bar);
        return bar;
    }

    /// <summary>Uploads a file as base64 in a JSON PUT (as the avatar is), showing the progress.</summary>
    async Task<JObject> ChannelUpload(string path, JObject body, byte[] bytes, string contentType, ProgressBar bar)
    {
        // 8 MB is the most the program downloads as media.
        if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Berkas terlalu besar (maksimal 8 MB).");
        // The whole file goes base64-encoded inside the JSON body. The size check runs on the raw
        // bytes, so an 8 MB file becomes roughly 11 MB of text.
        body["dataUrl"] = Convert.ToBase64String(bytes); body["contentType"] = contentType;
        // The bar is reset to zero and shown, and Progress reports percentages into it.
        bar.Value = 0; bar.Visibility = Visibility.Visible;
        // The finally block hides the bar whether the upload succeeds or throws.
        try { return await window.Api.Upload(path, body, new Progress<int>(percent => bar.Value = percent)); }
        finally { bar.Visibility = Visibility.Collapsed; }
    }

    static string ChannelPickFile(string filter)
    {
        // Cancelling the picker gives null, which the callers treat as nothing chosen.
        var picker = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        return picker.ShowDialog() == true ? picker.FileName : null;
    }

    /// <summary>
    /// The extension is lower-cased first; .jpg, .jpeg and any unknown extension map to image/jpeg.
    /// </summary>
    static string ChannelContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", ".mp4" => "video/mp4", ".webm" => "video/webm", _ => "image/jpeg"
    };

    static BitmapSource ChannelBitmap(byte[] bytes)
    {
        try
        {
            // The bytes pass through WebpImage.Decode before WPF decodes them. OnLoad reads the
            // stream during EndInit so it can be disposed afterwards, and Freeze makes the bitmap
            // shareable.
            using var stream = new MemoryStream(WebpImage.Decode(bytes));
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>Local "yyyy-MM-dd HH:mm" to an ISO UTC time; empty gives null (no bound).</summary>
    static string ChannelUtc(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The text is read as local time. For example, "2026-12-31 19:30" at UTC+7 becomes
        // "2026-12-31T12:30:00Z".
        if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
            throw new InvalidOperationException("Tulis waktu sebagai yyyy-MM-dd HH:mm, contoh 2026-12-31 19:30.");
        return local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The reverse of ChannelUtc for display. A value that ChatPresentation.Time cannot read gives
    /// an empty field.
    /// </summary>
    static string ChannelLocalTime(JToken value) => ChatPresentation.Time((string)value)?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "";
}
