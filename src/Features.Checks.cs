/*
 * Self-checks for the partial Features class: each one drives real dialogs, menus and rules of the
 * WPF client and throws on the first mismatch. The static helpers at the top find controls by
 * walking the logical tree from a root, open a dialog and pick out the new window with a given
 * title, raise clicks, and wait either by polling (Until) or by pumping the dispatcher (Pump).
 * Most checks swap shared window state, such as the signed-in user, the active channel, the
 * directory loader or the settings, and put it back in a finally block. Only then do they write a
 * JSON result file, so a file appears only when every case passed. Some checks run purely on local
 * fixtures; others sign in to or call the test server and undo each change they make.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The self-checks of the Features screens and rules. Each drives the real screen or rule, throws
// on the first mismatch and writes its validation file only after passing.
sealed partial class Features
{
    /// <summary>
    /// Every failure message carries the same prefix and the case name, so the caller can see which
    /// named case stopped the run. The first false case ends the whole check.
    /// </summary>
    static void Require(bool passed, string name) { if (!passed) throw new Exception("Features check failed: " + name); }

    /// <summary>The root and every logical child below it; dialogs are searched before layout.</summary>
    static IEnumerable<DependencyObject> LogicalTree(DependencyObject root)
    {
        // The walk is depth-first and lazy: the root comes first, then each child's whole subtree
        // in turn. FirstOrDefault in the finders below therefore returns the earliest match in
        // tree order. Only DependencyObject children are followed, so plain strings held as
        // content are skipped.
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var node in LogicalTree(child)) yield return node;
    }
    /// <summary>The dialog with the title that open showed; fails when none opened.</summary>
    static DialogWindow Opened(Action open, string title)
    {
        // The windows already open are recorded first, so a dialog with the same title left over
        // from an earlier step is not mistaken for the new one.
        var before = Application.Current.Windows.OfType<DialogWindow>().ToList();
        open();
        // The open action must have added the dialog to Application.Current.Windows before it
        // returns. LastOrDefault prefers the most recently added new window, and closed windows
        // are ignored.
        return Application.Current.Windows.OfType<DialogWindow>().LastOrDefault(w => !before.Contains(w) && w.Title == title && !w.IsClosed)
            ?? throw new Exception("Features check failed: " + title + " did not open");
    }
    /// <summary>
    /// Only buttons whose Content is exactly the caption string match. Buttons holding other
    /// content never match, and the first match in tree order wins.
    /// </summary>
    static Button ButtonIn(DependencyObject root, string caption) =>
        LogicalTree(root).OfType<Button>().FirstOrDefault(b => b.Content as string == caption) ?? throw new Exception("Features check failed: no " + caption + " button");
    static bool HasButton(DependencyObject root, string caption) => LogicalTree(root).OfType<Button>().Any(b => b.Content as string == caption);
    /// <summary>
    /// Raises the routed Click event on the button itself, so its click handlers run at once
    /// without any mouse input.
    /// </summary>
    static void Click(ButtonBase button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    /// <summary>The text box that Dialogs.Field placed under the label.</summary>
    static TextBox FieldIn(DependencyObject root, string label)
    {
        // The tree is flattened once so that the label and the box after it can be found by
        // position. For example, nodes [TextBlock 'Status', TextBox] give at = 0 and then the
        // first TextBox after index 0. If no TextBox follows the label, First throws.
        var nodes = LogicalTree(root).ToList();
        // Labels are compared through EmojiText.PlainText, so the label's plain form must equal
        // the given string exactly.
        int at = nodes.FindIndex(n => n is TextBlock t && EmojiText.PlainText(t) == label);
        return at < 0 ? throw new Exception("Features check failed: no field " + label) : nodes.Skip(at + 1).OfType<TextBox>().First();
    }
    /// <summary>
    /// Sliders carry their label in Tag rather than in visible content, so the lookup goes by Tag.
    /// </summary>
    static Slider SliderIn(DependencyObject root, string label) => LogicalTree(root).OfType<Slider>().FirstOrDefault(s => Equals(s.Tag, label)) ?? throw new Exception("Features check failed: no slider " + label);
    static CheckBox CheckIn(DependencyObject root, string label) => LogicalTree(root).OfType<CheckBox>().FirstOrDefault(c => Equals(c.Content, label)) ?? throw new Exception("Features check failed: no choice " + label);
    /// <summary>
    /// Gives one entry per TextBlock in tree order, converted with EmojiText.PlainText. The checks
    /// then test membership or prefixes on this array.
    /// </summary>
    static string[] Texts(DependencyObject root) => LogicalTree(root).OfType<TextBlock>().Select(EmojiText.PlainText).ToArray();
    static string[] MenuHeaders(FrameworkElement anchor)
    {
        // An anchor without a context menu yields an empty array, so an expected sequence
        // comparison fails instead of throwing.
        var menu = anchor.ContextMenu; if (menu == null) return new string[0];
        // The menu the program built is closed before it is read, so no popup is left behind. Only
        // MenuItem entries are read, and each Header must be a string or the cast throws.
        menu.IsOpen = false;
        return menu.Items.OfType<MenuItem>().Select(i => (string)i.Header).ToArray();
    }
    /// <summary>Polls every 50 ms, letting the dispatcher run, for up to ten seconds.</summary>
    static async Task Until(Func<bool> condition, string name)
    {
        // The condition is tested before each wait, so a condition that is already true returns
        // without delay. The timeout is checked only after a false result, which allows about ten
        // seconds plus one 50 ms step. Awaiting Task.Delay lets the UI thread run bindings and the
        // program's async work between tests.
        for (var started = DateTime.UtcNow; !condition(); await Task.Delay(50))
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(10)) throw new Exception("Features check timed out: " + name);
    }
    /// <summary>Runs the dispatcher until the task ends, for the synchronous checks that must await the program's own async work.</summary>
    static void Pump(Task task)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The continuation is registered before the completion test, so a task that ends at any
        // point still clears frame.Continue. It runs on the default scheduler because the
        // dispatcher thread is occupied inside PushFrame.
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        // PushFrame runs a nested dispatcher loop on the calling thread. This lets the task's own
        // dispatcher continuations progress instead of deadlocking against a blocking wait.
        if (!task.IsCompleted) System.Windows.Threading.Dispatcher.PushFrame(frame);
        // Once the task has ended, this returns its outcome and rethrows any exception the task
        // stored.
        task.GetAwaiter().GetResult();
    }
    /// <summary>Puts the settings back as they were before a check, on disk and in the window.</summary>
    void RestoreSettings(JObject original)
    {
        // The snapshot is copied onto the existing Settings object rather than replacing it, so
        // references the window already holds see the restored values. Saving comes after the copy
        // so the disk gets the original values, and ApplySettings then pushes them into the UI.
        JsonConvert.PopulateObject(original.ToString(), window.Settings);
        window.Settings.Save(); window.ApplySettings();
    }
    /// <summary>
    /// Null entries and dialogs already closed by their own buttons are skipped, so this can run in
    /// finally blocks whichever step failed.
    /// </summary>
    static void CloseAll(params DialogWindow[] dialogs) { foreach (var dialog in dialogs) if (dialog != null && !dialog.IsClosed) dialog.Close(); }

    /// <summary>
    /// --policy-only: channel rights are explicit booleans; broadcast rooms are landing and radio
    /// rooms; KELOLA CH shows each part only to the holder of its right; moderation never reaches
    /// oneself or a higher role; creating channels needs admin.
    /// </summary>
    internal void CheckPolicyPermissions()
    {
        // The old user is kept so the finally block can put the real session back. Every dialog
        // opened is collected so it can be closed there.
        var cases = new JArray(); var oldUser = window.Api.User; var dialogs = new List<DialogWindow>();
        // The case name is added before Require, but cases is written out only after every case
        // has passed.
        void Case(bool passed, string name) { cases.Add(name); Require(passed, name); }
        try
        {
            // The permissions mix a true boolean, a false boolean and the string "true". The next
            // cases show that only a JSON boolean true grants a right.
            var channel = new JObject { ["slug"] = "policy", ["name"] = "CH POLICY", ["broadcastMode"] = true, ["permissions"] = new JObject { ["manage_policy"] = true, ["block_tx"] = false, ["kick_channel"] = "true" } };
            Case(Permission(channel, "manage_policy"), "granted right");
            // manage_host is absent from the object, and an empty channel has no permissions at
            // all; both count as denied.
            Case(!Permission(channel, "block_tx") && !Permission(channel, "kick_channel") && !Permission(channel, "manage_host") && !Permission(new JObject(), "manage_policy"), "false, textual and missing rights deny");
            // Either isLandingRoom or broadcastMode alone makes a broadcast room. A roomType of
            // ptt on its own does not, and neither does a null channel.
            Case(BroadcastRoom(new JObject { ["isLandingRoom"] = true }) && BroadcastRoom(new JObject { ["broadcastMode"] = true }) && !BroadcastRoom(new JObject { ["roomType"] = "ptt" }) && !BroadcastRoom(null), "landing and radio rooms broadcast");
            // This account has only the user role, so its channel powers come solely from the
            // channel's permissions object.
            window.Api.SetUser(new JObject { ["id"] = "policy-user", ["roles"] = new JArray("user") });
            Case(!window.CanCreateChannel, "ordinary account cannot create channels");
            var policy = Opened(() => ManageChannel(channel), "KELOLA CH"); dialogs.Add(policy);
            // With only manage_policy granted, the profile and TX takeover sections are absent;
            // their save buttons are what is checked.
            Case(HasButton(policy, "SIMPAN KEBIJAKAN") && !HasButton(policy, "SIMPAN PROFIL CH") && !HasButton(policy, "AMBIL ALIH SESI TX"), "manage_policy shows only the policy part");
            // The channel is a broadcast room (broadcastMode true), and without a right of its own
            // the hide-broadcasters choice must not be offered.
            Case(!LogicalTree(policy).OfType<CheckBox>().Any(c => Equals(c.Content, "Sembunyikan penyiar dari daftar")), "hide broadcasters needs its own right in a broadcast room");
            // A window count is used instead of Opened, because the expected outcome is that no
            // dialog appears at all; poll_channel alone is not a managing right.
            int open = Application.Current.Windows.Count;
            ManageChannel(new JObject { ["slug"] = "plain", ["permissions"] = new JObject { ["poll_channel"] = true } });
            Case(Application.Current.Windows.Count == open, "KELOLA CH stays closed without a managing right");
            // The signed-in id policy-user is placed among the occupants with the
            // channel_moderator role. The member targeted below has no roles.
            var moderator = new JObject { ["slug"] = "moderation", ["permissions"] = new JObject { ["block_tx"] = true, ["kick_channel"] = true },
                ["occupants"] = new JArray(new JObject { ["id"] = "policy-user", ["roles"] = new JArray("channel_moderator") }) };
            var member = new JObject { ["id"] = "member", ["roles"] = new JArray() };
            // Item1 of each action is its caption. The list must hold the TX block and then the
            // kick, with nothing for rights the channel does not grant.
            Case(MemberActions(moderator, member).Select(a => a.Item1).SequenceEqual(new[] { "BLOKIR TX", "KELUARKAN DARI CH" }), "moderator acts on a member with the granted rights only");
            // Setting txRestricted on the same member must turn the first action into the unblock
            // caption.
            member["txRestricted"] = true;
            Case(MemberActions(moderator, member)[0].Item1 == "BUKA BLOKIR TX", "restricted member offers the unblock");
            // An admin target and the moderator's own id must both yield an empty list, even
            // though the channel grants block_tx and kick_channel.
            Case(MemberActions(moderator, new JObject { ["id"] = "admin", ["roles"] = new JArray("admin") }).Count == 0 && MemberActions(moderator, new JObject { ["id"] = "policy-user" }).Count == 0, "no action on a higher role or on oneself");
            window.Api.SetUser(new JObject { ["id"] = "policy-admin", ["roles"] = new JArray("admin") });
            Case(window.CanCreateChannel, "admin can create channels");
            // With no user set, channel creation must be refused as well.
            window.Api.SetUser(null);
            Case(!window.CanCreateChannel, "signed-out client cannot create channels");
        }
        finally { window.Api.SetUser(oldUser); CloseAll(dialogs.ToArray()); }
        // This is reached only when no case threw, after the finally block has restored the user
        // and closed the dialogs. productionMutations is written as a fixed false.
        File.WriteAllText("policy-permissions-validation.json", new JObject { ["passed"] = true, ["cases"] = cases, ["productionMutations"] = false }.ToString());
    }

    /// <summary>
    /// Device locations are shown only with explicit consent, a real fix and in-range
    /// coordinates, and a resident's address line follows the source chosen for them. Returns
    /// the number of cases checked.
    /// </summary>
    internal int CheckProfileLocationData()
    {
        // count rises before each Require, so a successful run returns the number of Case calls,
        // which is ten in this method.
        int count = 0;
        void Case(bool passed, string name) { count++; Require(passed, name); }
        // consent and latitude are JToken so the cases can pass a boolean or a string, and a
        // number or a string, to probe the type checks. mock and accuracyMeters feed the mock
        // filter and the accuracy text.
        JObject Location(JToken consent, JToken latitude, bool mock = false) => new()
        {
            ["consent"] = consent,
            ["location"] = new JObject { ["latitude"] = latitude, ["longitude"] = 106.8, ["countryCode"] = "id", ["city"] = "Bandung", ["locality"] = "Bandung", ["provinceName"] = "Jawa Barat", ["countryName"] = "Indonesia", ["mock"] = mock, ["accuracyMeters"] = 12 }
        };
        // The expected line opens with the flag and names Bandung once, although city and locality
        // both hold it, then adds province and country.
        Case(ParticipantRules.Address(Location(true, -6.9)) == "🇮🇩 Bandung, Jawa Barat, Indonesia", "address with flag, repeated city once");
        // The string "true" counts as no consent: the address is empty and the description reports
        // that consent has not been given.
        Case(ParticipantRules.Address(Location("true", -6.9)) == "" && DeviceLocationProfile.Description(Location("true", -6.9)) == "Belum diizinkan", "only boolean consent counts");
        Case(ParticipantRules.Address(Location(true, -6.9, true)) == "", "mock location hidden");
        // A latitude sent as a string and one of 91, outside -90..90, both give no map link.
        Case(DeviceLocationProfile.MapUrl(Location(true, "-6.9")) == null && DeviceLocationProfile.MapUrl(Location(true, 91)) == null, "string and out-of-range latitude refused");
        // For -6.9 and 106.8, the link puts both numbers in q, joined by a URL-encoded comma
        // (%2C).
        Case(DeviceLocationProfile.MapUrl(Location(true, -6.9)) == "https://www.google.com/maps?q=-6.9%2C106.8", "map link from a valid fix");
        // The description of a valid fix carries the 12 m accuracy; a null location gives the
        // cannot-load text.
        Case(DeviceLocationProfile.Description(Location(true, -6.9)).Contains("akurasi ±12 m") && DeviceLocationProfile.Description(null) == "Lokasi belum dapat dimuat.", "location description");
        // The address sources are snapshotted as a JSON string, a copy that the later
        // ChooseAddress calls cannot alter.
        var oldUser = window.Api.User; var oldSources = JsonConvert.SerializeObject(window.Settings.AddressSources);
        try
        {
            // Sets a signed-in viewer whose id differs from the resident's.
            window.Api.SetUser(new JObject { ["id"] = "location-viewer" });
            var row = new UserRow { Data = new JObject { ["id"] = "resident", ["address"] = "Alamat profil", ["location"] = Location(true, -6.9) } };
            // With no stored choice for the resident, Detail keeps the profile address even though
            // a consented device location exists.
            ApplyAddress(row);
            Case(row.Detail == "Alamat profil", "profile address by default");
            // Choosing the device source for this id must switch Detail to the formatted device
            // address.
            ChooseAddress("resident", "device"); ApplyAddress(row);
            Case(row.Detail == "🇮🇩 Bandung, Jawa Barat, Indonesia", "chosen device address shown");
            // With consent set to false, the device choice stays, but Detail falls back to the
            // profile address.
            row.Data["location"] = Location(false, -6.9); ApplyAddress(row);
            Case(row.Detail == "Alamat profil", "withdrawn consent falls back to the profile address");
            // The "*" choice sets the default for everyone. The resident's own profile choice,
            // made afterwards, overrides it only for that id.
            ChooseAddress("*", "device"); ChooseAddress("resident", "profile");
            Case(AddressChoice("resident") == "profile" && AddressChoice("someone-else") == "device", "per-person choice over the default");
        }
        finally { window.Api.SetUser(oldUser); window.Settings.AddressSources = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(oldSources); window.Settings.Save(); }
        return count;
    }

    /// <summary>
    /// The account forms of the latest client: AKUN refuses an empty name before asking the
    /// server, SIBUK fills its reason from the quick choices, and MEMBER VIP unlocks nothing for
    /// an account the server does not report as VIP.
    /// </summary>
    internal void CheckLatestForms()
    {
        // All three dialogs stay open until the finally block, so each later dialog opens
        // alongside the earlier ones.
        var oldUser = window.Api.User; var dialogs = new List<DialogWindow>();
        try
        {
            // vipActive false and presenceStatus available set up the non-VIP, not-busy account
            // that the forms are checked against.
            window.Api.SetUser(new JObject { ["id"] = "forms", ["username"] = "forms", ["displayName"] = "Warga Formulir", ["roles"] = new JArray("user"), ["presenceStatus"] = "available", ["vipActive"] = false });
            var profile = Opened(Profile, "AKUN"); dialogs.Add(profile);
            // The name is spaces only, so the form must treat a blank name as empty.
            FieldIn(profile, "Nama tampilan").Text = "   ";
            Click(ButtonIn(profile, "SIMPAN"));
            // The template is applied explicitly so that its Error part exists before FindName
            // looks it up.
            profile.ApplyTemplate();
            // The dialog must stay open and show the error text, read from the template part named
            // Error.
            Require(!profile.IsClosed && (profile.Template.FindName("Error", profile) as TextBlock)?.Text == "Nama tampilan wajib diisi.", "AKUN requires a display name");
            var busy = Opened(Busy, "SIBUK"); dialogs.Add(busy);
            // Clicking a quick choice must copy its caption into the reason field, and that field
            // must be limited to 60 characters.
            Click(ButtonIn(busy, "Di keramaian"));
            Require(FieldIn(busy, "Alasan (opsional)").Text == "Di keramaian" && FieldIn(busy, "Alasan (opsional)").MaxLength == 60, "SIBUK quick reason");
            var vip = Opened(Vip, "MEMBER VIP"); dialogs.Add(vip);
            // Three things are checked: the not-VIP notice is shown, there is no save button, and
            // there is no ComboBox for picking a style.
            Require(Texts(vip).Contains("Akun ini belum menjadi member VIP.") && !HasButton(vip, "SIMPAN GAYA VIP") && !LogicalTree(vip).OfType<ComboBox>().Any(), "MEMBER VIP unlocks nothing for a non-VIP account");
        }
        finally { CloseAll(dialogs.ToArray()); window.Api.SetUser(oldUser); }
    }

    /// <summary>
    /// The latest account reads against the API at the window's server (signed in with the
    /// comparison account): LOKASI PERANGKAT shows what /v1/me reports, NAIKKAN GRADE shows the
    /// server's offer and enables the exchange only when the server allows it, and MEMBER VIP shows
    /// the state the server reports. Nothing is written.
    /// </summary>
    internal async Task CheckLatestApi()
    {
        // Signs in at the current BaseUrl, so the screens below read that account's data from the
        // server.
        await window.Api.Login(window.Api.BaseUrl, "comparison", "local-test-only", false);
        var dialogs = new List<DialogWindow>();
        try
        {
            var location = Opened(DeviceLocationSettings, "LOKASI PERANGKAT"); dialogs.Add(location);
            // The screen fills its text after it opens. The check polls until one of its lines
            // equals the description built from the signed-in user's location.
            await Until(() => Texts(location).Contains(DeviceLocationProfile.Description(window.Api.User?["location"] as JObject)), "device location from /v1/me");
            // The screen's single CheckBox must match the consent of the same location object; a
            // null location is passed to Consent as well.
            Require(LogicalTree(location).OfType<CheckBox>().Single().IsChecked == DeviceLocationProfile.Consent(window.Api.User?["location"] as JObject), "location consent as reported");
            // The grade screen is opened only when the program itself would show it for this user.
            if (GradeExchangeVisible(window.Api.User))
            {
                var grade = Opened(GradeExchange, "NAIKKAN GRADE"); dialogs.Add(grade);
                // The offer is requested separately so the button state can be compared with
                // canExchange; a missing or null canExchange counts as not allowed.
                var offer = await window.Api.Call("/v1/me/grade-exchange");
                // Waits until a line starting with "Grade G" has been rendered, which shows that
                // the offer has loaded.
                await Until(() => Texts(grade).Any(t => t.StartsWith("Grade G", StringComparison.Ordinal)), "grade offer shown");
                Require(ButtonIn(grade, "TUKAR POIN").IsEnabled == ((bool?)offer["canExchange"] == true), "exchange enabled only as the server allows");
            }
            // A missing or null vipActive counts as not VIP, in which case the save button must be
            // absent.
            bool reportedVip = (bool?)window.Api.User?["vipActive"] == true;
            var vip = Opened(Vip, "MEMBER VIP"); dialogs.Add(vip);
            Require(HasButton(vip, "SIMPAN GAYA VIP") == reportedVip, "VIP style only for a VIP the server reports");
        }
        finally { CloseAll(dialogs.ToArray()); }
    }

    /// <summary>
    /// --own-only: the signed-in account changes itself through its own screens against the test
    /// server (status text in AKUN, SIBUK and back, location consent), each answer shown at once,
    /// and every change is put back.
    /// </summary>
    internal async Task CheckOwnAccountOperations()
    {
        // A signed-in user is required. The deep clone keeps the status, presence, busy reason and
        // location as they were before any change.
        var cases = new JArray(); var before = (JObject)window.Api.User!.DeepClone();
        string id = (string)before["id"];
        // Each call opens a new AKUN dialog, types the status and saves. It then polls until the
        // user object carries exactly that text, with a missing statusText counting as empty.
        async Task SaveStatus(string status)
        {
            var dialog = Opened(Profile, "AKUN");
            FieldIn(dialog, "Status").Text = status; Click(ButtonIn(dialog, "SIMPAN"));
            await Until(() => ((string)window.Api.User?["statusText"] ?? "") == status, "profile status saved");
        }
        // The Ticks suffix makes the text differ from any stored status, so the wait cannot pass
        // on the old value.
        await SaveStatus("Uji operasi akun " + DateTime.UtcNow.Ticks); cases.Add("AKUN saves the status text");
        await SaveStatus((string)before["statusText"] ?? ""); cases.Add("AKUN restores the status text");
        // An account that starts busy is first returned to present by calling Busy() once, so the
        // busy step below starts from a known state.
        if ((string)before["presenceStatus"] == "busy") { Busy(); await Until(() => (string)window.Api.User?["presenceStatus"] != "busy", "HADIR"); }
        async Task GoBusy(string reason)
        {
            var busy = Opened(Busy, "SIBUK");
            FieldIn(busy, "Alasan (opsional)").Text = reason; Click(ButtonIn(busy, "SIBUK"));
            // Both presence and reason must match. A missing busyReason counts as empty, so an
            // empty original reason can also be restored.
            await Until(() => (string)window.Api.User?["presenceStatus"] == "busy" && ((string)window.Api.User?["busyReason"] ?? "") == reason, "SIBUK with reason");
        }
        await GoBusy("Di perjalanan");
        // Calling Busy() while busy returns the account to present, as the wait on the next line
        // expects.
        Busy();
        await Until(() => (string)window.Api.User?["presenceStatus"] != "busy", "HADIR returns at once");
        // A busy start is put back with its original reason.
        if ((string)before["presenceStatus"] == "busy") await GoBusy((string)before["busyReason"] ?? "");
        cases.Add("SIBUK and HADIR");
        // The consent is flipped and then set back: for an original consent of true, the loop
        // saves false and then true.
        bool consent = DeviceLocationProfile.Consent(before["location"] as JObject);
        foreach (bool wanted in new[] { !consent, consent })
        {
            var location = Opened(DeviceLocationSettings, "LOKASI PERANGKAT");
            // The screen reloads the account once it opens; the change follows that reload.
            await Task.Delay(500);
            var box = LogicalTree(location).OfType<CheckBox>().Single(); box.IsChecked = wanted;
            Click(ButtonIn(location, "SIMPAN"));
            // Polls the signed-in user's location until its consent equals the value just saved.
            await Until(() => DeviceLocationProfile.Consent(window.Api.User?["location"] as JObject) == wanted, "location consent " + wanted);
            CloseAll(location);
        }
        cases.Add("location consent changed and restored");
        // The whole run must stay on one account id.
        Require((string)window.Api.User?["id"] == id, "same account throughout");
        File.WriteAllText("own-account-operations-validation.json", new JObject { ["passed"] = true, ["cases"] = cases, ["restored"] = true }.ToString());
    }

    /// <summary>
    /// --operation-ui-only and --operations-only: the person menus offer what the signed-in role
    /// may do. Compared with user-operation-reference-cases.json when present.
    /// </summary>
    internal void CheckUserOperationReference()
    {
        // The user and active channel are kept for restoring; compared counts the fixture cases
        // for the result file.
        var oldUser = window.Api.User; var oldActive = window.Active; int compared = 0;
        // One detached Border serves as the anchor for every menu; each Menu call builds on it and
        // MenuHeaders reads the result back.
        var anchor = new Border();
        string[] Menu(JObject self, JObject channel, JObject person, bool directory)
        {
            // The user and active channel are set first because the menus are built against them.
            window.Api.SetUser(self); window.Active = channel;
            if (directory) DirectoryMenu(anchor, new UserRow { Data = person }, channel); else UserMenu(anchor, new UserRow { Data = person });
            return MenuHeaders(anchor);
        }
        try
        {
            // The operator's rights come only from this channel's permissions, since the account's
            // roles hold just user.
            var channel = new JObject { ["slug"] = "operations", ["name"] = "CH OPERASI", ["canJoin"] = true, ["permissions"] = new JObject { ["block_tx"] = true, ["block_rx"] = true, ["kick_channel"] = true } };
            // The member lists userCode in metadataVisible; the roster menus below include SALIN
            // UID for this member.
            var member = new JObject { ["id"] = "member", ["displayName"] = "Warga", ["roles"] = new JArray(), ["userCode"] = "SB-000001", ["metadataVisible"] = new JArray("userCode") };
            var operatorUser = new JObject { ["id"] = "operator", ["roles"] = new JArray("user") };
            // In the roster menu, moderation is gathered under KELOLA WARGA… as the last entry.
            // The directory menu below lists the block and kick actions themselves instead.
            Require(Menu(operatorUser, channel, member, false).SequenceEqual(new[] { "LIHAT PROFIL", "KIRIM PESAN", "KIRIM LIKE", "COLEK", "SUMBER ALAMAT", "SALIN UID", "KELOLA WARGA…" }), "moderator's roster menu");
            Require(Menu(operatorUser, channel, member, true).SequenceEqual(new[] { "LIHAT PROFIL", "KIRIM PESAN", "BLOKIR TX", "BLOKIR RX", "KELUARKAN DARI CH" }), "moderator's directory menu");
            Require(Menu(operatorUser, new JObject { ["slug"] = "plain", ["permissions"] = new JObject() }, member, false).SequenceEqual(new[] { "LIHAT PROFIL", "KIRIM PESAN", "KIRIM LIKE", "COLEK", "SUMBER ALAMAT", "SALIN UID" }), "no moderation without rights");
            // A person with the operator's own id gets only the profile and address-source
            // entries.
            Require(Menu(operatorUser, channel, operatorUser, false).SequenceEqual(new[] { "LIHAT PROFIL", "SUMBER ALAMAT" }), "own menu");
            Require(!Menu(operatorUser, channel, new JObject { ["id"] = "jingle", ["jingle"] = true }, false).Contains("KIRIM PESAN"), "no message to a jingle");
            // null! passes a null user, the signed-out case. Messaging, liking and poking drop
            // out, but copying the UID remains.
            Require(Menu(null!, new JObject { ["slug"] = "plain", ["permissions"] = new JObject() }, member, false).SequenceEqual(new[] { "LIHAT PROFIL", "SUMBER ALAMAT", "SALIN UID" }), "signed-out menu");
            // The fixture is optional and is read from the working directory. Without it, only the
            // built-in cases run and referenceCases is 0.
            var path = Path.Combine(Environment.CurrentDirectory, "user-operation-reference-cases.json");
            if (File.Exists(path))
            {
                var fixture = JObject.Parse(File.ReadAllText(path));
                foreach (JObject c in (JArray)fixture["cases"]!)
                {
                    // Each case gives self, channel, person and directory. A missing or false
                    // directory value builds the roster menu.
                    var actual = Menu((JObject)c["self"]!, (JObject)c["channel"]!, (JObject)c["person"]!, (bool?)c["directory"] == true);
                    // Captions must match the case's expected list in order. The error names the
                    // zero-based case index and the captions that were actually built.
                    if (!actual.SequenceEqual(((JArray)c["expected"]!).Values<string>())) throw new Exception("User operations differ from Electron at case " + compared + ": " + string.Join(", ", actual));
                    compared++;
                }
            }
        }
        finally { window.Api.SetUser(oldUser); window.Active = oldActive; }
        File.WriteAllText("user-operation-reference-validation.json", new JObject { ["passed"] = true, ["referenceCases"] = compared }.ToString());
    }

    /// <summary>
    /// --operations-only: on the test server's active channel, each moderation the account may do
    /// on another resident is done and undone through the program's own requests, and the
    /// directory shows each result.
    /// </summary>
    internal async Task CheckUserOperationWorkflows()
    {
        // An active channel and a signed-in user are required. The slug and own id are fixed here,
        // and the channel is looked up again after every refresh.
        string slug = (string)window.Active!["slug"], self = (string)window.Api.User!["id"]; var cases = new JArray();
        await window.Refresh();
        // Each call re-reads the channel from the latest ChannelSnapshot, so the flags seen after
        // Refresh are current. It throws if the channel has left the directory.
        JObject Channel() => window.ChannelSnapshot.FirstOrDefault(c => (string)c["slug"] == slug) ?? throw new Exception("Features check failed: test channel left the directory");
        JObject Person(string id) => (Channel()["occupants"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(p => (string)p["id"] == id) ?? throw new Exception("Features check failed: resident left the test channel");
        // The target is the first other occupant for whom MemberActions offers block-tx or
        // block-rx; Item2 of each action is its code.
        var target = (Channel()["occupants"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(p => (string)p["id"] != self && MemberActions(Channel(), p).Any(a => a.Item2 is "block-tx" or "block-rx"))
            ?? throw new Exception("Features check failed: the test channel has no resident this account may block");
        string targetId = (string)target["id"];
        foreach (var (action, flag) in new[] { ("block-tx", "txRestricted"), ("block-rx", "rxRestricted") })
        {
            // An action this account cannot take on the resident is skipped rather than failing.
            if (MemberActions(Channel(), Person(targetId)).All(a => a.Item2 != action)) continue;
            // A missing flag counts as false. The inner loop first sets the flag to the opposite
            // of was and then back to was, leaving the resident as found.
            bool was = (bool?)Person(targetId)[flag] == true;
            foreach (bool expected in new[] { !was, was })
            {
                // The entry is fetched afresh on each pass, so Moderate receives the current
                // channel, person and Item3 for the state reached so far.
                var entry = MemberActions(Channel(), Person(targetId)).First(a => a.Item2 == action);
                await Moderate(Channel(), Person(targetId), entry.Item2, entry.Item3);
                await window.Refresh();
                // The message tells whether the change or the undo failed; expected equal to was
                // marks the undo pass.
                Require(((bool?)Person(targetId)[flag] == true) == expected, action + (expected == was ? " is undone" : " changes the resident"));
            }
            cases.Add(action);
        }
        File.WriteAllText("user-operation-workflows-validation.json", new JObject { ["passed"] = true, ["cases"] = cases, ["restored"] = true }.ToString());
    }

    /// <summary>
    /// --profiles-only: the profile card shows only what the server lets others see (UID only
    /// when listed as visible, location only with consent), the badges a resident holds, and the
    /// actions that fit whose card it is. Compared with user-profile-reference-cases.json when
    /// present (each case lists lines that must and must not show).
    /// </summary>
    internal void CheckUserProfileReference()
    {
        // Only the user is swapped here; each card dialog is closed inside Card.
        var oldUser = window.Api.User; int compared = 0;
        string[] Card(JObject person, string title = "PROFIL WARGA")
        {
            // The card opens from a UserRow wrapping the person object, and the dialog title must
            // match (PROFIL WARGA by default).
            var dialog = Opened(() => UserProfile(new UserRow { Data = person }), title);
            // The lines are the plain texts plus the string captions of all buttons; null entries
            // from non-string contents are dropped.
            var lines = Texts(dialog).Concat(LogicalTree(dialog).OfType<Button>().Select(b => b.Content as string)).Where(t => t != null).ToArray();
            CloseAll(dialog);
            return lines;
        }
        try
        {
            window.Api.SetUser(new JObject { ["id"] = "viewer", ["roles"] = new JArray("user") });
            // A UID and a location both exist, but metadataVisible is absent and consent is false,
            // so neither may show.
            var person = new JObject { ["id"] = "resident", ["displayName"] = "Warga Profil", ["userCode"] = "SB-000152", ["address"] = "Desa Contoh", ["bio"] = "Bio warga",
                ["location"] = new JObject { ["consent"] = false, ["location"] = new JObject { ["latitude"] = -6.9, ["longitude"] = 106.8 } } };
            var lines = Card(person);
            Require(!lines.Any(l => l.Contains("SB-000152")) && !lines.Any(l => l.StartsWith("Lokasi perangkat", StringComparison.Ordinal)), "hidden UID and location without consent stay hidden");
            // The address shows with its label prefix and the bio as is. Someone else's card
            // offers a message button but no profile edit.
            Require(lines.Contains("Alamat: Desa Contoh") && lines.Contains("Bio warga") && lines.Contains("KIRIM PESAN") && !lines.Contains("EDIT PROFIL"), "other resident's card");
            // Making userCode visible and giving consent must bring the UID line, a location line
            // and the map button.
            person["metadataVisible"] = new JArray("userCode"); person["location"]!["consent"] = true;
            lines = Card(person);
            Require(lines.Contains("UID SB-000152") && lines.Any(l => l.StartsWith("Lokasi perangkat: ", StringComparison.Ordinal)) && lines.Contains("BUKA PETA"), "visible UID and consented location");
            Require(!Card(new JObject { ["id"] = "jingle", ["displayName"] = "Jingle", ["jingle"] = true }).Contains("KIRIM PESAN"), "no message to a jingle");
            // A person with the viewer's own id must get the edit button.
            Require(Card(new JObject { ["id"] = "viewer", ["displayName"] = "Saya" }).Contains("EDIT PROFIL"), "own card edits the profile");
            var path = Path.Combine(Environment.CurrentDirectory, "user-profile-reference-cases.json");
            if (File.Exists(path))
                foreach (JObject c in (JArray)JObject.Parse(File.ReadAllText(path))["cases"]!)
                {
                    lines = Card((JObject)c["user"]!);
                    // missing collects expected lines absent from the card as well as forbidden
                    // lines present on it. Either list may be left out of a case.
                    var missing = ((JArray?)c["shown"] ?? new JArray()).Values<string>().Where(t => !lines.Contains(t)).Concat(((JArray?)c["hidden"] ?? new JArray()).Values<string>().Where(t => lines.Contains(t))).ToList();
                    if (missing.Count > 0) throw new Exception("Profile card differs from Electron at case " + compared + ": " + string.Join(", ", missing));
                    compared++;
                }
        }
        finally { window.Api.SetUser(oldUser); }
        File.WriteAllText("user-profile-reference-validation.json", new JObject { ["passed"] = true, ["referenceCases"] = compared }.ToString());
    }

    /// <summary>
    /// --online-only: ONLINE USERS lists every resident of the directory once, without jingles,
    /// sorted by name, and its search matches name, username and UID. Compared with
    /// online-reference-cases.json when present (a directory and the names it must list).
    /// </summary>
    internal void CheckOnlineReference()
    {
        // The directory loader is swapped for fixtures, so the original DirectoryFetch is restored
        // in finally.
        var oldUser = window.Api.User; var oldFetch = window.DirectoryFetch; int compared = 0;
        string[] Listed(JObject directory, string query = "")
        {
            // Each load returns a fresh deep copy, so nothing the program does to the directory
            // changes the fixture for the next call.
            window.DirectoryFetch = _ => Task.FromResult((JObject)directory.DeepClone());
            // Pump waits for the refresh synchronously while letting the dispatcher run.
            Pump(window.Refresh());
            var dialog = Opened(Online, "ONLINE USERS");
            // Setting the search text filters the list before it is read.
            FieldIn(dialog, "Cari nama, username atau UID").Text = query;
            // Names are read from the UserRow held in each list line's Tag.
            var names = LogicalTree(dialog).OfType<ListBox>().Single().Items.OfType<FrameworkElement>().Select(line => ((UserRow)line.Tag).Name).ToArray();
            CloseAll(dialog);
            return names;
        }
        // username equals the id, and code may be null for people without a UID.
        JObject Person(string id, string name, string code = null, bool jingle = false) => new() { ["id"] = id, ["displayName"] = name, ["username"] = id, ["userCode"] = code, ["jingle"] = jingle };
        try
        {
            window.Api.SetUser(new JObject { ["id"] = "online-viewer", ["roles"] = new JArray("user") });
            // Ani sits in both channels and the jingle radio in the first. The expected list is
            // therefore Ani, Budi, Citra: one entry each, the jingle left out, sorted by name.
            var directory = new JObject { ["channels"] = new JArray(
                new JObject { ["slug"] = "one", ["name"] = "CH SATU", ["canJoin"] = true, ["occupants"] = new JArray(Person("b", "Budi", "SB-2"), Person("radio", "Jingle", null, true), Person("a", "Ani", "SB-1")) },
                new JObject { ["slug"] = "two", ["name"] = "CH DUA", ["canJoin"] = true, ["occupants"] = new JArray(Person("a", "Ani", "SB-1"), Person("c", "Citra", "SB-3")) }) };
            Require(Listed(directory).SequenceEqual(new[] { "Ani", "Budi", "Citra" }), "each resident once, sorted, jingles left out");
            // "sb-3" must find UID SB-3 and "BUD" must find Budi, so matching ignores case.
            Require(Listed(directory, "sb-3").SequenceEqual(new[] { "Citra" }) && Listed(directory, "BUD").SequenceEqual(new[] { "Budi" }), "search by UID and name");
            var path = Path.Combine(Environment.CurrentDirectory, "online-reference-cases.json");
            if (File.Exists(path))
                foreach (JObject c in (JArray)JObject.Parse(File.ReadAllText(path))["cases"]!)
                {
                    // A missing query means an empty search.
                    var actual = Listed((JObject)c["directory"]!, (string?)c["query"] ?? "");
                    if (!actual.SequenceEqual(((JArray)c["expected"]!).Values<string>())) throw new Exception("ONLINE USERS differs from Electron at case " + compared + ": " + string.Join(", ", actual));
                    compared++;
                }
        }
        finally { window.DirectoryFetch = oldFetch; window.Api.SetUser(oldUser); }
        File.WriteAllText("online-reference-validation.json", new JObject { ["passed"] = true, ["referenceCases"] = compared }.ToString());
    }

    /// <summary>
    /// A device stays chosen by its name: a reordered list finds it at its new place, an
    /// unplugged device falls back to the default without losing the choice, and saving the
    /// settings with the device untouched keeps the stored name for when it returns.
    /// </summary>
    internal Task CheckDevicePersistence()
    {
        // The whole settings object is snapshotted before the check writes test devices to disk.
        var original = JObject.FromObject(window.Settings);
        try
        {
            // ResolveDevice takes the stored index, the stored name and the current list. USB Mic
            // stored at 0 must be found at index 1 of the reordered list.
            Require(AppSettings.ResolveDevice(0, "USB Mic", new[] { "Laptop Mic", "USB Mic" }) == 1, "reordered device found by name");
            // The name is absent from the list, so -1 (the default device) is expected.
            Require(AppSettings.ResolveDevice(1, "USB Mic", new[] { "Laptop Mic" }) == -1, "unplugged device uses the default");
            // Without a name, the stored index stands if it lies within the list (2 of three
            // items) and becomes -1 otherwise (5 of one).
            Require(AppSettings.ResolveDevice(2, null, new[] { "A", "B", "C" }) == 2 && AppSettings.ResolveDevice(5, null, new[] { "A" }) == -1, "nameless index kept only while it exists");
            var s = window.Settings;
            // Devices 7 and 8 are saved with their names before the dialog opens. The dialog is
            // then saved without touching them.
            s.InputDevice = 7; s.InputDeviceName = "Mikrofon uji (dicabut)"; s.OutputDevice = 8; s.OutputDeviceName = "Speaker uji (dicabut)"; s.Save();
            var dialog = Settings(0);
            Click(ButtonIn(dialog, "SIMPAN"));
            // Reloading from disk shows what SIMPAN actually stored, not just the values in
            // memory.
            var reopened = AppSettings.Load();
            Require(dialog.IsClosed && reopened.InputDevice == 7 && reopened.InputDeviceName == "Mikrofon uji (dicabut)" && reopened.OutputDevice == 8 && reopened.OutputDeviceName == "Speaker uji (dicabut)", "saving with an unplugged device keeps it for the replug");
        }
        finally { RestoreSettings(original); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// PENGATURAN's five volume faders follow the main window's audio panel and drive it; BATAL
    /// puts the saved levels back and SIMPAN keeps them.
    /// </summary>
    internal Task CheckEffectSettings()
    {
        var original = JObject.FromObject(window.Settings);
        try
        {
            // Setting the main cue fader and saving gives a known stored level to compare BATAL
            // against.
            window.CueVolume.Value = 50; window.Settings.Save();
            double savedCue = window.Settings.CueVolume;
            var dialog = Settings(0);
            // The other four faders must exist; SliderIn throws for a missing one.
            foreach (var label in new[] { "Speaker (RX)", "Mikrofon", "Suara TX", "Suara reaksi" }) SliderIn(dialog, label);
            var cue = SliderIn(dialog, "Bunyi TX / PM");
            window.CueVolume.Value = 30;
            // An empty Invoke at DataBind priority lets pending binding updates run before the
            // dialog fader is read.
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.DataBind);
            Require(cue.Value == 30, "main panel change shows in the dialog");
            cue.Value = 70;
            // The dialog fader must move the main fader to the same position, while the stored
            // CueVolume is the scaled AudioScale.VolumePercent(70).
            Require(window.CueVolume.Value == 70 && Math.Abs(window.Settings.CueVolume - AudioScale.VolumePercent(70)) < 1e-6, "dialog fader drives the main panel");
            Click(ButtonIn(dialog, "BATAL"));
            // The level is checked in memory and on disk, and the dialog must have closed.
            Require(dialog.IsClosed && window.Settings.CueVolume == savedCue && AppSettings.Load().CueVolume == savedCue, "BATAL restores the saved cue level");
            dialog = Settings(0);
            SliderIn(dialog, "Suara reaksi").Value = 40;
            Click(ButtonIn(dialog, "SIMPAN"));
            // A missing ReactionVolume reads as -1, which cannot match the scaled level.
            Require(Math.Abs((AppSettings.Load().ReactionVolume ?? -1) - AudioScale.VolumePercent(40)) < 1e-6, "SIMPAN stores the reaction level");
        }
        finally { RestoreSettings(original); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lightweight mode from PENGATURAN: BATAL changes nothing, SIMPAN stores it and applies it to
    /// the presentation. It is left on for the lightweight check that follows.
    /// </summary>
    internal Task CheckLightweightSettings()
    {
        // The check starts with lightweight mode off, saved and applied, so both outcomes below
        // can be observed.
        window.Settings.LightweightMode = false; window.Settings.Save(); window.ApplySettings();
        var dialog = Settings(2);
        CheckIn(dialog, "Mode ringan (tanpa animasi)").IsChecked = true;
        Click(ButtonIn(dialog, "BATAL"));
        // The state is checked in memory, on disk and in PresentationPolicy.
        Require(!window.Settings.LightweightMode && !AppSettings.Load().LightweightMode && !PresentationPolicy.Lightweight, "BATAL keeps animations on");
        dialog = Settings(2);
        CheckIn(dialog, "Mode ringan (tanpa animasi)").IsChecked = true;
        Click(ButtonIn(dialog, "SIMPAN"));
        Require(window.Settings.LightweightMode && AppSettings.Load().LightweightMode && PresentationPolicy.Lightweight, "SIMPAN turns lightweight mode on");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A running transmission survives opening and cancelling PENGATURAN, live volume moves and
    /// saving them; a change of PTT mode or microphone processing ends it.
    /// </summary>
    internal Task CheckLiveSettingsTx(Func<bool> transmitting, Func<int> stops, Action restart)
    {
        // stops() counts ended transmissions; only its change from this baseline matters.
        int before = stops();
        var dialog = Settings(0);
        Require(transmitting(), "opening PENGATURAN keeps TX");
        Click(ButtonIn(dialog, "BATAL"));
        Require(transmitting() && stops() == before, "cancel keeps TX");
        dialog = Settings(0);
        // Moving three faders while the dialog is open must neither end nor restart the
        // transmission.
        SliderIn(dialog, "Speaker (RX)").Value = 40; SliderIn(dialog, "Suara TX").Value = 30; SliderIn(dialog, "Mikrofon").Value = 3;
        Require(transmitting() && stops() == before, "live volumes keep TX");
        Click(ButtonIn(dialog, "SIMPAN"));
        Require(transmitting() && stops() == before, "saving volumes keeps TX");
        dialog = Settings(0);
        var mode = LogicalTree(dialog).OfType<ComboBox>().First(c => Equals(c.Tag, "Mode"));
        // Flips the PTT mode between the first two entries, so the saved mode always differs from
        // the old one.
        mode.SelectedIndex = mode.SelectedIndex == 0 ? 1 : 0;
        Click(ButtonIn(dialog, "SIMPAN"));
        Require(!transmitting() && stops() > before, "PTT mode change ends TX");
        // After restart, the counter baseline is taken again for the processing change.
        restart(); before = stops();
        dialog = Settings(0);
        // Toggles the noise suppression choice; an unset box becomes checked.
        var noise = CheckIn(dialog, "Peredam bising"); noise.IsChecked = noise.IsChecked != true;
        Click(ButtonIn(dialog, "SIMPAN"));
        Require(!transmitting() && stops() > before, "processing change ends TX");
        // Leaves a transmission running again when the check returns.
        restart();
        return Task.CompletedTask;
    }

    /// <summary>
    /// PENGATURAN keeps the fader scales and mutes of the main window: opening shows the same
    /// positions, the mute buttons silence and restore the same controls, BATAL returns every
    /// level and SIMPAN stores them. With capture, every audio screen is saved as an image.
    /// </summary>
    internal async Task CheckSettingsWorkflows(bool capture)
    {
        var original = JObject.FromObject(window.Settings);
        try
        {
            // Known levels are saved and applied to the main panel: output 27, input gain 108 and
            // TX 50.
            window.Settings.OutputVolume = 27; window.Settings.InputGain = 108; window.Settings.TxVolume = 50; window.Settings.Save(); window.ApplySettings();
            var dialog = Settings(0);
            var speaker = SliderIn(dialog, "Speaker (RX)"); var microphone = SliderIn(dialog, "Mikrofon");
            // The dialog faders must open at the main panel's slider positions, not at the stored
            // percentages.
            Require(speaker.Value == window.OutputVolume.Value && microphone.Value == window.InputVolume.Value && SliderIn(dialog, "Suara TX").Value == window.TxVolume.Value, "faders open at the main positions");
            speaker.Value = 50;
            // Position 50 on the dialog fader must store VolumePercent(50) and leave the main
            // fader at position 50, so the scale is applied only once.
            Require(Math.Abs(window.Settings.OutputVolume - AudioScale.VolumePercent(50)) < 1e-6 && Math.Abs(window.OutputVolume.Value - 50) < 1e-6, "speaker fader uses the volume scale once");
            Click(ButtonIn(dialog, "MUTE MIKROFON"));
            // Mute acts on the live voice gain. The stored gain of 108 must survive the mute and
            // come back on unmute.
            Require(window.Voice.InputGain == 0, "microphone mute silences");
            Click(ButtonIn(dialog, "MUTE MIKROFON"));
            Require(window.Voice.InputGain > 0 && Math.Abs(window.Settings.InputGain - 108) < 1e-6, "microphone unmute restores the gain");
            Click(ButtonIn(dialog, "BATAL"));
            // After BATAL, the level in memory and on disk is 27 again, and the main fader sits at
            // VolumePosition(27).
            Require(window.Settings.OutputVolume == 27 && AppSettings.Load().OutputVolume == 27 && window.OutputVolume.Value == AudioScale.VolumePosition(27), "BATAL returns the saved level");
            bool? sticky = null;
            // The second argument receives the sticky-PTT state when the dialog is saved; sticky
            // stays null if it is never called.
            dialog = Settings(0, on => sticky = on);
            SliderIn(dialog, "Speaker (RX)").Value = 50;
            // Index 1 of the Mode box must be stored as "toggle" and reported as sticky PTT.
            var mode = LogicalTree(dialog).OfType<ComboBox>().First(c => Equals(c.Tag, "Mode")); mode.SelectedIndex = 1;
            Click(ButtonIn(dialog, "SIMPAN"));
            var saved = AppSettings.Load();
            Require(sticky == true && saved.Mode == "toggle" && Math.Abs(saved.OutputVolume - AudioScale.VolumePercent(50)) < 1e-6, "SIMPAN stores mode and level and reports sticky PTT");
            if (capture)
            {
                // The records are cleared so that only the screens captured in this run count.
                DialogWindow.CaptureRecords.Clear();
                await CaptureUi();
                // Each listed dialog title must have a record after CaptureUi.
                Require(new[] { "PENGATURAN - AUDIO", "PENGATURAN - SUMBER ALAMAT", "PENGATURAN - UMUM", "SUMBER AUDIO", "REKAM AUDIO CH" }.All(DialogWindow.CaptureRecords.ContainsKey), "every audio screen captured");
            }
        }
        finally { RestoreSettings(original); }
        File.WriteAllText("settings-workflows-validation.json", new JObject { ["passed"] = true, ["captured"] = capture, ["productionMutations"] = false }.ToString());
    }

    /// <summary>
    /// PESAN's controls: the composer waits for a conversation and holds 2000 characters, and the
    /// conversation list can be hidden and stays so.
    /// </summary>
    internal Task CheckElectronChatControls(Action<bool, string> ok)
    {
        // The sidebar setting and the whole settings object are kept so the toggle can be undone
        // on disk.
        var oldUser = window.Api.User; var original = JObject.FromObject(window.Settings); bool hidden = window.Settings.ChatSidebarHidden;
        // When no one is signed in, the chat screen opens under a temporary user, which the
        // finally block removes again.
        if (oldUser == null) window.Api.SetUser(new JObject { ["id"] = "chat-controls", ["displayName"] = "Uji Pesan", ["roles"] = new JArray("user") });
        var screen = OpenChat();
        try
        {
            var input = LogicalTree(screen.Window).OfType<EmojiTextBox>().Single();
            // Results go through ok rather than Require. With no conversation chosen, the composer
            // must be disabled, accept Enter as a new line and limit text to 2000 characters.
            ok(!input.IsEnabled && input.MaxLength == 2000 && input.AcceptsReturn, "Composer waits for a conversation and holds 2000 characters");
            ok(HasButton(screen.Window, "KIRIM") && HasButton(screen.Window, "PROFIL"), "Composer send and profile actions");
            // The ☰ button hides and shows the conversation list; each click must flip
            // ChatSidebarHidden and save it.
            var sidebar = ButtonIn(screen.Window, "☰");
            Click(sidebar);
            ok(window.Settings.ChatSidebarHidden != hidden && AppSettings.Load().ChatSidebarHidden != hidden, "Conversation list toggle persists");
            // A second click returns the setting to its starting value.
            Click(sidebar);
            ok(window.Settings.ChatSidebarHidden == hidden, "Conversation list toggle restores");
        }
        finally { screen.Window.Close(); RestoreSettings(original); if (oldUser == null) window.Api.SetUser(null); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// --message-input-only: a message typed with emoji and a link is sent to a person of the
    /// test server through the composer, which then empties; the list shows the sent message.
    /// </summary>
    internal async Task CheckMessageInputs()
    {
        // A signed-in user on the test server is required.
        string self = (string)window.Api.User!["id"];
        var directory = await window.Api.Call("/v1/channels");
        // The peer is the first occupant of any channel who is neither oneself nor a jingle.
        // Failing that, it is the user of the first conversation; failing both, the check stops.
        var peer = ((JArray)directory["channels"]!).SelectMany(c => (c["occupants"] as JArray ?? new JArray()).OfType<JObject>())
            .FirstOrDefault(p => (string)p["id"] != self && !ParticipantRules.Jingle(p))
            ?? ((JArray?)(await window.Api.Call("/v1/messages"))["conversations"] ?? new JArray()).Select(c => c["user"] as JObject).FirstOrDefault(p => p != null)
            ?? throw new Exception("Features check failed: the test server lists nobody to write to");
        // ContactFromRoster opens the chat screen for the peer, and that screen is then read from
        // the chat field.
        await ContactFromRoster(new UserRow { Data = peer });
        var screen = chat!;
        var input = LogicalTree(screen.Window).OfType<EmojiTextBox>().Single();
        var history = LogicalTree(screen.Window).OfType<MessageHistory>().Single();
        Require(input.IsEnabled, "composer opens for the conversation");
        // The Ticks suffix makes the body unique, so an older message cannot satisfy the wait.
        string text = "Uji pesan 😂🇮🇩 https://cyvitec.com " + DateTime.UtcNow.Ticks;
        input.Text = text;
        Click(ButtonIn(screen.Window, "KIRIM"));
        // Waits for both an empty composer and a history entry whose body, after ChatQuote.Parse,
        // equals the text sent.
        await Until(() => input.Text.Length == 0 && history.Items.OfType<JObject>().Any(m => ChatQuote.Parse((string)m["body"]).Body == text), "sent message listed");
        screen.Window.Close();
        File.WriteAllText("message-input-validation.json", new JObject { ["passed"] = true, ["emojiAndLinkSent"] = true }.ToString());
    }

    /// <summary>
    /// A channel background video from the test server plays in place of the still background,
    /// with the channel's dim, and gives way to the still when the channel no longer has one;
    /// KELOLA CH offers the image-or-video upload to holders of background_channel.
    /// </summary>
    internal async Task CheckParityVideoUi()
    {
        // The active channel is replaced by a fixture; finally puts it back and re-renders the
        // roster.
        var oldActive = window.Active;
        try
        {
            // The fixture grants background_channel and carries both a still image and an enabled
            // video in cover mode with dim 40, taken from the test server's paths.
            window.Active = new JObject { ["slug"] = "video-ui", ["name"] = "CH VIDEO", ["canJoin"] = true, ["occupants"] = new JArray(), ["permissions"] = new JObject { ["background_channel"] = true },
                ["backgroundUrl"] = "/v1/test/image", ["backgroundSettings"] = new JObject { ["enabled"] = true }, ["backgroundVideoUrl"] = "/v1/test/video.mp4", ["backgroundVideoSettings"] = new JObject { ["enabled"] = true, ["mode"] = "cover", ["dim"] = 40 } };
            window.RenderCurrentRoster();
            // This is polled, since the switch to video need not be complete when
            // RenderCurrentRoster returns; the video must be visible and the still collapsed.
            await Until(() => window.ChannelVideo.Visibility == Visibility.Visible && window.ChannelBackground.Visibility == Visibility.Collapsed, "channel video shown over the still background");
            // A dim of 40 becomes an overlay opacity of 0.4.
            Require(Math.Abs(window.ChannelDim.Opacity - .4) < 1e-9, "video dim from the channel");
            var manage = Opened(ChannelControls, "KELOLA CH");
            Require(HasButton(manage, "PILIH GAMBAR / VIDEO") && HasButton(manage, "SIMPAN TAMPILAN"), "background editor offers video");
            CloseAll(manage);
            // Removing only the video URL and re-rendering must bring back the still background.
            window.Active.Remove("backgroundVideoUrl"); window.RenderCurrentRoster();
            await Until(() => window.ChannelVideo.Visibility != Visibility.Visible && window.ChannelBackground.Visibility == Visibility.Visible, "the still background returns without the channel's video");
        }
        finally { window.Active = oldActive; window.RenderCurrentRoster(); }
        // Written only after the video was shown and then replaced by the still.
        File.WriteAllText("parity-video-ui-validation.json", new JObject { ["passed"] = true, ["localVideoDecoded"] = true }.ToString());
    }
}
