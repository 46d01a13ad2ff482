using Newtonsoft.Json.Linq;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Cyvitec.Wpf
{
    public class App : Application
    {
        Mutex installerMutex;
        ChannelActivation activation;
        bool _contentLoaded;
        async void RunLatestParity(MainWindow w)
        {
            try { await w.CheckLatestParity(); w.Close(); Shutdown(0); }
            catch (Exception x) { File.WriteAllText("latest-parity-error.log", x.ToString()); w.Close(); Shutdown(1); }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            if (Array.IndexOf(e.Args, "--latest-parity-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "latest-session");
                var w = new MainWindow { ShowActivated = false };
                w.Api.SetBase("http://127.0.0.1:1");
                RunLatestParity(w); return;
            }
            if (Array.IndexOf(e.Args, "--feedback-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunFeedbackTest(); return;
            }
            if (Array.IndexOf(e.Args, "--windows-ui-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "ui-session");
                    var w = new MainWindow { ShowActivated = false, ShowInTaskbar = false, Opacity = 0 };
                    w.Show(); w.CheckWindowsUi(); w.Close(); Shutdown(0);
                }
                catch (Exception x)
                {
                    File.WriteAllText("windows-ui-error.txt", x.ToString());
                    Shutdown(1);
                }
                return;
            }
            if (Array.IndexOf(e.Args, "--directory-layout-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                RunDirectoryLayoutTest();
                return;
            }
            if (Array.IndexOf(e.Args, "--version-metadata-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "version-session");
                    var w = new MainWindow();
                    var caption = (TextBlock)w.FindName("WindowTitleLabel");
                    if (w.Title != Cyvitec.Wpf.MainWindow.ApplicationWindowTitle || caption.Text != w.Title) throw new Exception("Caption version mismatch");
                    File.WriteAllText("version-metadata-validation.json", new JObject
                                      {
                                          ["passed"] = true,
                                          ["title"] = w.Title,
                                          ["caption"] = caption.Text,
                                          ["os"] = Cyvitec.Wpf.MainWindow.WindowsDescription
                                      }.ToString());
                    w.Close(); Shutdown(0);
                }
                catch (Exception x)
                {
                    File.WriteAllText("version-metadata-error.txt", x.ToString());
                    Shutdown(1);
                }
                return;
            }
            if (Array.IndexOf(e.Args, "--lightweight-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunLightweightTest(); return;
            }
            if (Array.IndexOf(e.Args, "--fix67-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunPermissionsDevicesAndRosterTest(); return;
            }
            if (Array.IndexOf(e.Args, "--event-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunEventTest(); return;
            }
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            if (Array.IndexOf(e.Args, "--effect-volume-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunEffectVolumeTest(); return;
            }
            if (Array.IndexOf(e.Args, "--realtime-roster-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunRealtimeRosterTest(); return;
            }
            if (Array.IndexOf(e.Args, "--channel-activation-test") >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown; RunActivationTest(e.Args); return;
            }
            DispatcherUnhandledException += (s, a) =>
            {
                Directory.CreateDirectory(PlatformApi.DataDirectory);
                File.WriteAllText(Path.Combine(PlatformApi.DataDirectory, "startup-error.log"), a.Exception.ToString());
                MessageBox.Show(a.Exception.Message, "Cyvitec WPF"); a.Handled = true;
            };
            if (Array.IndexOf(e.Args, "--self-test") >= 0)
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "session-test"); ShutdownMode = ShutdownMode.OnExplicitShutdown; RunSelfTest(e.Args); return;
            }
            installerMutex = new Mutex(false, "CyvitecWpfComparisonRunning");
            if (Array.IndexOf(e.Args, "--installer-probe") >= 0)
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "session-test"); ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                timer.Tick += (s, a) => { timer.Stop(); Shutdown(); };
                timer.Start();
                return;
            }
            activation = new ChannelActivation("");
            MainWindow main = null;
            activation.Received += key => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (main == null) return;
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Show(); main.Activate();
                main.QueueExternalChannel(key);
            }));
            if (!activation.Start(e.Args)) { Shutdown(); return; }

            base.OnStartup(e);
            main = new MainWindow();
            main.QueueExternalChannel(ChannelActivation.Argument(e.Args));
            main.Show();
        }
        async void RunFeedbackTest()
        {
            try
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "feedback-session");
                var w = new MainWindow();
                await w.CheckFeedback();
                w.Close(); Shutdown(0);
            }
            catch (Exception e) { File.WriteAllText("feedback-error.txt", e.ToString()); Shutdown(1); }
        }
        async void RunPermissionsDevicesAndRosterTest()
        {
            try
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "fix67-session");
                var window = new MainWindow();
                await window.CheckPermissionsDevicesAndRoster();
                window.Close();
                Shutdown(0);
            }
            catch (Exception exception) { File.WriteAllText("fix67-error.txt", exception.ToString()); Shutdown(1); }
        }
        async void RunLightweightTest()
        {
            try
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "lightweight-session");
                var window = new MainWindow();
                await window.CheckLightweight();
                window.Close();
                Shutdown(0);
            }
            catch (Exception exception) { File.WriteAllText("lightweight-error.txt", exception.ToString()); Shutdown(1); }
        }
        async void RunRealtimeRosterTest()
        {
            try
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "session-test");
                var window = new MainWindow();
                await window.CheckRealtimeRoster();
                window.Close();
                Shutdown(0);
            }
            catch (Exception exception) { File.WriteAllText("realtime-roster-error.txt", exception.ToString()); Shutdown(1); }
        }
        async void RunEffectVolumeTest()
        {
            try
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "effect-volume-session");
                DialogWindow.CaptureDirectory = Path.Combine(Environment.CurrentDirectory, "captures");
                var window = new MainWindow();
                window.CheckEffectVolumes();
                await window.CheckEffectSettings();
                window.Close();
                File.WriteAllText("effect-volume-validation.json", "{\"passed\":true,\"fiveControls\":true,\"settingsSync\":true,\"muteRestore\":true}");
                Shutdown(0);
            }
            catch (Exception e) { File.WriteAllText("effect-volume-error.txt", e.ToString()); Shutdown(1); }
        }
        async void RunSelfTest(string[] args)
        {
            int code = 0;
            try { await NativeVoice.SelfTestAsync(args); } catch (Exception e) { File.WriteAllText("self-test-error.txt", e.ToString()); code = 1; }
            Shutdown(code);
        }
        async void RunActivationTest(string[] args)
        {
            int code = 0;
            try
            {
                if (Array.IndexOf(args, "--send") >= 0)
                {
                    new ChannelActivation("_test").Start(args);
                    Shutdown(); return;
                }
                var valid = new[] { "cyvitec-wpf://ch/radio", "cyvitec-wpf://ch/ch001", "cyvitec-wpf://ch/121" };
                foreach (var uri in valid) if (ChannelActivation.Target(uri) == null) throw new Exception("Valid activation rejected");
                var invalid = new[] { "cyvitec-win://ch/radio", "cyvitec-wpf://evil/radio", "cyvitec-wpf://ch/a/b", "cyvitec-wpf://ch/%2f", "cyvitec-wpf://ch/radio?x=1", "cyvitec-wpf://ch/radio\n" };
                foreach (var uri in invalid) if (ChannelActivation.Target(uri) != null) throw new Exception("Unsafe activation accepted");
                var received = new System.Threading.Tasks.TaskCompletionSource<string>();
                activation = new ChannelActivation("_test");
                activation.Received += key => received.TrySetResult(key);
                if (!activation.Start(new string[0])) throw new Exception("Test instance already active");
                var start = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, "--channel-activation-test --send cyvitec-wpf://ch/radio")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (System.Diagnostics.Process.Start(start))
                {
                    bool failed = await System.Threading.Tasks.Task.WhenAny(received.Task,
                        System.Threading.Tasks.Task.Delay(10000)) != received.Task;
                    if (!failed) failed = await received.Task != "radio";
                    if (failed) throw new Exception("Activation forwarding failed");
                }
                File.WriteAllText("channel-activation-test.txt", "PASS: URI validation and forwarding to existing WPF instance");
            }
            catch (Exception e)
            {
                File.WriteAllText("channel-activation-test.txt", e.ToString());
                code = 1;
            }
            Shutdown(code);
        }
        void RunEventTest()
        {
            int status = 0;
            try
            {
                var order = new UserOrder();
                var people = new JArray();
                string Ordered(bool talking)
                {
                    return string.Join(",", order.Sort("ch", people.OfType<JObject>(), talking).Select(u => (string)u["id"]));
                }
                people.Add(User("ordinary"));
                people.Add(User("op", "permanent_operator"));
                people.Add(User("mod", "channel_moderator"));
                people.Add(User("host", "host"));
                people.Add(User("done", null, 1, 1));
                people.Add(User("b", null, 0, 3));
                people.Add(User("a", "channel_moderator", 0, 2));
                people.Add(User("temp", "temporary_operator"));
                if (Ordered(false) != "host,a,b,done,mod,op,temp,ordinary") throw new Exception("Event order differs");
                people[0]["transmitting"] = true;
                if (!Ordered(true).Split(',')[0].Equals("ordinary") || !Ordered(false).Split(',')[0].Equals("host")) throw new Exception("TX policy differs");
                people[0]["transmitting"] = false;
                var row = new UserRow { Data = (JObject)people[0] };
                if (row.EventLabel != "" || row.EventVisibility != "Collapsed") throw new Exception("Null event status must be hidden");
                var badge = new UserRow { Data = (JObject)people[4] };
                if (badge.EventLabel != "✅ Peserta" || badge.EventVisibility != "Visible") throw new Exception("Badge missing");
                foreach (var person in people) { person["eventActive"] = false; person["eventStatus"] = null; }
                if (badge.EventVisibility != "Collapsed" || Ordered(false) != "host,a,mod,op,temp,b,done,ordinary") throw new Exception("Reset failed");
                File.WriteAllText("event-validation.json", new JObject { ["passed"] = true, ["ordering"] = true, ["txPolicy"] = true, ["badge"] = true, ["reset"] = true }.ToString());
            }
            catch (Exception error)
            {
                File.WriteAllText("event-validation.json", error.ToString());
                status = 1;
            }
            Shutdown(status);
        }

        static JObject User(string id, string role = null, int? rank = null, int mark = 0)
        {
            var person = new JObject { ["id"] = id, ["displayName"] = id, ["joinedAt"] = 1, ["eventActive"] = true, ["roles"] = role == null ? new JArray() : new JArray(role) };
            person["eventStatus"] = JValue.CreateNull();
            if (rank.HasValue) person["eventStatus"] = new JObject { ["rank"] = rank.Value, ["order"] = mark, ["label"] = rank == 0 ? "Peserta" : "✅ Peserta" };
            return person;
        }

        static IEnumerable<DependencyObject> Tree(DependencyObject node)
        {
            yield return node;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                foreach (var child in Tree(VisualTreeHelper.GetChild(node, i))) yield return child;
        }

        void RunDirectoryLayoutTest()
        {
            int status = 0;
            MainWindow win = null;
            try
            {
                PlatformApi.TestDataDirectory = Path.Combine(Environment.CurrentDirectory, "isolated-session");
                win = new MainWindow();
                var list = (ListBox)win.FindName("ChannelList");
                var panel = new StackPanel { Width = 260 };
                var cases = new JArray();
                foreach (var topic in new[] { "", "Topik CH" })
                {
                    foreach (var description in new[] { "", "Deskripsi CH" })
                    {
                        var row = new ChannelRow
                        {
                            Data = new JObject
                            {
                                ["slug"] = "fixture",
                                ["channelCode"] = "CH101",
                                ["name"] = "CH PERCOBAAN",
                                ["topic"] = topic,
                                ["description"] = description,
                                ["occupantCount"] = 2
                            }
                        };
                        var item = (StackPanel)list.ItemTemplate.LoadContent();
                        item.DataContext = row;
                        item.Width = 240;
                        item.Measure(new Size(240, double.PositiveInfinity));
                        item.Arrange(new Rect(0, 0, 240, item.DesiredSize.Height));
                        item.UpdateLayout();
                        var card = (Grid)((Border)item.Children[0]).Child;
                        double Center(FrameworkElement child) => child.TranslatePoint(new Point(0, 0), card).Y + child.ActualHeight / 2;
                        var photo = (FrameworkElement)card.Children[0];
                        var metadata = (StackPanel)card.Children[1];
                        var activity = (FrameworkElement)card.Children[2];
                        if (metadata.Children.Count != 2 || metadata.Children.OfType<Border>().Any())
                        {
                            throw new Exception("Unexpected strip in CH card");
                        }
                        var delta = Math.Max(Math.Abs(Center(photo) - Center(metadata)), Math.Abs(Center(activity) - Center(metadata)));
                        if (delta > 1) throw new Exception("CH vertical alignment differs: " + delta.ToString());
                        var detail = (TextBlock)metadata.Children[1];
                        if ((string.IsNullOrEmpty(topic) && string.IsNullOrEmpty(description)) !=
                            (detail.Visibility == Visibility.Collapsed))
                        {
                            throw new Exception("Empty topic takes space");
                        }
                        cases.Add(new JObject
                        {
                            ["topic"] = topic,
                            ["description"] = description,
                            ["displayedDetail"] = row.Topic,
                            ["centerDelta"] = delta
                        });
                        panel.Children.Add(item);
                    }
                }
                var user = (FrameworkElement)((ListBox)win.FindName("UserList")).ItemTemplate.LoadContent();
                user.DataContext = new UserRow
                {
                    Data = new JObject
                    {
                        ["id"] = "event",
                        ["displayName"] = "Peserta Uji",
                        ["eventActive"] = true,
                        ["eventStatus"] = new JObject { ["label"] = "✅ Peserta" }
                    }
                };
                user.Width = 380;
                user.Measure(new Size(380, double.PositiveInfinity));
                user.Arrange(new Rect(0, 0, 380, user.DesiredSize.Height));
                user.UpdateLayout();
                if (!Tree(user).OfType<TextBlock>().Any(t =>
                        t.Text == "✅ Peserta" && !t.IsVisible && t.Visibility == Visibility.Visible))
                {
                    if (!Tree(user).OfType<TextBlock>().Any(t => t.Text == "✅ Peserta"))
                    {
                        throw new Exception("Event badge absent from actual user template");
                    }
                }
                panel.Measure(new Size(260, double.PositiveInfinity));
                panel.Arrange(new Rect(0, 0, 260, panel.DesiredSize.Height));
                panel.UpdateLayout();
                var bitmap = new RenderTargetBitmap(260, (int)Math.Ceiling(panel.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(panel);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create("directory-layout.png")) png.Save(stream);
                File.WriteAllText("directory-layout-validation.json", new JObject
                {
                    ["passed"] = true,
                    ["noChannelStrip"] = true,
                    ["eventBadgeInUserTemplate"] = true,
                    ["cases"] = cases
                }.ToString());
            }
            catch (Exception error)
            {
                File.WriteAllText("directory-layout-validation.json", error.ToString());
                status = 1;
            }
            finally { win?.Close(); }
            Shutdown(status);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Cyvitec.Wpf;component/app.xaml", System.UriKind.Relative);

#line 1 "..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public static void Main() {
            Cyvitec.Wpf.App app = new Cyvitec.Wpf.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
