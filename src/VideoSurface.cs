/*
 * Plays muted video in a WPF MediaElement, either from a downloaded cache file or from a local
 * file, and sizes and places it within its parent according to a settings object. SyncPlayback
 * alone chooses play or pause. Load, visibility, window state, media open and policy callbacks all
 * rerun it. Clear bumps a revision counter, so downloads and restarts begun before it are
 * discarded when they finish. Duration and repeat limits end playback by collapsing the element.
 * Check runs the whole sequence in a hidden window.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyvitec.Wpf;

internal sealed class VideoSurface
{
    readonly MediaElement visual;
    readonly PlatformApi api;
    /// <summary>
    /// Per-key failure bookkeeping. Show asks it before loading and reports the outcome; decode
    /// failures are reported too.
    /// </summary>
    readonly MediaRetry retry = new();
    readonly DispatcherTimer playbackTick = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Counts only time spent playing after MediaOpened, so pauses and loading do not count toward
    /// the duration limit.
    /// </summary>
    readonly Stopwatch played = new();
    /// <summary>
    /// key is "token|url" or "file|path" for the current source. ownsFile says whether Clear may
    /// delete file.
    /// </summary>
    string? key, file;
    /// <summary>
    /// revision rises on each Clear. cycles counts completed plays for the repeat limit.
    /// </summary>
    int revision, cycles;
    bool opened, finished, ownsFile;
    JObject? settings;
    FrameworkElement? host;
    Window? window;
    internal event Action? PlaybackChanged;
    internal string PlaybackDiagnostic => "cycles=" + cycles + ", finished=" + finished + ", opened=" + opened + ", position=" + visual.Position + ", visible=" + visual.IsVisible + ", window=" + (window?.WindowState) + ", played=" + played.Elapsed;
    internal bool IsDisplaying => key != null && opened && !finished && visual.Visibility == Visibility.Visible;
    internal VideoSurface(MediaElement visual, PlatformApi api) {
        // The callback given to PresentationPolicy reruns SyncPlayback for this instance.
        PresentationPolicy.Register(this, o => ((VideoSurface)o).SyncPlayback());
        this.visual = visual; this.api = api;
        // Manual states mean only the Play, Pause and Stop calls here drive playback.
        visual.LoadedBehavior = visual.UnloadedBehavior = MediaState.Manual;
        visual.IsMuted = true; visual.Volume = 0;
        visual.MediaOpened += (_, _) => { opened = true; ApplyLayout(); SyncPlayback(); PlaybackChanged?.Invoke(); };
        // Every 100 ms, compares played seconds with videoDurationSeconds. With 5, playback
        // finishes after 5 s of actual play. A missing value or 0 means no limit.
        playbackTick.Tick += (_,_) => { if((int?)settings?["videoDurationSeconds"] is int duration && duration>0 && played.Elapsed.TotalSeconds >= (int)settings!["videoDurationSeconds"]!) FinishPlayback(); };
        visual.Loaded += (_, _) => { host = visual.Parent as FrameworkElement; if(host!=null) host.SizeChanged += HostChanged; window = Window.GetWindow(visual); if(window!=null) window.StateChanged += WindowChanged; ApplyLayout(); SyncPlayback(); };
        // Unhooks the host and window taken on Loaded, so a reattached element does not keep old
        // subscriptions.
        visual.Unloaded += (_, _) => { if(host!=null) host.SizeChanged -= HostChanged; host=null; if(window!=null) window.StateChanged -= WindowChanged; window=null; };
        // With videoRepeatCount 3, the third end finishes playback. Otherwise it stops and, at
        // Background priority, reassigns the same Source to restart. It resets opened so the
        // timers wait for MediaOpened again. The captured revision drops the restart if Clear ran
        // in between.
        visual.MediaEnded += (_,_)=>{ if(key==null || finished) return; cycles++; if((int?)settings?["videoRepeatCount"] is int repeat && repeat>0 && cycles >= (int)settings!["videoRepeatCount"]!) { FinishPlayback(); return; } played.Stop(); playbackTick.Stop(); var restartRevision = revision; visual.Stop(); visual.Dispatcher.BeginInvoke(new Action(()=>{ if(restartRevision!=revision || key==null || finished) return; var source=visual.Source; opened=false; visual.Close(); visual.Source=null; visual.Source=source; SyncPlayback(); }),DispatcherPriority.Background); };
        // This second Unloaded handler also clears, so an owned cache file is deleted when the
        // element leaves the tree.
        visual.IsVisibleChanged += (_,_) => SyncPlayback(); visual.Unloaded += (_,_) => Clear();
        // Reports the decode failure to retry, so a later Show of the same key can be refused,
        // then releases the source.
        visual.MediaFailed += (_,e)=> { if(key!=null) retry.Failed(key, e.ErrorException ?? new InvalidOperationException("video_decode_failed"), DateTime.UtcNow); Clear(); };
    }
    void WindowChanged(object? sender, EventArgs e) => SyncPlayback();
    /// <summary>
    /// The timers start only once opened, so time spent opening is not counted.
    /// </summary>
    void SyncPlayback() { if(key == null || visual.Source == null) return; if(!PresentationPolicy.Lightweight && !finished && visual.IsVisible && visual.IsLoaded && window?.WindowState != WindowState.Minimized) { visual.Play(); if(opened) { played.Start(); playbackTick.Start(); } } else { visual.Pause(); played.Stop(); playbackTick.Stop(); } }
    /// <summary>
    /// Collapses the element. It becomes visible again only through Configure with changed limits
    /// or a new source.
    /// </summary>
    void FinishPlayback() { finished = true; played.Stop(); playbackTick.Stop(); visual.Pause(); visual.Visibility = Visibility.Collapsed; PlaybackChanged?.Invoke(); }
    /// <summary>
    /// A restart is needed when the duration or the repeat count differs, with missing treated as
    /// 0. The clone keeps later edits to the caller's object from having any effect.
    /// </summary>
    internal void Configure(JObject? value) { var restart = (settings?["videoDurationSeconds"]?.Value<int?>() ?? 0) != (value?["videoDurationSeconds"]?.Value<int?>() ?? 0) || (settings?["videoRepeatCount"]?.Value<int?>() ?? 0) != (value?["videoRepeatCount"]?.Value<int?>() ?? 0); settings = value == null ? null : (JObject)value.DeepClone(); if(restart) { finished=false; cycles=0; played.Reset(); if(visual.Source!=null){visual.Position=TimeSpan.Zero; visual.Visibility=Visibility.Visible;} } ApplyLayout(); SyncPlayback(); }
    void HostChanged(object s, SizeChangedEventArgs e) => ApplyLayout();
    void ApplyLayout() {
        var area = host ?? visual.Parent as FrameworkElement;
        // Does nothing until both sizes are known. MediaOpened calls it again once the video
        // dimensions exist.
        if(area == null || area.ActualWidth <= 0 || area.ActualHeight <= 0 || visual.NaturalVideoWidth <= 0 || visual.NaturalVideoHeight <= 0) return;
        double width = area.ActualWidth, height = area.ActualHeight; var mode = (string?)settings?["mode"] ?? "cover";
        if(mode != "stretch") {
            // Example: a 240×160 area with 480×270 video. Contain takes min(0.5, 0.593) and gives
            // 240×135. Cover takes 0.593 and gives about 284×160, cropped by the parent.
            var scale = mode == "contain" ? Math.Min(width / visual.NaturalVideoWidth, height / visual.NaturalVideoHeight) : Math.Max(width / visual.NaturalVideoWidth, height / visual.NaturalVideoHeight);
            width = visual.NaturalVideoWidth * scale; height = visual.NaturalVideoHeight * scale;
        }
        var x = Math.Max(-1, Math.Min(1, (double?)settings?["x"] ?? 0)); var y = Math.Max(-1, Math.Min(1, (double?)settings?["y"] ?? 0));
        // x and y in -1..1 align the video: -1 to the left or top, 0 centred, 1 to the right or
        // bottom. With cover and x=1, left = (240-284.4)·2/2 = -44.4, so the right edges meet.
        // zoom is a percentage clamped to 1×–3×.
        var left = (area.ActualWidth - width) * (x + 1) / 2; var top = (area.ActualHeight - height) * (y + 1) / 2; var zoom = Math.Max(1, Math.Min(3, ((double?)settings?["zoom"] ?? 100) / 100.0));
        visual.Stretch = Stretch.Fill;
        visual.Width = width; visual.Height = height; visual.HorizontalAlignment = HorizontalAlignment.Left; visual.VerticalAlignment = VerticalAlignment.Top;
        visual.Margin = new Thickness(left, top, 0, 0); visual.Opacity = ((double?)settings?["opacity"] ?? 100) / 100.0;
        // The scale centre is the area's centre in element coordinates, so zoom grows around the
        // visible middle.
        visual.RenderTransformOrigin = new Point(0, 0); visual.RenderTransform = new ScaleTransform(zoom, zoom, area.ActualWidth / 2 - left, area.ActualHeight / 2 - top);
    }
    /// <summary>
    /// Increments revision first, so pending downloads and restarts see a stale stamp. Delete
    /// failures leave the file on disk.
    /// </summary>
    internal void Clear() { revision++; played.Reset(); playbackTick.Stop(); cycles=0; opened=finished=false; key=null; visual.Stop(); visual.Close(); visual.Source=null; visual.Visibility=Visibility.Collapsed; if(file!=null){ try{ if(ownsFile) File.Delete(file); }catch(IOException){}catch(UnauthorizedAccessException){} file=null; ownsFile=false;} }
    /// <summary>
    /// Self-test. The clip must open within 10 s as a muted 480×270 video with a cache file. Cover
    /// with x=1 must right-align, and contain with zoom 200 and y=1 must bottom-align at scale 2.
    /// The clip must end within 5 s and must not advance while minimized. Clear must delete the
    /// cache. A delayed download must never replace a cleared or newer surface.
    /// </summary>
    internal static async Task Check(PlatformApi api) {
        var media=new MediaElement(); var host=new Grid{ClipToBounds=true}; host.Children.Add(media);
        var window=new Window{Content=host,Width=240,Height=160,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowActivated=false,ShowInTaskbar=false,Opacity=0}; var surface=new VideoSurface(media,api);
        var opened=new TaskCompletionSource<bool>(); var ended=new TaskCompletionSource<bool>();
        media.MediaOpened+=(_,_)=>opened.TrySetResult(true); media.MediaFailed+=(_,e)=>opened.TrySetException(e.ErrorException!); media.MediaEnded+=(_,_)=>ended.TrySetResult(true);
        try{ window.Show(); surface.Configure(new JObject{["mode"]="cover",["zoom"]=100,["x"]=1}); await surface.Show("/v1/test/video.mp4"); if(await Task.WhenAny(opened.Task,Task.Delay(10000))!=opened.Task) throw new Exception("Local video decoder timed out."); await opened.Task; var cached=surface.file!; if(media.NaturalVideoWidth!=480 || media.NaturalVideoHeight!=270 || !media.IsMuted || media.Volume!=0 || !File.Exists(cached)) throw new Exception("Video decode/mute/cache mismatch."); if(Math.Abs(media.Height-host.ActualHeight)>.1 || Math.Abs(media.Margin.Left-(host.ActualWidth-media.Width))>.1) throw new Exception("Video cover/right position mismatch."); surface.Configure(new JObject{["mode"]="contain",["zoom"]=200,["y"]=1}); if(Math.Abs(media.Width-host.ActualWidth)>.1 || Math.Abs(media.Margin.Top-(host.ActualHeight-media.Height))>.1 || (media.RenderTransform as ScaleTransform)?.ScaleX!=2) throw new Exception("Video contain/zoom mismatch."); if(await Task.WhenAny(ended.Task,Task.Delay(5000))!=ended.Task) throw new Exception("Video loop end event missing."); window.WindowState=WindowState.Minimized; await Task.Delay(200); var paused=media.Position; await Task.Delay(350); if(Math.Abs((media.Position-paused).TotalMilliseconds)>100) throw new Exception("Minimized video did not pause."); window.WindowState=WindowState.Normal; await Task.Delay(350); surface.Clear(); if(media.Source!=null || media.Visibility!=Visibility.Collapsed || File.Exists(cached)) throw new Exception("Video clear did not release cache/source."); var delayed=surface.Show("/v1/test/video-delayed.mp4"); surface.Clear(); await delayed; if(media.Source!=null || surface.file!=null) throw new Exception("Stale video download revived cleared surface."); delayed=surface.Show("/v1/test/video-delayed.mp4"); await surface.Show("/v1/test/video.mp4"); var latest=surface.file; await delayed; if(surface.file!=latest || media.Source?.LocalPath!=latest) throw new Exception("Stale video replaced current surface."); surface.Clear(); }
        finally { surface.Clear(); window.Close(); }
    }
    /// <summary>
    /// The caller keeps the file, so Clear will not delete it. No retry check applies here.
    /// </summary>
    internal Task ShowFile(string path) { Clear(); key="file|"+path; file=path; ownsFile=false; visual.Source=new Uri(Path.GetFullPath(path)); visual.Visibility=Visibility.Visible; SyncPlayback(); return Task.CompletedTask; }
    internal async Task Show(string url) {
        // The API token is part of the key, so the same URL under another token downloads again.
        var next = api.Token + "|" + url;
        // The same source is only re-shown and resynced, and stays hidden if finished.
        if(next == key) { if(!finished) visual.Visibility = Visibility.Visible; SyncPlayback(); return; }
        // A throttled source returns without an error.
        if(!retry.Allowed(next, DateTime.UtcNow)) return;
        Clear(); key = next; var stamp=revision;
        // After the await, a changed revision or key means a newer Show or Clear took over, and
        // the data is dropped. Downloads are capped at 20 MB.
        try { var data = await api.LoadMedia(url, 20 * 1024 * 1024); if(stamp != revision || key != next) return;
            var dir=Path.Combine(PlatformApi.DataDirectory,"MediaCache"); Directory.CreateDirectory(dir); ownsFile = true;
            file=Path.Combine(dir,Guid.NewGuid().ToString("N")+".mp4"); File.WriteAllBytes(file,data);
            visual.Source=new Uri(file); visual.Visibility=Visibility.Visible; SyncPlayback(); retry.Succeeded(next);
        }
        catch (Exception ex) { retry.Failed(next, ex, DateTime.UtcNow); if(stamp==revision) Clear(); throw; }
    }
}
internal sealed class StageReactionEvent
{
    internal int Action;
    internal string? Sender;
    internal string? Target;
    internal bool Like;
    internal bool Outgoing;
    /// <summary>
    /// Stamped in UTC when the event object is created.
    /// </summary>
    internal DateTime ReceivedAt = DateTime.UtcNow;
    /// <summary>The reaction number drawn and played; a LIKE is reaction 41.</summary>
    internal int Key => Like ? 41 : Action;
}
