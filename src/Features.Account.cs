using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvitec.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The signed-in account's own screens: AKUN, profile completion, LUPA SANDI, DAFTAR CYVITEC,
// LOKASI PERANGKAT, the roster's address source, NAIKKAN GRADE, HADIR/SIBUK and MEMBER VIP.
sealed partial class Features
{
    static readonly string[] MetadataKeys = { "userCode", "homeChannels", "likes", "points", "grade" };
    static readonly string[] MetadataLabels = { "UID", "Rumah CH", "Suka", "Poin", "Grade" };
    static readonly string[] IndonesianMonths = { "Januari", "Februari", "Maret", "April", "Mei", "Juni", "Juli", "Agustus", "September", "Oktober", "November", "Desember" };

    static PasswordBox AccountPassword(Panel panel, string label)
    {
        panel.Children.Add(new EmojiBlock { Text = label, Margin = new Thickness(6, 14, 6, 4) });
        var box = new PasswordBox { Padding = new Thickness(6, 5, 6, 5), MaxLength = 128 };
        panel.Children.Add(box);
        return box;
    }

    static ComboBox AccountChoice(Panel panel, string label, IEnumerable<string> items, object selected, bool editable = false)
    {
        panel.Children.Add(new EmojiBlock { Text = label, Margin = new Thickness(6, 14, 6, 4) });
        var box = new ComboBox { ItemsSource = items.ToArray(), IsEditable = editable, Margin = new Thickness(0), MinHeight = 30 };
        if (editable) box.Text = selected as string ?? ""; else box.SelectedIndex = selected is int index ? index : 0;
        panel.Children.Add(box);
        return box;
    }

    static void OpenMap(string url)
    {
        if (url != null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Takes a user object the server returned as the signed-in account and shows it everywhere it
    /// appears: header, roster and any open profile card.
    /// </summary>
    internal void AccountChanged(JObject user)
    {
        if (user == null) return;
        window.Api.SetUser(user);
        window.SetAccount();
        window.RenderCurrentRoster();
        UpdateOpenProfiles();
    }

    /// <summary>
    /// Applies a write's returned account, or reads /v1/me when the write returned none.
    /// </summary>
    async Task AccountAfterWrite(JObject result)
    {
        var user = result?["user"] as JObject ?? (await window.Api.Call("/v1/me"))["user"] as JObject;
        AccountChanged(user);
    }

    /// <summary>
    /// Sends a write for account id, refusing it when the signed-in account is no longer id (signed
    /// out or switched), and applies what the write returned (AccountAfterWrite).
    /// </summary>
    async Task AccountWrite(string id, string path, string method, object body)
    {
        if (id != (string)window.Api.User?["id"]) throw new InvalidOperationException("Akun berubah.");
        var result = await window.Api.Call(path, method, body);
        await AccountAfterWrite(result);
    }

    /// <summary>
    /// Picks a picture and lets the user frame it with AvatarCrop (drag to move, slider to zoom):
    /// profile photos and channel logos. Returns the square PNG, or null when cancelled.
    /// </summary>
    byte[] PickSquareImage(string title)
    {
        var file = ChannelPickFile("Gambar|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp");
        if (file == null) return null;
        if (new FileInfo(file).Length > 20 * 1024 * 1024) throw new InvalidOperationException("Gambar sumber maksimal 20 MB.");
        var crop = new AvatarCrop();
        crop.Set(ChannelBitmap(File.ReadAllBytes(file)) ?? throw new InvalidOperationException("Gambar tidak dapat dibaca."));
        byte[] result = null;
        var dialog = Popup(title, 380, 520, out var panel);
        var preview = new Image { Width = 240, Height = 240, Margin = new Thickness(0, 6, 0, 6), Cursor = Cursors.SizeAll, Source = crop.Render() };
        panel.Children.Add(preview);
        Line(panel, "Geser foto untuk mengatur posisi, gunakan penggeser untuk memperbesar.", 11);
        var zoom = new Slider { Minimum = 1, Maximum = 3, Value = 1, Margin = new Thickness(6) };
        panel.Children.Add(zoom);
        zoom.ValueChanged += (s, e) => { crop.Zoom = zoom.Value; preview.Source = crop.Render(); };
        Point? last = null;
        preview.MouseLeftButtonDown += (s, e) => { last = e.GetPosition(preview); preview.CaptureMouse(); };
        preview.MouseLeftButtonUp += (s, e) => { last = null; preview.ReleaseMouseCapture(); };
        preview.MouseMove += (s, e) =>
        {
            if (last == null || e.LeftButton != MouseButtonState.Pressed) return;
            var now = e.GetPosition(preview);
            // The drag is a fraction of the shown square, which is what AvatarCrop.Move expects.
            crop.Move((now.X - last.Value.X) / preview.ActualWidth, (now.Y - last.Value.Y) / preview.ActualHeight);
            last = now; preview.Source = crop.Render();
        };
        Dialogs.Action(panel, "GUNAKAN FOTO", () =>
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(crop.Render()));
            using (var output = new MemoryStream()) { encoder.Save(output); result = output.ToArray(); }
            dialog.Close();
            return Task.CompletedTask;
        });
        Dialogs.Action(panel, "BATAL", () => ChannelClose(dialog));
        dialog.ShowDialog();
        return result;
    }

    /// <summary>AKUN: the account card and the profile fields the user may change.</summary>
    internal void Profile()
    {
        var user = window.Api.User;
        if (user == null) { window.Status("Silakan masuk untuk membuka akun."); return; }
        var id = (string)user["id"];
        var dialog = Popup("AKUN", 440, 720, out var panel);
        var row = new UserRow { Data = user };
        var name = row.Name ?? "";
        var avatar = new AvatarView { Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Center, PhotoUrl = (string)user["avatarUrl"], Initials = row.Initial };
        panel.Children.Add(avatar);
        Line(panel, name, 18).HorizontalAlignment = HorizontalAlignment.Center;
        Line(panel, string.Join(" · ", new[] { "@" + (string)user["username"], (string)user["userCode"], (string)user["email"] }.Where(v => !string.IsNullOrWhiteSpace(v) && v != "@")), 11, Brushes.LightGray).HorizontalAlignment = HorizontalAlignment.Center;
        Line(panel, AccountSummary(user), 11, Brushes.Gold).HorizontalAlignment = HorizontalAlignment.Center;
        Dialogs.Action(panel, "GANTI FOTO", async () =>
        {
            var photo = PickSquareImage("ATUR FOTO");
            if (photo == null) return;
            await AccountWrite(id, "/v1/me/avatar", "PUT", new { dataUrl = Convert.ToBase64String(photo) });
            avatar.PhotoUrl = (string)window.Api.User?["avatarUrl"];
        });
        var displayName = Dialogs.Field(panel, "Nama tampilan", (string)user["displayName"]); displayName.MaxLength = 40;
        var gender = AccountChoice(panel, "Jenis kelamin", new[] { "Laki-laki", "Perempuan" }, (string)user["gender"], true);
        var callsign = Dialogs.Field(panel, "Callsign", (string)user["callsign"]); callsign.MaxLength = 32;
        var address = Dialogs.Field(panel, "Alamat", (string)user["address"]); address.MaxLength = 160;
        var status = Dialogs.Field(panel, "Status", (string)user["statusText"]); status.MaxLength = 80;
        var bio = Dialogs.Field(panel, "Bio", (string)user["bio"], true); bio.MaxLength = 500;
        Line(panel, "Tampilkan di daftar warga", 12).Margin = new Thickness(6, 14, 6, 4);
        var visible = ((user["metadataVisible"] as JArray) ?? new JArray()).Values<string>().ToList();
        var boxes = MetadataKeys.Select((key, i) => new CheckBox { Content = MetadataLabels[i], IsChecked = visible.Contains(key), Margin = new Thickness(6, 3, 6, 3) }).ToArray();
        foreach (var box in boxes) panel.Children.Add(box);
        Dialogs.Action(panel, "SIMPAN", async () =>
        {
            if (displayName.Text.Trim().Length == 0) throw new InvalidOperationException("Nama tampilan wajib diisi.");
            await AccountWrite(id, "/v1/me/profile", "PUT", new
            {
                displayName = displayName.Text.Trim(), gender = gender.Text.Trim(), callsign = callsign.Text.Trim(), address = address.Text.Trim(),
                statusText = status.Text.Trim(), bio = bio.Text.Trim(), metadataVisible = MetadataKeys.Where((key, i) => boxes[i].IsChecked == true).ToArray()
            });
            dialog.Close();
            window.Status("Profil tersimpan.");
        });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
    }

    /// <summary>Roles, grade, points and VIP of an account as one line.</summary>
    static string AccountSummary(JObject user)
    {
        var parts = new List<string>();
        var roles = ((user["roles"] as JArray) ?? new JArray()).Values<string>().ToArray();
        if (roles.Length > 0) parts.Add(string.Join(", ", roles).ToUpperInvariant());
        if (user["grade"] != null && user["grade"].Type != JTokenType.Null) parts.Add("G " + (long?)user["grade"]);
        if (user["points"] != null && user["points"].Type != JTokenType.Null) parts.Add("★ " + (long?)user["points"]);
        if (user["likeBalance"] != null || user["likeCount"] != null) parts.Add("♥ " + ((long?)user["likeBalance"] ?? (long?)user["likeCount"] ?? 0));
        if ((bool?)user["vipActive"] == true) parts.Add(VipState(user));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Asked at sign-in and before joining while the server reports profileCompleted false. Modal;
    /// true once the server has accepted the profile.
    /// </summary>
    internal bool CompleteProfile()
    {
        var user = window.Api.User;
        if (user == null) return false;
        var id = (string)user["id"];
        bool completed = false;
        var dialog = Popup("LENGKAPI PROFIL", 400, 560, out var panel);
        Line(panel, "Lengkapi profil Anda sebelum bergabung ke CH.", 13);
        var displayName = Dialogs.Field(panel, "Nama tampilan", (string)user["displayName"]); displayName.MaxLength = 40;
        var gender = AccountChoice(panel, "Jenis kelamin", new[] { "Laki-laki", "Perempuan" }, (string)user["gender"], true);
        var address = Dialogs.Field(panel, "Alamat", (string)user["address"]); address.MaxLength = 160;
        var bio = Dialogs.Field(panel, "Bio", (string)user["bio"], true); bio.MaxLength = 500;
        Dialogs.Action(panel, "SIMPAN", async () =>
        {
            if (displayName.Text.Trim().Length == 0 || gender.Text.Trim().Length == 0) throw new InvalidOperationException("Isi nama tampilan dan jenis kelamin.");
            await AccountWrite(id, "/v1/me/profile", "PUT", new { displayName = displayName.Text.Trim(), gender = gender.Text.Trim(), address = address.Text.Trim(), bio = bio.Text.Trim() });
            if ((bool?)window.Api.User?["profileCompleted"] == false) throw new InvalidOperationException("Profil belum lengkap menurut server.");
            completed = true;
            dialog.Close();
        });
        Dialogs.Action(panel, "NANTI", () => ChannelClose(dialog));
        dialog.ShowDialog();
        return completed;
    }

    /// <summary>
    /// LUPA SANDI: asks the server to mail a recovery code, then sets a new password with it.
    /// Opened from the sign-in dialog after the server address is set.
    /// </summary>
    internal void Recover()
    {
        var dialog = Popup("LUPA SANDI", 380, 560, out var panel);
        Line(panel, "Masukkan email akun. Kode pemulihan akan dikirim ke email tersebut.");
        var email = Dialogs.Field(panel, "Email"); email.MaxLength = 160;
        var error = new EmojiBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Salmon, Margin = new Thickness(6) };
        Dialogs.Action(panel, "KIRIM KODE", async () =>
        {
            error.Foreground = Brushes.Salmon;
            if (!email.Text.Contains("@")) throw new InvalidOperationException("Masukkan email yang valid.");
            await window.Api.Call("/v1/auth/password/forgot", "POST", new { email = email.Text.Trim() });
            error.Foreground = Brushes.LightGreen; error.Text = "Kode pemulihan terkirim. Periksa email Anda.";
        }, error);
        var code = Dialogs.Field(panel, "Kode pemulihan"); code.MaxLength = 32;
        var password = AccountPassword(panel, "Sandi baru");
        var repeat = AccountPassword(panel, "Ulangi sandi baru");
        Dialogs.Action(panel, "SIMPAN SANDI BARU", async () =>
        {
            error.Foreground = Brushes.Salmon;
            if (!email.Text.Contains("@") || code.Text.Trim().Length == 0) throw new InvalidOperationException("Isi email dan kode pemulihan.");
            if (password.Password.Length < 8) throw new InvalidOperationException("Sandi minimal 8 karakter.");
            if (password.Password != repeat.Password) throw new InvalidOperationException("Ulangan sandi tidak sama.");
            await window.Api.Call("/v1/auth/password/reset", "POST", new { email = email.Text.Trim(), code = code.Text.Trim(), password = password.Password });
            password.Clear(); repeat.Clear(); dialog.Close();
            window.Status("Sandi diperbarui. Silakan masuk dengan sandi baru.");
        }, error);
        Dialogs.Action(panel, "BATAL", () => ChannelClose(dialog));
        panel.Children.Add(error);
        dialog.ShowDialog();
    }

    /// <summary>
    /// DAFTAR CYVITEC: creates an account and enters it (EnterRegisteredSession), with an optional
    /// photo. prefill may carry username, email and displayName to start from.
    /// </summary>
    internal void Register(JObject prefill)
    {
        var dialog = Popup("DAFTAR CYVITEC", 400, 720, out var panel);
        var username = Dialogs.Field(panel, "Username", (string)prefill?["username"]); username.MaxLength = 32;
        var email = Dialogs.Field(panel, "Email", (string)prefill?["email"]); email.MaxLength = 160;
        var displayName = Dialogs.Field(panel, "Nama tampilan", (string)prefill?["displayName"]); displayName.MaxLength = 40;
        var password = AccountPassword(panel, "Sandi");
        var repeat = AccountPassword(panel, "Ulangi sandi");
        byte[] photo = null;
        var preview = new Image { Width = 96, Height = 96, Margin = new Thickness(6, 12, 6, 0), Visibility = Visibility.Collapsed };
        panel.Children.Add(preview);
        Dialogs.Action(panel, "PILIH FOTO (OPSIONAL)", () =>
        {
            var picked = PickSquareImage("ATUR FOTO");
            if (picked == null) return Task.CompletedTask;
            photo = picked;
            preview.Source = ChannelBitmap(photo); preview.Visibility = Visibility.Visible;
            return Task.CompletedTask;
        });
        Dialogs.Action(panel, "DAFTAR", async () =>
        {
            if (!Regex.IsMatch(username.Text.Trim(), "^[A-Za-z0-9_.]{3,32}$")) throw new InvalidOperationException("Username 3–32 karakter: huruf, angka, titik atau garis bawah.");
            if (!email.Text.Contains("@")) throw new InvalidOperationException("Masukkan email yang valid.");
            if (displayName.Text.Trim().Length == 0) throw new InvalidOperationException("Nama tampilan wajib diisi.");
            if (password.Password.Length < 8) throw new InvalidOperationException("Sandi minimal 8 karakter.");
            if (password.Password != repeat.Password) throw new InvalidOperationException("Ulangan sandi tidak sama.");
            var result = await window.Api.Call("/v1/auth/register", "POST", new { username = username.Text.Trim(), email = email.Text.Trim(), displayName = displayName.Text.Trim(), password = password.Password });
            // The account exists from here on: a failure while entering it goes to the status
            // line, and the form is not offered again.
            password.Clear(); repeat.Clear(); dialog.Close();
            await window.EnterRegisteredSession(result, photo);
        });
        Dialogs.Action(panel, "BATAL", () => ChannelClose(dialog));
        dialog.ShowDialog();
    }

    /// <summary>
    /// LOKASI PERANGKAT: the device location the user's devices last reported (the account's
    /// "location": consent and location) and the consent that lets others see it.
    /// </summary>
    internal void DeviceLocationSettings()
    {
        if (window.Api.User == null) { window.Status("Silakan masuk untuk mengatur lokasi perangkat."); return; }
        var id = (string)window.Api.User["id"];
        var dialog = Popup("LOKASI PERANGKAT", 420, 440, out var panel);
        var description = Line(panel, "", 14);
        var consent = new CheckBox { Content = "Izinkan lokasi perangkat ditampilkan kepada warga lain", Margin = new Thickness(6, 12, 6, 6) };
        Button map = null;
        void Render()
        {
            var data = window.Api.User?["location"] as JObject;
            description.Text = DeviceLocationProfile.Description(data);
            consent.IsChecked = DeviceLocationProfile.Consent(data);
            map.IsEnabled = DeviceLocationProfile.MapUrl(data) != null;
        }
        map = Dialogs.Action(panel, "BUKA PETA", () => { OpenMap(DeviceLocationProfile.MapUrl(window.Api.User?["location"] as JObject)); return Task.CompletedTask; });
        panel.Children.Add(consent);
        Line(panel, "Lokasi dikirim oleh aplikasi Cyvitec di perangkat Anda. Tanpa izin, lokasi tidak ditampilkan di mana pun.", 11, Brushes.LightGray);
        Dialogs.Action(panel, "SIMPAN", async () =>
        {
            await AccountWrite(id, "/v1/me/location", "PUT", new { consent = consent.IsChecked == true });
            Render();
            window.Status("Pengaturan lokasi tersimpan.");
        });
        Dialogs.Action(panel, "MUAT ULANG", async () => { await AccountAfterWrite(null); Render(); });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        Render();
        dialog.Show();
        _ = window.Run(async () => { await AccountAfterWrite(null); if (!dialog.IsClosed) Render(); });
    }

    /// <summary>Key of the signed-in account's address choices in AppSettings.AddressSources.</summary>
    string AddressKey => window.Settings.ChannelKey(window.Api.BaseUrl ?? "", (string)window.Api.User?["id"] ?? "");

    /// <summary>
    /// "device" or "profile": the choice made for this person, else the default stored under "*",
    /// else the profile address.
    /// </summary>
    internal string AddressChoice(string userId)
    {
        window.Settings.AddressSources.TryGetValue(AddressKey, out var choices);
        return (string)choices?[userId ?? "*"] ?? (string)choices?["*"] ?? "profile";
    }

    /// <summary>Stores the choice for a person, or the default when userId is "*".</summary>
    internal void ChooseAddress(string userId, string source)
    {
        if (!window.Settings.AddressSources.TryGetValue(AddressKey, out var choices)) window.Settings.AddressSources[AddressKey] = choices = new JObject();
        choices[userId] = source == "device" ? "device" : "profile";
        window.Settings.Save();
    }

    /// <summary>
    /// Roster rows show the device address when that source is chosen for the person and the
    /// person has consented; otherwise the profile address (UserRow.Detail's fallback).
    /// </summary>
    internal void ApplyAddress(UserRow row)
    {
        var device = AddressChoice(row.Id) == "device" ? ParticipantRules.Address(row.Data["location"] as JObject) : "";
        if (device.Length > 0) row.Data["wpfDeviceAddress"] = device; else row.Data.Remove("wpfDeviceAddress");
    }

    /// <summary>A click on a roster address: which address to show for this person.</summary>
    internal void AddressSource(UserRow row)
    {
        var data = row.Data["location"] as JObject;
        var device = ParticipantRules.Address(data);
        var dialog = Popup("SUMBER ALAMAT", 400, 400, out var panel);
        Line(panel, row.Name, 16);
        var profile = new RadioButton { GroupName = "address-source", Margin = new Thickness(6, 10, 6, 4), Content = new EmojiBlock { Text = "Alamat profil: " + ((string)row.Data["address"] is string a && a.Length > 0 ? a : "-"), TextWrapping = TextWrapping.Wrap } };
        var located = new RadioButton { GroupName = "address-source", Margin = new Thickness(6, 4, 6, 4), IsEnabled = device.Length > 0, Content = new EmojiBlock { Text = "Lokasi perangkat: " + (device.Length > 0 ? device : DeviceLocationProfile.Description(data)), TextWrapping = TextWrapping.Wrap } };
        (AddressChoice(row.Id) == "device" && device.Length > 0 ? located : profile).IsChecked = true;
        panel.Children.Add(profile); panel.Children.Add(located);
        if (DeviceLocationProfile.MapUrl(data) is string url) Dialogs.Action(panel, "BUKA PETA", () => { OpenMap(url); return Task.CompletedTask; });
        Dialogs.Action(panel, "SIMPAN", () =>
        {
            ChooseAddress(row.Id, located.IsChecked == true ? "device" : "profile");
            window.RenderCurrentRoster();
            dialog.Close();
            return Task.CompletedTask;
        });
        Dialogs.Action(panel, "BATAL", () => ChannelClose(dialog));
        dialog.Show();
    }

    /// <summary>NAIKKAN GRADE is offered to accounts for which the server keeps grade and points.</summary>
    internal static bool GradeExchangeVisible(JObject user) =>
        user?["grade"]?.Type is JTokenType.Integer && user["points"]?.Type is JTokenType.Integer;

    /// <summary>
    /// NAIKKAN GRADE: the server's offer for exchanging points for the next grade; the exchange is
    /// only sent when the server says it is possible.
    /// </summary>
    internal void GradeExchange()
    {
        if (window.Api.User == null) return;
        var id = (string)window.Api.User["id"];
        var dialog = Popup("NAIKKAN GRADE", 400, 360, out var panel);
        var state = Line(panel, "Memuat penawaran grade…", 14);
        var offerText = Line(panel, "", 12, Brushes.LightGray);
        JObject offer = null;
        Button exchange = null;
        async Task Load()
        {
            offer = await window.Api.Call("/v1/me/grade-exchange");
            if (dialog.IsClosed) return;
            var user = window.Api.User;
            state.Text = "Grade G " + ((long?)offer["grade"] ?? (long?)user?["grade"] ?? 0) + " · ★ " + ((long?)offer["points"] ?? (long?)user?["points"] ?? 0) + " poin";
            offerText.Text = offer["nextGrade"] == null || offer["nextGrade"].Type == JTokenType.Null ? "Grade tertinggi sudah tercapai."
                : "Naik ke G " + (long?)offer["nextGrade"] + " memerlukan " + ((long?)offer["cost"] ?? 0) + " poin." + ((bool?)offer["canExchange"] == true ? "" : " Poin belum mencukupi.");
            exchange.IsEnabled = (bool?)offer["canExchange"] == true;
        }
        exchange = Dialogs.Action(panel, "TUKAR POIN", async () =>
        {
            if ((bool?)offer?["canExchange"] != true) return;
            if (id != (string)window.Api.User?["id"]) throw new InvalidOperationException("Akun berubah.");
            await AccountAfterWrite(await window.Api.Call("/v1/me/grade-exchange", "POST", new { grade = (long?)offer["nextGrade"] }));
            window.Status("Grade dinaikkan.");
            await Load();
        });
        exchange.IsEnabled = false;
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
        _ = Load().ContinueWith(t => { if (t.Exception != null && !dialog.IsClosed) dialog.ReportError(Dialogs.Friendly(t.Exception.GetBaseException().Message)); }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// HADIR/SIBUK: a busy account asks for a reason first; returning to available is immediate.
    /// </summary>
    internal void Busy()
    {
        var user = window.Api.User;
        if (user == null) return;
        var id = (string)user["id"];
        async Task Send(string status, string reason)
        {
            await AccountWrite(id, "/v1/me/status", "PUT", new { presenceStatus = status, busyReason = reason });
            window.Status(status == "busy" ? "Status: SIBUK" : "Status: HADIR");
        }
        if ((string)user["presenceStatus"] == "busy") { _ = window.Run(() => Send("available", null)); return; }
        var dialog = Popup("SIBUK", 380, 380, out var panel);
        Line(panel, "Warga lain melihat Anda sedang sibuk. Efek VIP tidak ditampilkan selama sibuk.", 11, Brushes.LightGray);
        var reason = Dialogs.Field(panel, "Alasan (opsional)", (string)user["busyReason"]); reason.MaxLength = 60;
        var quick = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var text in new[] { "Dalam rapat", "Di perjalanan", "Di keramaian", "Istirahat" })
        {
            var chip = new Button { Content = text, Margin = new Thickness(6, 4, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
            chip.Click += (s, e) => reason.Text = text;
            quick.Children.Add(chip);
        }
        panel.Children.Add(quick);
        Dialogs.Action(panel, "SIBUK", async () => { await Send("busy", reason.Text.Trim()); dialog.Close(); });
        Dialogs.Action(panel, "BATAL", () => ChannelClose(dialog));
        dialog.Show();
    }

    /// <summary>"VIP aktif hingga …" or "VIP aktif tanpa batas waktu", from what the server reports.</summary>
    static string VipState(JObject user)
    {
        var until = VipExpiryText(user?["vipExpiresAt"]);
        return until.Length > 0 ? "VIP aktif hingga " + until : "VIP aktif tanpa batas waktu";
    }

    /// <summary>
    /// MEMBER VIP: the VIP state the server reports and, for an active VIP, the style it keeps
    /// (/v1/me/vip-style). Nothing is unlocked here: a non-VIP account only sees its state.
    /// </summary>
    internal void Vip()
    {
        var user = window.Api.User;
        if (user == null) { window.Status("Silakan masuk untuk membuka MEMBER VIP."); return; }
        var id = (string)user["id"];
        var dialog = Popup("MEMBER VIP", 440, 680, out var panel);
        bool active = (bool?)user["vipActive"] == true;
        Line(panel, active ? "♛ " + VipState(user) : "Akun ini belum menjadi member VIP.", 15, Brushes.Gold);
        if (!active)
        {
            Line(panel, "Status VIP diberikan oleh admin Cyvitec. Setelah aktif, warna nama, efek, mahkota dan aura dapat diatur di sini.", 12, Brushes.LightGray);
            Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
            dialog.Show();
            return;
        }
        var preview = new EmojiBlock { Text = (string)user["displayName"] ?? "", FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(6, 12, 6, 6) };
        panel.Children.Add(preview);
        string[] colors = { "", "cyan", "gold", "magenta", "lime", "orange", "white" };
        var color = AccountChoice(panel, "Warna nama", new[] { "Bawaan", "Cyan", "Emas", "Magenta", "Lime", "Oranye", "Putih" }, 0);
        var effect = AccountChoice(panel, "Efek nama", new[] { "Tanpa efek", "Denyut", "Geser", "Perbesar", "Goyang", "Warna berganti" }, 0);
        var crown = AccountChoice(panel, "Mahkota", new[] { "Tanpa mahkota", "Royal", "Ice", "Fire", "Forest", "Celestial", "Radio" }, 0);
        var aura = AccountChoice(panel, "Aura", new[] { "Tanpa aura", "Emas", "Cyan", "Magenta", "Lime", "Oranye", "Putih" }, 0);
        var entry = new CheckBox { Content = "Animasi saat masuk CH", Margin = new Thickness(6, 12, 6, 3) };
        var leave = new CheckBox { Content = "Animasi saat keluar CH", Margin = new Thickness(6, 3, 6, 3) };
        var badge = new CheckBox { Content = "Sembunyikan lencana VIP", Margin = new Thickness(6, 3, 6, 3) };
        panel.Children.Add(entry); panel.Children.Add(leave); panel.Children.Add(badge);
        void Preview()
        {
            var row = new UserRow { Data = new JObject { ["vipActive"] = true, ["vipNameColor"] = colors[Math.Max(0, color.SelectedIndex)] } };
            preview.Foreground = (Brush)new BrushConverter().ConvertFromString(row.Color);
            VipEffects.SetNameEffect(preview, Math.Max(0, effect.SelectedIndex));
        }
        color.SelectionChanged += (s, e) => Preview();
        effect.SelectionChanged += (s, e) => Preview();
        void Show(JObject style)
        {
            color.SelectedIndex = Math.Max(0, Array.IndexOf(colors, (string)style["textColor"] ?? ""));
            effect.SelectedIndex = Math.Min(5, Math.Max(0, (int?)style["nameEffect"] ?? 0));
            crown.SelectedIndex = Math.Min(6, Math.Max(0, (int?)style["crown"] ?? 0));
            aura.SelectedIndex = Math.Min(6, Math.Max(0, (int?)style["aura"] ?? 0));
            entry.IsChecked = ((int?)style["entryMotion"] ?? 0) > 0;
            leave.IsChecked = ((int?)style["leaveMotion"] ?? 0) > 0;
            badge.IsChecked = (bool?)style["badgeHidden"] == true;
            Preview();
        }
        Show(new JObject { ["textColor"] = user["vipNameColor"], ["nameEffect"] = user["vipNameEffect"], ["crown"] = user["vipCrown"], ["aura"] = user["vipAura"], ["badgeHidden"] = user["vipBadgeHidden"] });
        Dialogs.Action(panel, "SIMPAN GAYA VIP", async () =>
        {
            if (id != (string)window.Api.User?["id"]) throw new InvalidOperationException("Akun berubah.");
            await window.Api.Call("/v1/me/vip-style", "PATCH", new
            {
                textColor = colors[Math.Max(0, color.SelectedIndex)], nameEffect = Math.Max(0, effect.SelectedIndex), crown = Math.Max(0, crown.SelectedIndex), aura = Math.Max(0, aura.SelectedIndex),
                entryMotion = entry.IsChecked == true ? 1 : 0, leaveMotion = leave.IsChecked == true ? 1 : 0, badgeHidden = badge.IsChecked == true
            });
            await AccountAfterWrite(null);
            window.Status("Gaya VIP tersimpan.");
        });
        Dialogs.Action(panel, "TUTUP", () => ChannelClose(dialog));
        dialog.Show();
        _ = window.Run(async () =>
        {
            var style = (await window.Api.Call("/v1/me/vip-style"))["style"] as JObject;
            if (style != null && !dialog.IsClosed && id == (string)window.Api.User?["id"]) Show(style);
        });
    }

    /// <summary>
    /// The VIP expiry as an Indonesian date ("23 Oktober 2026") in local time, the same whatever
    /// the thread culture and whether the value arrives as text, as a parsed JSON date or as epoch
    /// milliseconds. A missing or unreadable value gives "".
    /// </summary>
    internal static string VipExpiryText(JToken value)
    {
        DateTimeOffset? time = null;
        switch (value?.Type)
        {
            case JTokenType.Date:
                // A parsed date without an offset means local time, as the same text does below.
                if (((JValue)value).Value is DateTimeOffset offset) time = offset;
                else
                {
                    var date = (DateTime)value;
                    time = new DateTimeOffset(date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Local) : date);
                }
                break;
            case JTokenType.Integer:
            case JTokenType.Float:
                double ms = (double)value;
                // The range .NET dates can hold, a day short at each end so local time fits too.
                if (ms >= -62135510400000d && ms <= 253402214400000d) time = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Truncate(ms));
                break;
            case JTokenType.String:
                // A date without a time ("2026-10-23") is UTC midnight as JavaScript reads it; a
                // date and time without an offset is local.
                var text = (string)value;
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}$") ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal, out var parsed)) time = parsed;
                break;
        }
        if (time == null) return "";
        DateTimeOffset local;
        try { local = time.Value.ToLocalTime(); }
        catch (ArgumentOutOfRangeException) { return ""; }
        return local.Day.ToString(CultureInfo.InvariantCulture) + " " + IndonesianMonths[local.Month - 1] + " " + local.Year.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The body of an admin's entitlement change. "vip" with an empty duration keeps the current
    /// expiry ({"vip": true}); with a duration it must be whole days from 1 to 36500
    /// ({"vipDays": n}). "member" ends VIP whatever the duration ({"vip": false}). Anything else
    /// raises InvalidOperationException.
    /// </summary>
    internal static JObject EntitlementChange(string kind, string duration)
    {
        var days = (duration ?? "").Trim();
        if (kind == "member") return new JObject { ["vip"] = false };
        if (kind != "vip") throw new InvalidOperationException("Jenis status tidak dikenal.");
        if (days.Length == 0) return new JObject { ["vip"] = true };
        int count = Regex.IsMatch(days, "^[0-9]{1,5}$") ? int.Parse(days, CultureInfo.InvariantCulture) : 0;
        if (count < 1 || count > 36500) throw new InvalidOperationException("Durasi VIP harus 1 sampai 36500 hari.");
        return new JObject { ["vipDays"] = count };
    }
}
