using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvitec.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// The self-check helpers of MainWindow and the checks of the window, roster, update and private
// transport modes. Each check throws on the first mismatch and writes its validation file last.
public partial class MainWindow
{
    /// <summary>Records the case in cases when given, then throws when it failed.</summary>
    static void Check(bool passed, string name, JArray? cases = null)
    {
        cases?.Add(new JObject { ["name"] = name, ["passed"] = passed });
        if (!passed) throw new Exception("Check failed: " + name);
    }
    static void Assert(bool passed, string message) { if (!passed) throw new Exception("Assertion failed: " + message); }
    static void Expect(bool passed, string name) { if (!passed) throw new Exception("Expectation failed: " + name); }
    /// <summary>Equal within a millionth of the larger magnitude, so float engine levels compare with their double settings.</summary>
    static bool Same(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>A directory snapshot holding one joinable channel with the given slug.</summary>
    static JObject Snapshot(string slug) => new() { ["channels"] = new JArray(new JObject { ["slug"] = slug, ["name"] = "CH " + slug.ToUpperInvariant(), ["canJoin"] = true, ["occupants"] = new JArray() }) };
    /// <summary>The departure fixture's channel, listing "departed-peer" only while the server still reports it.</summary>
    static JObject Snapshot(bool withDeparted)
    {
        var people = new JArray(new JObject { ["id"] = "staying-peer", ["displayName"] = "Warga tetap", ["joinedAt"] = 1 });
        if (withDeparted) people.Add(new JObject { ["id"] = "departed-peer", ["displayName"] = "Warga pergi", ["joinedAt"] = 2 });
        return new JObject { ["channels"] = new JArray(new JObject { ["slug"] = "departure-sync", ["name"] = "CH DEPARTURE", ["canJoin"] = true, ["occupants"] = people }) };
    }
    /// <summary>The root and every visual below it, depth first.</summary>
    static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    static void VisitVisuals(DependencyObject root, Action<DependencyObject> visit) { foreach (var node in Visuals(root)) visit(node); }
    static void FindVisualChildren<T>(DependencyObject root, ICollection<T> found) where T : DependencyObject
    {
        foreach (var node in Visuals(root).Skip(1).OfType<T>()) found.Add(node);
    }

    /// <summary>
    /// The shown window's own chrome: versioned caption, the maximize toggle, the header that moves
    /// actions into the overflow menu as the window narrows, and the sidebar toggle.
    /// </summary>
    internal void CheckWindowsUi()
    {
        var cases = new JArray(); var saved = JObject.FromObject(Settings); var state = WindowState;
        try
        {
            Check(Title == ApplicationWindowTitle && WindowTitleLabel.Text == Title, "versioned caption", cases);
            Maximize_Click(this, new RoutedEventArgs());
            Check(WindowState == WindowState.Maximized, "maximize button maximizes", cases);
            Maximize_Click(this, new RoutedEventArgs());
            Check(WindowState == WindowState.Normal, "maximize button restores", cases);
            AdaptHeader(1400); UpdateLayout();
            int wide = HeaderActions.Children.Count, total = wide + headerOverflow.Count;
            AdaptHeader(340); UpdateLayout();
            Check(HeaderActions.Children.Count <= wide, "narrow header keeps no more action buttons", cases);
            Check(HeaderMore.Visibility == (headerOverflow.Count > 0 ? Visibility.Visible : Visibility.Collapsed), "overflow button follows hidden actions", cases);
            Check(HeaderActions.Children.Count + headerOverflow.Count == total, "every action stays reachable", cases);
            Check(PttButton.FontSize == 12 && PttFooterWidth.Width.Value == 70, "narrow footer", cases);
            AdaptHeader(ActualWidth);
            bool visible = Settings.SidebarVisible;
            Sidebar_Click(this, new RoutedEventArgs());
            Check(Settings.SidebarVisible != visible && (SidebarWidth.Width.Value == 0) == visible, "sidebar toggle", cases);
            Sidebar_Click(this, new RoutedEventArgs());
            Check(Settings.SidebarVisible == visible, "sidebar toggle restores", cases);
            Status("Pengujian tampilan Windows");
            Check(StatusToast.Visibility == Visibility.Visible && StatusLabel.Text.Length > 0, "status toast shows message", cases);
        }
        finally
        {
            WindowState = state;
            Newtonsoft.Json.JsonConvert.PopulateObject(saved.ToString(), Settings); Settings.Save(); ApplySettings(); AdaptHeader(ActualWidth);
        }
        File.WriteAllText("windows-ui-validation.json", new JObject { ["passed"] = true, ["cases"] = cases, ["os"] = WindowsDescription }.ToString());
    }

    /// <summary>
    /// The roster's realtime parts: RTC peers merged into the server roster, departures hidden at
    /// once, arriving rows shown at full opacity, and an avatar load in flight not started twice.
    /// </summary>
    internal async Task CheckRealtimeRoster()
    {
        var cases = new JArray(); var oldActive = Active; var oldUser = Api.User; var oldDeparted = departedUsers.ToArray();
        var loader = AvatarView.ImageLoader; var animation = AvatarView.AnimationLoader;
        try
        {
            string Meta(string slug, bool monitor = false) => new JObject { ["channelSlug"] = slug, ["username"] = "live", ["channelJoinedAt"] = 5, ["monitor"] = monitor }.ToString();
            var channel = new JObject { ["slug"] = "realtime", ["occupants"] = new JArray(new JObject { ["id"] = "server-peer", ["displayName"] = "Server", ["joinedAt"] = 1 }) };
            var live = new[] {
                new JObject { ["id"] = "server-peer", ["metadata"] = Meta("realtime") }, new JObject { ["id"] = "live-peer", ["displayName"] = "Live", ["metadata"] = Meta("realtime") },
                new JObject { ["id"] = "other-peer", ["metadata"] = Meta("other") }, new JObject { ["id"] = "monitor:watch", ["metadata"] = Meta("realtime", true) },
                new JObject { ["id"] = "self", ["metadata"] = Meta("realtime") } };
            var merged = MergeRealtimeRoster(channel, new JObject(), live, "self");
            Check(merged.Count == 2 && (string)merged[1]["id"] == "live-peer" && (bool?)merged[1]["realtimeFallback"] == true, "RTC peer added once; other CH, monitor and self excluded", cases);
            Check(MergeRealtimeRoster(new JObject { ["slug"] = "realtime", ["occupants"] = merged }, new JObject(), live, "self").Count == 2, "repeated merge does not stack fallback rows", cases);

            Api.SetUser(new JObject { ["id"] = "self", ["roles"] = new JArray("user") });
            Active = new JObject { ["slug"] = "realtime", ["name"] = "CH REALTIME", ["canJoin"] = true, ["occupants"] = new JArray(
                new JObject { ["id"] = "stay", ["displayName"] = "Warga tetap", ["joinedAt"] = 1 }, new JObject { ["id"] = "leaving", ["displayName"] = "Warga pergi", ["joinedAt"] = 2 }) };
            departedUsers.Add("leaving"); FilterDepartures(Active, false); RenderActive();
            Check(UserList.Items.OfType<UserRow>().Select(r => r.Id).SequenceEqual(new[] { "stay" }), "native departure hides the resident at once", cases);
            ((JArray)Active["occupants"]).Add(new JObject { ["id"] = "arrival", ["displayName"] = "Warga baru", ["joinedAt"] = 3 }); RenderActive();
            var arrival = UserList.Items.OfType<UserRow>().SingleOrDefault(r => r.Id == "arrival");
            // What the screen shows: the realised row (laid out here when the window is not shown) and its row grid.
            UserList.UpdateLayout(); if (!UserList.IsVisible) { UserList.Measure(new Size(360, 600)); UserList.Arrange(new Rect(0, 0, 360, 600)); }
            var shown = arrival == null ? null : UserList.ItemContainerGenerator.ContainerFromItem(arrival) as ListBoxItem;
            Check(shown != null && shown.Opacity == 1 && Visuals(shown).OfType<Grid>().FirstOrDefault()?.Opacity == 1, "arriving resident shows at full opacity", cases);

            var gate = new TaskCompletionSource<BitmapImage>(); int loads = 0;
            AvatarView.ImageLoader = _ => { loads++; return gate.Task; }; AvatarView.AnimationLoader = null;
            var view = new AvatarView { PhotoUrl = "/v1/avatars/realtime/photo", Initials = "R" };
            for (int i = 0; i < 5; i++) view.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            gate.SetResult(new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")));
            await Task.Yield();
            Check(loads == 1 && view.HasPhoto, "avatar load in flight is not started again when the row reloads", cases);
        }
        finally
        {
            AvatarView.ImageLoader = loader; AvatarView.AnimationLoader = animation;
            departedUsers.Clear(); foreach (var id in oldDeparted) departedUsers.Add(id);
            Api.SetUser(oldUser); Active = oldActive; RenderActive();
        }
        File.WriteAllText("realtime-roster-validation.json", new JObject { ["passed"] = true, ["cases"] = cases, ["productionMutations"] = false }.ToString());
    }

    /// <summary>
    /// The WPF update check against a loopback release endpoint: only a newer four-part version
    /// with an https download and a SHA-256 is offered, and a current release clears the offer.
    /// </summary>
    internal async Task CheckUpdateWorkflow()
    {
        var installed = typeof(App).Assembly.GetName().Version!;
        var newer = new Version(installed.Major, installed.Minor, installed.Build < 0 ? 0 : installed.Build, (installed.Revision < 0 ? 0 : installed.Revision) + 1).ToString();
        string sha = new string('a', 64);
        JObject Release(string version, string url, string hash) => new() { ["versionName"] = version, ["downloadUrl"] = url, ["sha256"] = hash };
        Assert(IsNewWpfRelease(Release(newer, "https://downloads.example/cyvitec.exe", sha), installed), "newer release offered");
        Assert(!IsNewWpfRelease(Release(installed.ToString(4), "https://downloads.example/cyvitec.exe", sha), installed), "installed version not offered");
        Assert(!IsNewWpfRelease(Release(newer, "http://downloads.example/cyvitec.exe", sha), installed), "plain http download refused");
        Assert(!IsNewWpfRelease(Release(newer, "https://user:pass@downloads.example/cyvitec.exe", sha), installed), "download with credentials refused");
        Assert(!IsNewWpfRelease(Release(newer, "https://downloads.example/cyvitec.exe", "abc"), installed), "short checksum refused");
        Assert(!IsNewWpfRelease(Release("1.2.3", "https://downloads.example/cyvitec.exe", sha), installed), "three-part version refused");

        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var listener = new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        JObject served = new() { ["release"] = Release(newer, "https://downloads.example/cyvitec.exe", sha) }; int requests = 0;
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context; try { context = await listener.GetContextAsync(); } catch { return; }
                byte[] body = Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath == "/v1/releases/windows-wpf/latest" ? served.ToString() : "{}");
                if (context.Request.Url.AbsolutePath == "/v1/releases/windows-wpf/latest") requests++;
                context.Response.ContentType = "application/json"; context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length); context.Response.Close();
            }
        });
        var oldUpdate = pendingUpdate;
        try
        {
            Api.SetBase($"http://127.0.0.1:{port}");
            await CheckWpfUpdate(true);
            Assert(requests == 1 && (string)pendingUpdate?["versionName"] == newer && pendingUpdateServer == Api.BaseUrl, "manual check records the newer release for this server");
            var prompt = Application.Current.Windows.OfType<DialogWindow>().LastOrDefault(w => w.Title == "PEMBARUAN TERSEDIA" && !w.IsClosed);
            Assert(prompt != null, "newer release offered to the user");
            prompt!.Close();
            served = new JObject { ["release"] = Release(installed.ToString(4), "https://downloads.example/cyvitec.exe", sha) };
            await CheckWpfUpdate(true);
            Assert(requests == 2 && pendingUpdate == null && StatusLabel.Text == "Versi Windows WPF sudah terbaru.", "current release clears the pending update");
            served = new JObject { ["release"] = null };
            await CheckWpfUpdate(true);
            Assert(pendingUpdate == null && StatusLabel.Text == "Belum ada rilis WPF yang dipublikasikan.", "missing release reports that nothing is published");
        }
        finally { pendingUpdate = oldUpdate; listener.Stop(); listener.Close(); await serving; }
        File.WriteAllText("update-workflow-validation.json", new JObject { ["passed"] = true, ["releaseRules"] = 6, ["loopbackRequests"] = requests, ["downloadStarted"] = false }.ToString());
    }

    /// <summary>
    /// Private rooms: the server roster alone (no RTC fallback and departed members kept), the busy
    /// rule counting only room members, and the faster private directory poll.
    /// </summary>
    internal async Task CheckPrivateTransport()
    {
        var cases = new JArray(); var oldActive = Active; var oldDeparted = departedUsers.ToArray();
        try
        {
            var room = new JObject { ["slug"] = "private-audit", ["name"] = "CH PRIVATE", ["canJoin"] = true, ["roomType"] = "ptt",
                ["privateRoom"] = new JObject { ["active"] = true, ["memberIds"] = new JArray("self", "member") },
                ["occupants"] = new JArray(new JObject { ["id"] = "self", ["participantId"] = "self" }, new JObject { ["id"] = "member", ["participantId"] = "member" }) };
            string meta = new JObject { ["channelSlug"] = "private-audit" }.ToString();
            var live = new[] { new JObject { ["id"] = "outsider", ["metadata"] = meta } };
            Check(MergeRealtimeRoster(room, new JObject { ["transportMode"] = "private_room" }, live, "self").Count == 2, "private roster takes no RTC fallback", cases);
            var grant = new JObject { ["transportMode"] = "private_room" };
            JObject Participant(string id, bool? muted) => new() { ["identity"] = id, ["metadata"] = meta, ["microphoneMuted"] = muted.HasValue ? (JToken)muted.Value : JValue.CreateNull() };
            Check(NativeVoice.ChannelTxBusy(new[] { Participant("member", false) }, room, grant, "self"), "unmuted member makes the room busy", cases);
            Check(!NativeVoice.ChannelTxBusy(new[] { Participant("member", true), Participant("outsider", false) }, room, grant, "self"), "muted member and outsider leave it free", cases);
            Check(NativeVoice.ChannelTxBusy(new[] { Participant("outsider", true) }, room, grant, "self"), "member without a known microphone counts as busy", cases);
            Check(!NativeVoice.ChannelTxBusy(new[] { Participant("member", false), Participant("self", true) }, room, grant, "member"), "own microphone never makes the room busy", cases);
            Check(DirectoryDelay(false, 0, true) == 2000 && DirectoryDelay(false, 0, false) == 5000, "private room polls the directory faster", cases);
            departedUsers.Add("member"); FilterDepartures(room, false);
            Check(((JArray)room["occupants"]!).Count == 2, "private room keeps departed members listed", cases);
            Active = room; RenderActive();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            Check(UserList.Items.OfType<UserRow>().Count() == 2, "private roster rendered", cases);
        }
        finally { departedUsers.Clear(); foreach (var id in oldDeparted) departedUsers.Add(id); Active = oldActive; RenderActive(); }
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "private-transport-validation.json"), new JObject { ["passed"] = true, ["cases"] = cases, ["productionMutations"] = false }.ToString());
    }

    /// <summary>
    /// Compares the roster row presentation with the Electron reference cases when
    /// roster-reference-cases.json is present: each case's user is rendered through UserRow and
    /// every expected property must match.
    /// </summary>
    void CheckRosterReference()
    {
        var path = Path.Combine(Environment.CurrentDirectory, "roster-reference-cases.json"); if (!File.Exists(path)) return;
        var fixture = JObject.Parse(File.ReadAllText(path)); int compared = 0;
        foreach (JObject item in (JArray)fixture["cases"]!)
        {
            var row = new UserRow { Data = (JObject)item["user"]! };
            foreach (var expected in (JObject)item["expected"]!)
            {
                var property = typeof(UserRow).GetProperty(expected.Key) ?? throw new Exception("Roster reference names unknown row field " + expected.Key);
                string actual = Convert.ToString(property.GetValue(row), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                if (actual != (string?)expected.Value) throw new Exception("Roster row differs from Electron at case " + compared + ": " + expected.Key + "=" + actual);
            }
            compared++;
        }
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "roster-reference-validation.json"), new JObject { ["cases"] = compared, ["sourceComparedPassed"] = true, ["sourceSha256"] = fixture["sourceSha256"] }.ToString());
    }
}
