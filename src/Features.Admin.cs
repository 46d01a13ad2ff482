/*
 * Builds the platform-wide admin dialogs: announcements, the global overlay and background
 * editors, scheduled backgrounds, user administration and the application information window. Each
 * list dialog uses one pattern. A load closure fetches a JSON array through window.Api, clears and
 * refills a StackPanel, and every action awaits its API call and then runs load again, so the view
 * follows the server after each change. The first load runs in the dialog's Loaded handler, which
 * passes a failure to dialog.ReportError. Entries appear in the order the server returns them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The platform screens: announcements, global overlay and backgrounds, the background scheduler,
// user administration and the application information.
sealed partial class Features
{
    /// <summary>
    /// One base path serves the presentation fetch, both global editors and the schedule sub-paths,
    /// so changing it moves all of them together.
    /// </summary>
    const string GlobalPresentationPath = "/v1/presentation/global";

    /// <summary>
    /// If the response has no "presentation" object, this returns an empty JObject so the editors
    /// always get an object rather than null.
    /// </summary>
    async Task<JObject> GlobalPresentation() => (await window.Api.Call(GlobalPresentationPath))["presentation"] as JObject ?? new JObject();

    /// <summary>
    /// PENGUMUMAN: the platform announcements, newest as the server lists them; admins also write
    /// and remove them. Modal, because the header keeps PTT disabled while it is open.
    /// </summary>
    internal void Announcements()
    {
        // Returns before Popup is called, so without a signed-in user no window is built at all.
        if (window.Api.User == null) return;
        var dialog = Popup("PENGUMUMAN", 540, 640, out var panel);
        var list = new StackPanel();
        // load is declared as null before it is assigned because the delete handler inside it
        // calls load again, and a lambda cannot refer to the variable in its own initializer.
        Func<Task> load = null;
        load = async () =>
        {
            var response = await window.Api.Call("/v1/broadcasts");
            // The list is cleared only after the await, so the old entries stay visible while the
            // request runs and remain if the call throws.
            list.Children.Clear();
            // A missing or non-array "broadcasts" value becomes an empty list, and OfType drops
            // any element that is not an object.
            var items = ((response["broadcasts"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            if (items.Count == 0) Line(list, "Belum ada pengumuman.");
            foreach (var item in items)
            {
                var box = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
                list.Children.Add(box);
                Line(box, (string)item["title"], 15, Brushes.Gold).FontWeight = FontWeights.Bold;
                // Empty parts are filtered out before joining, so an item with an author but no
                // createdAt shows just the author name with no dangling separator.
                Line(box, string.Join(" · ", new[] { (string)item["authorName"], ChannelLocalTime(item["createdAt"]) }.Where(s => !string.IsNullOrEmpty(s))), 10, Brushes.LightGray);
                var body = MessageLinks.Render((string)item["body"], window.OpenMessageLink);
                body.Margin = new Thickness(6, 4, 6, 4); body.TextWrapping = TextWrapping.Wrap;
                box.Children.Add(body);
                // Each delete button captures its own item, because a foreach variable is fresh
                // per iteration, and reloads the list once the DELETE has returned.
                if (PlatformAdmin) Dialogs.Action(box, "HAPUS", async () => { await window.Api.Call("/v1/broadcasts/" + Uri.EscapeDataString((string)item["id"]), "DELETE", null); await load(); });
            }
        };
        if (PlatformAdmin)
        {
            ChannelHeading(panel, "TULIS PENGUMUMAN");
            var title = Dialogs.Field(panel, "Judul"); title.MaxLength = 120;
            var text = Dialogs.Field(panel, "Isi pengumuman", "", true); text.MaxLength = 4000;
            Dialogs.Action(panel, "KIRIM PENGUMUMAN", async () =>
            {
                // Both fields are checked after trimming, so whitespace-only input throws before
                // any request is sent.
                if (title.Text.Trim().Length == 0 || text.Text.Trim().Length == 0) throw new InvalidOperationException("Isi judul dan isi pengumuman.");
                await window.Api.Call("/v1/broadcasts", "POST", new { title = title.Text.Trim(), body = text.Text.Trim() });
                // The fields are cleared only after the POST returns, so if the call throws the
                // typed text is kept for another attempt.
                title.Clear(); text.Clear(); await load();
            });
            ChannelHeading(panel, "DAFTAR PENGUMUMAN");
        }
        panel.Children.Add(list);
        Dialogs.Action(panel, "MUAT ULANG", () => load());
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Loaded += async (s, e) => { try { await load(); } catch (Exception error) { dialog.ReportError(Dialogs.Friendly(error.Message)); } };
        // Opened with ShowDialog, which blocks until closed, unlike the other dialogs here, which
        // use Show.
        dialog.ShowDialog();
    }

    /// <summary>
    /// The permission check and the presentation fetch run before the popup is built, so a failed
    /// fetch opens no dialog.
    /// </summary>
    internal async void GlobalOverlay() => await window.Run(async () =>
    {
        if (!window.Permission("global_overlay")) return;
        var presentation = await GlobalPresentation();
        var dialog = Popup("PESAN OVERLAY GLOBAL", 520, 640, out var panel);
        Line(panel, "Pesan ini tampil di atas panggung semua CH selama waktunya berlaku.", 12, Brushes.LightGray);
        OverlayEditor(panel, "PESAN OVERLAY", GlobalPresentationPath, presentation, true);
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    });

    /// <summary>
    /// BACKGROUND CH/PANGGUNG GLOBAL: the part for CH backgrounds to holders of global_background,
    /// the stage part to holders of global_background_stage (admins see both).
    /// </summary>
    internal async void GlobalBackground() => await window.Run(async () =>
    {
        // Either permission opens the dialog, and each editor below checks its own permission, so
        // a holder of only one sees only that section.
        if (!window.Permission("global_background") && !window.Permission("global_background_stage")) return;
        var presentation = await GlobalPresentation();
        var dialog = Popup("BACKGROUND GLOBAL", 560, 760, out var panel);
        Line(panel, "Background global dipakai CH yang tidak memasang background sendiri.", 12, Brushes.LightGray);
        // The key argument ("background" or "stageBackground") selects which part of the same
        // presentation object each editor changes. The same two strings are the schedule targets
        // in BackgroundScheduler.
        if (window.Permission("global_background")) BackgroundEditor(panel, "BACKGROUND CH GLOBAL", GlobalPresentationPath, presentation, "background", true);
        if (window.Permission("global_background_stage")) BackgroundEditor(panel, "BACKGROUND PANGGUNG GLOBAL", GlobalPresentationPath, presentation, "stageBackground", true);
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    });

    /// <summary>Scheduler Background Global (admins): backgrounds that the server shows in their time range.</summary>
    internal void BackgroundScheduler()
    {
        if (!PlatformAdmin) return;
        var dialog = Popup("Scheduler Background Global", 560, 700, out var panel);
        Line(panel, "Background terjadwal menggantikan background global selama rentang waktunya.", 12, Brushes.LightGray);
        var list = new StackPanel();
        panel.Children.Add(list);
        // targets and targetNames are parallel by index. The combo box shows targetNames, and its
        // SelectedIndex picks targets[index] on save, so a new target must be added to both arrays
        // at the same position.
        string[] targets = { "background", "stageBackground" }, targetNames = { "BACKGROUND CH", "BACKGROUND PANGGUNG" };
        Func<Task> load = null;
        load = async () =>
        {
            var response = await window.Api.Call(GlobalPresentationPath + "/schedules");
            list.Children.Clear();
            var items = ((response["schedules"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            if (items.Count == 0) Line(list, "Belum ada jadwal.");
            foreach (var item in items)
            {
                // A target the client does not know gives -1 here, and the raw server string is
                // shown instead of a display name.
                int index = Array.IndexOf(targets, (string)item["target"]);
                // The "is string name" pattern fails when fileName is null, so in that case no
                // file suffix is appended.
                Line(list, (index < 0 ? (string)item["target"] : targetNames[index]) + " · " + ChannelLocalTime(item["startsAt"]) + " – " + ChannelLocalTime(item["endsAt"]) + ((string)item["fileName"] is string name ? " · " + name : ""), 13).Margin = new Thickness(6, 10, 6, 0);
                Dialogs.Action(list, "HAPUS JADWAL", async () =>
                {
                    await window.Api.Call(GlobalPresentationPath + "/schedules/" + Uri.EscapeDataString((string)item["id"]), "DELETE", null);
                    // After deleting, the window refreshes its presentation because the removed
                    // schedule may be the one currently shown.
                    await load(); await window.RefreshPresentation(true);
                });
            }
        };
        ChannelHeading(panel, "TAMBAH JADWAL");
        var target = new ComboBox { ItemsSource = targetNames, SelectedIndex = 0, Margin = new Thickness(6) };
        panel.Children.Add(target);
        var starts = Dialogs.Field(panel, "Mulai (yyyy-MM-dd HH:mm)");
        var ends = Dialogs.Field(panel, "Selesai (yyyy-MM-dd HH:mm)");
        // Holds the picked path between the picker and the save, and is reset after a successful
        // save so the same file is not uploaded twice without picking again.
        string file = null;
        var chosen = Line(panel, "Belum ada berkas dipilih.", 11, Brushes.LightGray);
        var progress = ChannelProgress(panel);
        Dialogs.Action(panel, "PILIH GAMBAR / VIDEO", () =>
        {
            // A cancelled picker returns null, and the ?? keeps the earlier choice.
            file = ChannelPickFile("Gambar atau video|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.mp4;*.webm") ?? file;
            if (file != null) chosen.Text = Path.GetFileName(file);
            return Task.CompletedTask;
        });
        Dialogs.Action(panel, "SIMPAN JADWAL", async () =>
        {
            if (file == null) throw new InvalidOperationException("Pilih gambar atau video dahulu.");
            // ChannelUtc gives null for text it cannot read, which the next line rejects.
            string from = ChannelUtc(starts.Text), until = ChannelUtc(ends.Text);
            if (from == null || until == null) throw new InvalidOperationException("Isi waktu mulai dan selesai.");
            // The order check compares the two strings ordinally, so it depends on ChannelUtc
            // producing text whose character order matches time order. Equal times are rejected as
            // well.
            if (string.CompareOrdinal(until, from) <= 0) throw new InvalidOperationException("Waktu selesai harus setelah waktu mulai.");
            // A new schedule is put under an id made here, so a repeated save cannot make a double.
            await ChannelUpload(GlobalPresentationPath + "/schedules/" + Guid.NewGuid().ToString("D"),
                new JObject { ["target"] = targets[target.SelectedIndex], ["startsAt"] = from, ["endsAt"] = until, ["fileName"] = Path.GetFileName(file) },
                File.ReadAllBytes(file), ChannelContentType(file), progress);
            // Reached only when the upload did not throw, so a failed save keeps the file and both
            // times.
            file = null; chosen.Text = "Jadwal tersimpan."; starts.Clear(); ends.Clear();
            await load(); await window.RefreshPresentation(true);
        });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Loaded += async (s, e) => { try { await load(); } catch (Exception error) { dialog.ReportError(Dialogs.Friendly(error.Message)); } };
        dialog.Show();
    }

    /// <summary>
    /// Only these roles get toggle buttons. Any other role a user holds is carried unchanged in
    /// every roles PATCH.
    /// </summary>
    static readonly string[] AdminRoles = { "admin", "global_operator", "moderator" };

    /// <summary>
    /// ADMIN: find accounts, switch their platform roles, disable them and change their VIP or
    /// member entitlement (checked by EntitlementChange; the server grants it).
    /// </summary>
    internal void Admin()
    {
        if (!PlatformAdmin) return;
        var dialog = Popup("ADMIN", 620, 760, out var panel);
        var search = Dialogs.Field(panel, "Cari pengguna (nama, username, email atau kode)");
        var list = new StackPanel();
        Func<Task> load = null;
        load = async () =>
        {
            string query = search.Text.Trim();
            // An empty search omits the q parameter and lists users without a filter.
            var response = await window.Api.Call("/v1/admin/users" + (query.Length > 0 ? "?q=" + Uri.EscapeDataString(query) : ""));
            list.Children.Clear();
            var users = ((response["users"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            if (users.Count == 0) Line(list, "Tidak ada pengguna yang cocok.");
            // Each row gets load as its reload, so a row action re-runs the search with whatever
            // the search box holds at that moment.
            foreach (var user in users) AdminUser(list, user, load);
        };
        Dialogs.Action(panel, "CARI", () => load());
        panel.Children.Add(list);
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Loaded += async (s, e) => { try { await load(); } catch (Exception error) { dialog.ReportError(Dialogs.Friendly(error.Message)); } };
        dialog.Show();
    }

    /// <summary>
    /// Builds one user row from a snapshot of roles and disabled taken at build time. Every action
    /// derives its new value from that snapshot, which is why each action reloads afterwards.
    /// </summary>
    void AdminUser(Panel list, JObject user, Func<Task> reload)
    {
        string path = "/v1/admin/users/" + Uri.EscapeDataString((string)user["id"]);
        var roles = ((user["roles"] as JArray) ?? new JArray()).Select(r => (string)r).ToList();
        // A missing or null "disabled" counts as enabled.
        bool disabled = (bool?)user["disabled"] == true;
        var box = new StackPanel { Margin = new Thickness(0, 10, 0, 10) };
        list.Children.Add(box);
        // The display name falls back to the username when it is absent.
        Line(box, ((string)user["displayName"] ?? (string)user["username"]) + " · @" + (string)user["username"] + (disabled ? " · NONAKTIF" : ""), 14, disabled ? Brushes.Salmon : Brushes.Cyan);
        // An empty roles array is shown as the plain "user" role.
        Line(box, string.Join(" · ", new[] { (string)user["userCode"], (string)user["email"], "Peran: " + (roles.Count == 0 ? "user" : string.Join(", ", roles)),
            (bool?)user["vipActive"] == true ? VipState(user) : "Bukan VIP" }.Where(s => !string.IsNullOrEmpty(s))), 11, Brushes.LightGray);
        var row = new WrapPanel();
        box.Children.Add(row);
        foreach (var role in AdminRoles)
        {
            bool held = roles.Contains(role);
            // The label is built from the role name, e.g. "global_operator" becomes "JADIKAN
            // GLOBAL OPERATOR", or "CABUT GLOBAL OPERATOR" when the role is held.
            Dialogs.Action(row, (held ? "CABUT " : "JADIKAN ") + role.Replace('_', ' ').ToUpperInvariant(), async () =>
            {
                // The whole roles array is sent. With roles [moderator], JADIKAN ADMIN sends
                // [moderator, admin] and CABUT MODERATOR sends [].
                await window.Api.Call(path, "PATCH", new { roles = held ? roles.Where(r => r != role).ToArray() : roles.Concat(new[] { role }).ToArray() });
                await reload();
            });
        }
        // Sends the inverse of the snapshot value, so a stale row toggles relative to what it last
        // showed.
        Dialogs.Action(row, disabled ? "AKTIFKAN AKUN" : "NONAKTIFKAN AKUN", async () => { await window.Api.Call(path, "PATCH", new { disabled = !disabled }); await reload(); });
        var entitlement = new WrapPanel();
        box.Children.Add(entitlement);
        var kind = new ComboBox { ItemsSource = new[] { "MEMBER VIP", "MEMBER BIASA" }, SelectedIndex = 0, Width = 130, Margin = new Thickness(6, 8, 6, 0) };
        // MaxLength 5 fits the largest allowed value, 36500, and the raw text goes to
        // EntitlementChange.
        var days = new TextBox { Width = 90, MaxLength = 5, Margin = new Thickness(6, 8, 6, 0), ToolTip = "Durasi VIP (hari, 1–36500); kosong = masa aktif tetap" };
        entitlement.Children.Add(kind); entitlement.Children.Add(days);
        Dialogs.Action(entitlement, "SIMPAN STATUS VIP", async () =>
        {
            // Index 0 ("MEMBER VIP") maps to "vip" and any other index to "member".
            await window.Api.Call(path, "PATCH", EntitlementChange(kind.SelectedIndex == 0 ? "vip" : "member", days.Text));
            await reload();
        });
    }

    /// <summary>
    /// BuildAbout returns the window without showing it, and this wrapper opens it without
    /// blocking.
    /// </summary>
    internal void About() => BuildAbout().Show();

    /// <summary>INFORMASI APLIKASI: version, system, server and account, and the WPF update check.</summary>
    internal DialogWindow BuildAbout()
    {
        var dialog = Popup("INFORMASI APLIKASI", 460, 540, out var panel);
        var logo = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
        panel.Children.Add(new Image { Source = logo, Width = 72, Height = 72, Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Center });
        var title = Line(panel, "CYVITEC", 20, Brushes.Cyan);
        title.FontWeight = FontWeights.Bold; title.HorizontalAlignment = HorizontalAlignment.Center;
        var version = typeof(App).Assembly.GetName().Version;
        Line(panel, "Versi Windows WPF " + version);
        Line(panel, "Sistem: " + MainWindow.WindowsDescription);
        // The same null BaseUrl that shows "-" here also hides the update button below.
        Line(panel, "Server: " + (window.Api.BaseUrl ?? "-"));
        // With no signed-in user, the null-conditional yields null and the text falls back to
        // "Belum masuk".
        Line(panel, "Akun: " + ((string)window.Api.User?["displayName"] ?? "Belum masuk"));
        Line(panel, "Data lokal: " + PlatformApi.DataDirectory, 11, Brushes.LightGray);
        // The program's own update check reports the result and offers a newer release.
        if (window.Api.BaseUrl != null) Dialogs.Action(panel, "PERIKSA PEMBARUAN", () => window.CheckWpfUpdate(true));
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        return dialog;
    }
}
