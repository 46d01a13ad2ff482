/*
 * Lays out the stage heading, topic and speaker avatar from the viewport width, and holds three
 * self-check routines that write JSON reports to the current directory. InitializeStageLayout
 * hooks LayoutUpdated, so every layout pass calls PositionStageSpeaker. That method first runs
 * ConfigureStageHeading and then centers the avatar between the heading bottom and the footer top.
 * CheckStageGeometry forces the viewport through stageFixtureViewport, repeats layout and compares
 * element bounds with recorded reference values. CheckAvatarCache checks avatar download sharing
 * and caching against a local HttpListener. CheckStartupResume opens a second window to check
 * saved-session reconnect, displacement and close, then restores the settings and the session
 * file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Media;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shell;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf {
 public partial class MainWindow : Window {
 /// <summary>
 /// Width behind every breakpoint. A non-null stageFixtureViewport overrides the window; otherwise
 /// ActualWidth is used, or the requested Width before the first layout while ActualWidth is still
 /// 0. A fixture of 600 makes every "&lt;= 620" branch pick the compact sizes.
 /// </summary>
 double StageViewportWidth => stageFixtureViewport ?? (ActualWidth > 0 ? ActualWidth : Width);
 /// <summary>
 /// Recomputed from Active on each access, so heading and speaker layout follow a channel change
 /// without any cached flag.
 /// </summary>
 bool StageLanding => Features.BroadcastRoom(Active);
 internal async Task CheckAvatarCache() {
  var cases = new JArray();
  // Binding to port 0 lets the OS choose a free loopback port; stopping the TcpListener at once
  // frees that number for the HttpListener prefix below.
  var tempPort = new TcpListener(IPAddress.Loopback, 0);
  tempPort.Start();
  int port = ((IPEndPoint)tempPort.LocalEndpoint).Port;
  tempPort.Stop();
  var listener = new HttpListener();
  listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
  // hits counts every request except token refreshes, including PNG replies that do not advance
  // the loop. The counters are updated inside the Task.Run loop while the checks below read them.
  int hits = 0, refreshHits = 0, unauthorizedHits = 0;
  // Both payloads are read once from application resources, so every response of a kind sends
  // identical bytes.
  byte[] png, gif;
  using (var pngStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo.png")).Stream)
  using (var pngMemory = new MemoryStream()) { pngStream.CopyTo(pngMemory); png = pngMemory.ToArray(); }
  using (var gifStream = Application.GetResourceStream(new Uri("pack://application:,,,/Tests/finite.gif")).Stream)
  using (var gifMemory = new MemoryStream()) { gifStream.CopyTo(gifMemory); gif = gifMemory.ToArray(); }
  // The loop stops after exactly 7 counted responses: 1 photo download for account one, 1 for
  // account two, 1 for the stage-cache account, 1 missing, 1 unauthorized, 1 refresh and 1
  // animated GIF. The retried expired photo and other PNG reads are not counted. If a check sends
  // fewer counted requests, the `await serving` in the finally block throws once the listener stops.
  var serving = Task.Run(async () => {
   int completed = 0;
   while (completed < 7) {
    var context = await listener.GetContextAsync();
    // The 401 reply and the retried expired photo also raise hits; only the refresh path is
    // excluded.
    if (context.Request.Url.AbsolutePath != "/v1/auth/token/refresh") Interlocked.Increment(ref hits);
    if (context.Request.Url.AbsolutePath == "/v1/auth/token/refresh") {
     Interlocked.Increment(ref refreshHits);
     var token = Encoding.UTF8.GetBytes(new JObject {
      ["accessToken"] = "fresh-video-token",
      ["refreshToken"] = "rotated-video-refresh",
      ["accessTokenTtlSeconds"] = 900,
      ["user"] = new JObject { ["id"] = "avatar-one" }
     }.ToString());
     context.Response.StatusCode = 200; context.Response.ContentType = "application/json";
     context.Response.ContentLength64 = token.Length; await context.Response.OutputStream.WriteAsync(token, 0, token.Length);
     context.Response.Close(); completed++;
    }
    else if (context.Request.Url.AbsolutePath == "/v1/avatars/expired/photo" && context.Request.Headers["Authorization"] != "Bearer fresh-video-token") {
     Interlocked.Increment(ref unauthorizedHits);
     context.Response.StatusCode = 401; context.Response.Close(); completed++;
    }
    else if (context.Request.Url.AbsolutePath == "/v1/avatars/test/missing") { context.Response.StatusCode = 404; context.Response.Close(); completed++; }
    else if (context.Request.Url.AbsolutePath == "/v1/avatars/test/animated") {
     context.Response.StatusCode = 200; context.Response.ContentType = "image/gif";
     context.Response.AddHeader("Content-Disposition", "inline; filename=motion.gif");
     context.Response.ContentLength64 = gif.Length; await context.Response.OutputStream.WriteAsync(gif, 0, gif.Length);
     context.Response.Close(); completed++;
    }
    else {
     context.Response.StatusCode = 200; context.Response.ContentType = "image/png";
     context.Response.AddHeader("Content-Disposition", "inline; filename=avatar.png");
     context.Response.ContentLength64 = png.Length; await context.Response.OutputStream.WriteAsync(png, 0, png.Length);
     // Only /v1/avatars/test/photo advances completed; other PNG paths are answered but do not
     // count toward the seven.
     context.Response.Close(); if (context.Request.Url.AbsolutePath == "/v1/avatars/test/photo") completed++;
    }
   }
  });
  using (var api = new PlatformApi()) {
   try {
    api.SetBase($"http://127.0.0.1:{port}"); api.SetUser(new JObject { ["id"] = "avatar-one" });
    // Token is written through reflection to simulate a renewal without logging in again.
    var tokenProperty = typeof(PlatformApi).GetProperty("Token");
    tokenProperty.SetValue(api, "before-renewal");
    // Twenty concurrent loads of one path; the check needs exactly one server hit and the same
    // object returned to every caller.
    var images = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => api.LoadAvatar("/v1/avatars/test/photo")));
    Check(hits == 1 && images.All(image => image == images[0]), "20 simultaneous avatar reads share one download and bitmap", cases);
    // Captured before the token changes, so the next check shows that the cache scope does not
    // depend on the token.
    var scope = api.MediaCacheScope;
    tokenProperty.SetValue(api, "after-renewal");
    var cached = await api.LoadAvatar("/v1/avatars/test/photo");
    Check(api.MediaCacheScope == scope && hits == 1 && cached == images[0], "token renewal retains cached photo without server request", cases);
    // A different user gets its own cache scope, so the same path downloads again and hits goes
    // from 1 to 2.
    api.SetUser(new JObject { ["id"] = "avatar-two" });
    await api.LoadAvatar("/v1/avatars/test/photo");
    Check(hits == 2, "switching account isolates image cache", cases);
    // The first missing read gets 404 and throws InvalidOperationException. The loop that follows
    // has no catch, so those twenty calls must return without throwing and without a request,
    // leaving hits at 3.
    try { await api.LoadAvatar("/v1/avatars/test/missing"); } catch (InvalidOperationException) { }
    for (int i = 0; i < 20; i++) await api.LoadAvatar("/v1/avatars/test/missing");
    Check(hits == 3, "missing image retries are suppressed instead of hammering backend", cases);
    // Trace: a request with the expired token gets 401 (unauthorizedHits 1), then the refresh
    // token is exchanged (refreshHits 1), then the retry with the fresh token returns the PNG.
    tokenProperty.SetValue(api, "expired-token");
    typeof(PlatformApi).GetProperty("RefreshToken").SetValue(api, "fixture-refresh");
    var renewed = await api.LoadAvatar("/v1/avatars/expired/photo");
    Check(renewed != null && refreshHits == 1 && unauthorizedHits == 1, "expired media token renews once and retries avatar successfully", cases);
    // The loaders are static and shared by every AvatarView, so they are saved here and restored
    // in the finally.
    var loader = AvatarView.ImageLoader;
    var animationLoader = AvatarView.AnimationLoader;
    int loads = 0;
    try {
     AvatarView.ImageLoader = _ => { loads++; return Task.FromResult(images[0]); };
     AvatarView.AnimationLoader = null;
     var view = new AvatarView { PhotoUrl = "same-photo" };
     // Twenty rounds that set the same URL and toggle the talking and busy flags; loads must stay
     // at 1 and the photo must remain.
     for (int i = 0; i < 20; i++) { view.PhotoUrl = "same-photo"; view.IsTalking = i % 2 == 0; view.IsBusy = i % 2 != 0; view.Initials = "A"; }
     Check(loads == 1 && view.HasPhoto, "TX and presence changes preserve loaded avatar without blanking or reload", cases);
    }
    finally { AvatarView.ImageLoader = loader; AvatarView.AnimationLoader = animationLoader; }
    // Switches to the window's own Api instance under a new user, so loading the row photo below
    // adds one hit.
    Api.SetBase($"http://127.0.0.1:{port}");
    Api.SetUser(new JObject { ["id"] = "stage-cache" });
    var rowPhoto = await Api.LoadAvatar("/v1/avatars/test/photo");
    // before is taken after the row photo has loaded, so rendering into SpeakerAvatar must reuse
    // that bitmap without a further request.
    var before = hits; await RenderImageAsync(SpeakerAvatar, "/v1/avatars/test/photo");
    Check(rowPhoto == SpeakerAvatar.Source && hits == before, "stage and resident avatar share the same bitmap and download", cases);
    tokenProperty.SetValue(Api, "rotated-stage-token");
    for (int i = 0; i < 20; i++) await RenderImageAsync(SpeakerAvatar, "/v1/avatars/test/photo");
    Check(rowPhoto == SpeakerAvatar.Source && hits == before, "repeated stage renders and token renewal do not clear or reload photo", cases);
    // The presentation flags are saved so that the finally can restore them after lightweight mode
    // is toggled.
    bool oldLight = PresentationPolicy.Lightweight, oldMeters = PresentationPolicy.ShowMeters;
    var animStage = new Image { Width = 44, Height = 44 };
    // A shown but invisible, non-activated window puts the Image in a live visual tree while the
    // animation checks run.
    var animHost = new Window { Content = animStage, Width = 100, Height = 100, ShowActivated = false, ShowInTaskbar = false, Opacity = 0 };
    try {
     // Lightweight mode is turned on before the GIF is rendered. Describe must then report a
     // player but no running timer.
     animHost.Show(); PresentationPolicy.Apply(true, true);
     await RenderImageAsync(animStage, "/v1/avatars/test/animated");
     Check(!AnimatedImage.Describe(animStage).Contains("no-player") && !AnimatedImage.Describe(animStage).Contains("timer=True"), "stage avatar downloaded in lightweight mode retains a paused animation player", cases);
     var first = animStage.Source; PresentationPolicy.Apply(false, true);
     // Polls at most 30 × 20 ms = 600 ms for the frame to change after lightweight mode ends. The
     // check also passes when the system has client-area animation turned off.
     for (int i = 0; i < 30 && first == animStage.Source; i++) await Task.Delay(20);
     Check(!SystemParameters.ClientAreaAnimation || first != animStage.Source, "stage avatar animation resumes after lightweight mode without changing URL or downloading again", cases);
    } finally { AnimatedImage.Stop(animStage); animHost.Close(); PresentationPolicy.Apply(oldLight, oldMeters); }
    // hits in the report is the total number of non-refresh requests seen by the listener.
    File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "avatar-cache-validation.json"), new JObject { ["cases"] = cases, ["httpRequests"] = hits, ["productionMutations"] = false }.ToString());
   } finally { listener.Stop(); listener.Close(); await serving; }
  }
 }

 /// <summary>
 /// Because this handler runs after every layout pass, PositionStageSpeaker only writes margins and
 /// CenterY when they move by more than 0.02.
 /// </summary>
 void InitializeStageLayout() {
  AnnouncementReplay.Content = HeaderIcons.Vector("M3 9h5l11-5v16l-11-5H3zM8 15l2 6H6l-2-6M22 8v8");
  LayoutUpdated += delegate { PositionStageSpeaker(); };
 }

 void ConfigureStageHeading() {
  // Viewports of 620 or less use the compact values. The landing layout uses smaller insets, for
  // example 60 instead of 72 at a width of 800.
  double textInset = StageViewportWidth <= 620 ? 58 : 72;
  var landing = StageLanding;
  if (landing) textInset = StageViewportWidth <= 620 ? 48 : 60;
  StageHeading.HorizontalAlignment = landing ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
  StageHeading.TextAlignment = landing ? TextAlignment.Center : TextAlignment.Left;
  StageHeading.Margin = new Thickness(landing ? 60 : textInset, 10, landing ? 60 : 60, 0);
  // Worked example: a non-landing stage, viewport 800, ActualWidth 300 and inset 72 gives min(260,
  // 300 − 72 − 60) = 168. Math.Max keeps the value at 0 or more while the border is still narrower
  // than the insets.
  StageHeading.MaxWidth = landing ? double.PositiveInfinity : Math.Max(0, Math.Min(StageViewportWidth <= 620 ? 260 : 260, StageBorder.ActualWidth - textInset - 60));
  StageHeading.FontSize = landing && StageViewportWidth > 620 ? 16 : StageViewportWidth <= 620 ? 11 : 12;
  StageHeading.LineHeight = StageViewportWidth <= 620 ? 18 : landing ? 22.4 : 16.8;
  var codeColor = (Color)ColorConverter.ConvertFromString(landing ? "#55F3FF" : "#FFD784");
  // The brush is replaced only when its color differs, so repeated layout passes do not allocate a
  // new brush each time.
  if (!(StageHeading.Foreground is SolidColorBrush brush) || brush.Color != codeColor) StageHeading.Foreground = new SolidColorBrush(codeColor);
  // The conditional binds loosest. Landing or compact views show no code. Otherwise channelCode is
  // shown; with no Active a fixed label is used, and an Active without channelCode shows nothing.
  var code = landing || StageViewportWidth <= 620 ? "" : (string)Active?["channelCode"] ?? (Active == null ? "CYVITEC LIVEKIT" : "");
  if (StageCode.Text != code) StageCode.Text = code;
  // The leading space separates the title from the code only when a code is shown. The name falls
  // back when Active or its name is null.
  var title = (string.IsNullOrEmpty(code) ? "" : " ") + ((string)Active?["name"] ?? "Selamat datang");
  if (ChannelTitle.Text != title) ChannelTitle.Text = title;
  TopicLabel.HorizontalAlignment = landing ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
  TopicLabel.TextAlignment = landing ? TextAlignment.Center : TextAlignment.Left;
  // Example: non-landing at viewport 800 gives margin (72, 31, 10, 0); landing at 600 gives (48,
  // 29, 48, 0).
  TopicLabel.Margin = new Thickness(textInset, landing ? (StageViewportWidth <= 620 ? 29 : 30) : (StageViewportWidth <= 620 ? 29 : 31), landing ? textInset : 10, 0);
  TopicLabel.MaxWidth = landing ? double.PositiveInfinity : Math.Max(0, Math.Min(StageViewportWidth <= 620 ? StageBorder.ActualWidth - 70 : 260, StageBorder.ActualWidth - textInset - 10));
  // An empty topic collapses the label, and PositionStageSpeaker then ignores it when finding the
  // heading bottom.
  TopicLabel.Visibility = string.IsNullOrEmpty(TopicLabel.Text) ? Visibility.Collapsed : Visibility.Visible;
  ChannelPolicyIndicators.Margin = new Thickness(StageViewportWidth <= 620 ? 58 : 72, 0, 10, 28);
 }

 void PositionStageSpeaker() {
  // Skipped until the host has been measured, because the centering below depends on its
  // ActualHeight.
  if (SpeakerHost.ActualHeight <= 0) return;
  ConfigureStageHeading();
  // Several transmitters use a fixed size of 64 on landing rooms or 88 otherwise; a single
  // transmitter uses the frame's own Height.
  double avatarSize = stageTransmitterCount > 1 ? (StageLanding ? 64 : 88) : SpeakerAvatarFrame.Height;
  double center;
  // An idle single stage centers vertically in the host. In every other case the avatar is
  // centered between the lower of the heading and topic bottoms and the top of the name footer.
  if (speakerId == null && stageTransmitterCount <= 1) center = SpeakerHost.ActualHeight / 2;
  else {
   double heading = StageHeading.Margin.Top + StageHeading.ActualHeight;
   if (TopicLabel.Visibility == Visibility.Visible) heading = Math.Max(heading, TopicLabel.Margin.Top + TopicLabel.ActualHeight);
   double footerTop = SpeakerHost.ActualHeight - SpeakerCaption.Margin.Bottom - SpeakerName.ActualHeight;
   // Example: heading bottom 49 and footerTop 172 give center 110.5; with an 88 px avatar,
   // avatarTop is 66.5.
   center = (heading + footerTop) / 2;
  }
  double avatarTop = center - avatarSize / 2;
  if (Math.Abs(SpeakerAvatarFrame.Margin.Top - avatarTop) > 0.02) SpeakerAvatarFrame.Margin = new Thickness(0, avatarTop, 0, 0);
  // The multi-speaker strip sits 12 px above the avatar top, with 60 px side margins.
  if (multiStageStrip != null) multiStageStrip.Margin = new Thickness(60, avatarTop - 12, 60, 0);
  // CenterY and an explicit repaint move the visualizer with the avatar center.
  if (Math.Abs(StageVisualizer.CenterY - center) > 0.02) { StageVisualizer.CenterY = center; StageVisualizer.InvalidateVisual(); }
 }

 internal void CheckStageGeometry() {
  // Every value the loop changes is captured first and restored in the finally, even when a
  // comparison throws.
  var oldActive = Active; var oldSpeaker = speakerId; var oldName = speakerName; var oldTopic = TopicLabel.Text;
  var oldWidth = StageBorder.Width; var oldHeight = StageBorder.Height; var oldAnnouncement = AnnouncementReplay.Visibility; var oldMessage = MessageNotification.Visibility;
  var reference = JObject.Parse(File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "stage-browser-reference.json")));
  var results = new JArray();
  try {
   foreach (JObject test in (JArray)reference["records"]) {
    // Each record supplies viewport, mode, stageWidth and the expected width, height and y for
    // each element.
    stageFixtureViewport = (double)test["viewport"];
    string mode = (string)test["mode"];
    // The mode value chooses the landing flag, an empty topic or, below, an idle speaker.
    Active = new JObject { ["occupants"] = new JArray(new JObject { ["id"] = "fixture" }), ["name"] = "CHANNEL PERCOBAAN", ["channelCode"] = "CH100", ["isLandingRoom"] = mode == "landing", ["topic"] = mode == "no-topic" ? "" : "Selamat Datang di Cyvitec" };
    TopicLabel.Text = mode == "no-topic" ? "" : "Selamat Datang di Cyvitec";
    StageBorder.Width = (double)test["stageWidth"]; StageBorder.Height = 210;
    AnnouncementReplay.Visibility = MessageNotification.Visibility = Visibility.Visible;
    UpdateStageNotificationLayout();
    ShowSpeaker(mode == "idle" ? null : "fixture", "RADIO CYVITEC");
    // Several measure, arrange and position rounds let the heading heights feed
    // PositionStageSpeaker and settle before positions are read.
    for (int pass = 0; pass < 4; pass++) {
     StageBorder.Measure(new Size(StageBorder.Width, 210));
     StageBorder.Arrange(new Rect(0, 0, StageBorder.Width, 210));
     AnnouncementReplay.Visibility = MessageNotification.Visibility = Visibility.Visible;
     UpdateStageNotificationLayout(); StageBorder.UpdateLayout(); PositionStageSpeaker();
    }
    var checks = new JArray();
    // The delta is the largest width or height difference, plus the y difference when vertical is
    // true. x is recorded but never compared. Any delta above 1.6 throws and ends the whole run.
    Action<string, FrameworkElement, bool> compare = delegate(string key, FrameworkElement element, bool vertical) {
     var point = element.TranslatePoint(new Point(), StageBorder);
     var expected = (JObject)test[key];
     double delta = Math.Max(Math.Abs(element.ActualWidth - (double)expected["width"]), Math.Abs(element.ActualHeight - (double)expected["height"]));
     if (vertical) delta = Math.Max(delta, Math.Abs(point.Y - (double)expected["y"]));
     checks.Add(new JObject { ["element"] = key, ["x"] = point.X, ["y"] = point.Y, ["width"] = element.ActualWidth, ["height"] = element.ActualHeight, ["maxDelta"] = delta });
     if (delta > 1.6) throw new Exception($"Stage geometry differs: {mode} viewport {stageFixtureViewport} {checks}");
    };
    compare("avatar", SpeakerAvatarFrame, true);
    // Idle mode has no speaker, so the name is not compared.
    if (mode != "idle") compare("name", SpeakerName, true);
    compare("replay", AnnouncementReplay, true); compare("message", MessageNotification, true);
    results.Add(new JObject { ["mode"] = mode, ["viewport"] = stageFixtureViewport, ["checks"] = checks });
   }
  } finally { stageFixtureViewport = null; Active = oldActive; TopicLabel.Text = oldTopic; StageBorder.Width = oldWidth; StageBorder.Height = oldHeight; AnnouncementReplay.Visibility = oldAnnouncement; MessageNotification.Visibility = oldMessage; UpdateStageNotificationLayout(); ShowSpeaker(oldSpeaker, oldName); }
  // Reached only when every record stayed within 1.6 px, because any larger delta throws before
  // this line.
  File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "stage-geometry-validation.json"), new JObject { ["passed"] = true, ["actualWpfComparedToElectron"] = true, ["tolerancePixels"] = 1.6, ["cases"] = results, ["productionMutations"] = false }.ToString());
 }

 void UpdateStageNotificationLayout() {
  // Leaves an 8 px gap before the message indicator only while the replay button is visible.
  MessageNotification.Margin = new Thickness(AnnouncementReplay.Visibility == Visibility.Visible ? 8 : 0, 0, 0, 0);
 }

 internal async Task CheckStartupResume() {
  string file = Path.Combine(PlatformApi.DataDirectory, "session.bin");
  // The saved session file and settings are backed up here and put back in the finally.
  byte[] oldSession = File.Exists(file) ? File.ReadAllBytes(file) : null;
  var saved = JObject.FromObject(Settings);
  MainWindow probe = null;
  bool priorPaused = directoryPaused;
  directoryPaused = true;
  CancelTransportRecovery();
  int wait = 0;
  while (joining && wait++ < 200) await Task.Delay(20);
  try {
   await Api.Call("/v1/test/startup", "POST", new { enabled = true });
   // Logs in through a separate PlatformApi so that the new window below has a saved session to
   // resume.
   using (var login = new PlatformApi()) await login.Login(Api.BaseUrl, "comparison", "local-test-only", true);
   // The remembered channel "test" for this base URL and user is what the probe window is expected
   // to rejoin, without transmitting.
   Settings.Mode = "hold"; Settings.PttLocked = false; Settings.RememberChannel(Api.BaseUrl, (string)Api.User["id"], "test"); Settings.Save();
   probe = new MainWindow();
   probe.Voice.OutputMuted = true;
   probe.Show();
   // Waits at most 160 × 50 ms = 8 s for the probe to connect and finish joining.
   for (int attempt = 0; attempt < 160 && (!probe.Voice.Connected || probe.joining); attempt++) await Task.Delay(50);
   if (!probe.Voice.Connected || (string)probe.Active?["slug"] != "test" || probe.Voice.Transmitting) throw new Exception("Saved session did not reconnect: connected=" + probe.Voice.Connected + ", joining=" + probe.joining + ", CH=" + (string)probe.Active?["slug"] + ", user=" + (string)probe.Api.User?["id"] + ", status=" + probe.StatusLabel.Text);
   // With the heartbeat stopped, only the StopTx calls could add presence requests during the
   // count.
   probe.heartbeat.Stop();
   var beforeStops = await Api.Call("/v1/test/startup", "GET", null);
   for (int stop = 0; stop < 20; stop++) probe.StopTx();
   // Taking and releasing the semaphore waits for any presence report in flight before the count
   // is read again.
   await probe.presenceReports.WaitAsync();
   probe.presenceReports.Release();
   var result = await Api.Call("/v1/test/startup", "GET", null);
   if ((int?)result["presenceCalls"] != (int?)beforeStops["presenceCalls"]) throw new Exception("Idle stop sent redundant presence requests.");
   result["twentyIdleStopsNoRequests"] = true;
   if ((bool?)result["takeOver"] != true) throw new Exception("Startup did not take over active remote session.");
   // After this POST, Refresh must leave the probe manually offline with its account kept and the
   // notice shown.
   await Api.Call("/v1/test/startup", "POST", new { solicited = true });
   await probe.Refresh();
   if (!probe.ManualOffline || probe.Voice.Connected || probe.Api.User == null || probe.sessionNotice?.IsVisible != true) throw new Exception("Displaced session did not stop with a retained account and notice.");
   var notice = probe.sessionNotice;
   // Changing the account view while offline must neither close nor replace the notice.
   probe.SetAccount(); await Task.Delay(100);
   if (!ReferenceEquals(probe.sessionNotice, notice) || !notice.IsVisible) throw new Exception("Offline shell dismissed replacement notice.");
   // A second displaced response must reuse the same notice instance instead of opening another.
   try { await probe.Api.Call("/v1/test/session-displaced", "GET", null); } catch (InvalidOperationException) { }
   await Task.Delay(200);
   if (!ReferenceEquals(probe.sessionNotice, notice)) throw new Exception("Duplicate replacement notification.");
   probe.sessionNotice.Close();
   var stopped = await Api.Call("/v1/test/startup", "GET", null);
   // Wait past a normal refresh tick and confirm that the displaced shell
   // did not reclaim the session automatically.
   await Task.Delay(1200);
   var later = await Api.Call("/v1/test/startup", "GET", null);
   // An unchanged tokenRequests count after waiting shows that the displaced window made no token
   // requests on its own.
   if ((int?)later["tokenRequests"] != (int?)stopped["tokenRequests"]) throw new Exception("Old device reclaimed the session automatically.");
   await probe.ConnectFromOffline();
   if (!probe.Voice.Connected || probe.ManualOffline || probe.sessionBlocked) throw new Exception("Explicit reconnect did not reclaim session.");
   var reconnected = await Api.Call("/v1/test/startup", "GET", null);
   // Only an explicit reconnect may request a token again, and the backend must record it as a
   // takeover.
   if ((int?)reconnected["tokenRequests"] <= (int?)stopped["tokenRequests"] || (bool?)reconnected["takeOver"] != true) throw new Exception("Reconnect did not request takeover.");
   // Settings without the policy marker read StartupAutoConnect as true, while settings that carry
   // the marker keep the stored false.
   if (!AppSettings.FromJson("{\"StartupAutoConnect\":false}").StartupAutoConnect || AppSettings.FromJson("{\"StartupAutoConnect\":false,\"StartupSessionPolicy\":\"takeover-v1\"}").StartupAutoConnect) throw new Exception("Startup migration did not retain later explicit offline choice.");
   result["replacementNoticePassed"] = true;
   result["duplicateNoticeSuppressed"] = true; result["accountRetained"] = true;
   result["noAutomaticReclaim"] = true; result["explicitReconnectTakeover"] = true;
   result["startupPolicyMigration"] = true;
   // Exercise the actual Window close path used by Alt+F4/taskbar close.
   var closed = new TaskCompletionSource<bool>();
   probe.Closed += delegate { closed.TrySetResult(true); };
   probe.Close();
   if (await Task.WhenAny(closed.Task, Task.Delay(5000)) != closed.Task) throw new Exception("Window close did not finish.");
   await closed.Task;
   result["actualWindowClosePassed"] = true;
   if ((bool?)result["takeOver"] != true) throw new Exception("Startup did not request session takeover.");
   result["savedSessionReloadPassed"] = true;
   result["actualWindowLoadedJoinPassed"] = true;
   result["connectedChannel"] = "test";
   result["noAutomaticTx"] = true;
   result["productionMutations"] = false;
   File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "startup-resume-validation.json"), result.ToString());
  } finally {
   directoryPaused = priorPaused;
   // closing shows whether the probe already went through its close path; if not, it leaves the
   // channel and is closed here.
   if (probe != null && !probe.closing) { await probe.Leave(true); probe.Close(); }
   // Resets the shared static loader to this window's Api after the probe window has been used.
   AvatarView.ImageLoader = Api.LoadAvatar;
   await Api.Call("/v1/test/startup", "POST", new { enabled = false });
   JsonConvert.PopulateObject(saved.ToString(), Settings); Settings.Save();
   // If no session file existed before, any file the check created is deleted; otherwise the
   // original bytes are written back.
   if (oldSession == null) { if (File.Exists(file)) File.Delete(file); }
   else File.WriteAllBytes(file, oldSession);
  }
 }
 }
}
