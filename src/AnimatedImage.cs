/*
 * Plays animated images in a WPF Image by attaching one player per Image through a weakly keyed
 * table. Set stops any earlier player and then takes one of three routes: WebP bytes are decoded
 * in full with SkiaSharp, animations too large for the eager limits are streamed from a SkiaSharp
 * codec the player keeps, and everything else goes through WPF decoding, with multi-frame GIFs
 * composited onto a canvas by hand. The animated routes end in Activate. Activate shows frame 0,
 * hooks Loaded, Unloaded and visibility events, and lets UpdateTimer start or stop a
 * DispatcherTimer whose ticks call Advance. Stop removes the hooks, frees the codec and drops the
 * table entry.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

namespace Cyvitec.Wpf;

internal sealed class AnimatedImage
{
    /// <summary>
    /// Keyed weakly by Image, so a registered player does not keep its Image alive; Add throws on a
    /// key already present, which is why Set calls Stop first.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, AnimatedImage> players = new();
    private readonly Image target;
    private readonly DispatcherTimer timer = new();
    /// <summary>
    /// Eagerly decoded frames and their display times in milliseconds, aligned by index; frames
    /// stays empty when streaming, while delays is filled on every animated path.
    /// </summary>
    private readonly System.Collections.Generic.List<BitmapSource> frames = [];
    private readonly System.Collections.Generic.List<int> delays = [];
    private int index;
    /// <summary>
    /// -1 loops forever; otherwise it is the number of extra passes after the first, counted in
    /// repeated, and any other negative value also loops.
    /// </summary>
    private int repetitionCount = -1;
    private int repeated;
    private bool finished;
    private Window? window;
    /// <summary>
    /// Set only by TryStream: the codec, the data it reads, the one reusable bitmap each frame is
    /// decoded into, and the frame count; ReleaseStream disposes the first three.
    /// </summary>
    private SKData? streamData;
    private SKCodec? streamCodec;
    private SKBitmap? streamBitmap;
    private int streamCount;

    private AnimatedImage(Image target)
    {
        // Gives the presentation policy a callback that re-evaluates this player's timer; the cast
        // holds because the registered object is this player.
        PresentationPolicy.Register(this, o => ((AnimatedImage)o).UpdateTimer());
        this.target = target;
        // Each tick moves one frame, and Advance then sets the interval for the frame it has just
        // shown.
        timer.Tick += (_, _) => Advance();
    }

    /// <summary>
    /// A non-null codec marks streaming; after ReleaseStream this falls back to frames.Count, which
    /// is 0 for a streamed player.
    /// </summary>
    private int FrameCount => streamCodec == null ? frames.Count : streamCount;

    /// <summary>
    /// The bitmap is composited in place, so frames must be requested in sequence; Advance only
    /// steps by one and wraps to 0, which decodes fresh.
    /// </summary>
    private BitmapSource StreamFrame(int frame)
    {
        // The prior frame is the one just before, so SkiaSharp composites frame N onto the bitmap
        // as it was left by frame N-1. Frame 0 has none and decodes from scratch, and after a
        // frame that restores the previous canvas SkiaSharp rebuilds the required frame itself.
        var result = streamCodec!.GetPixels(streamBitmap!.Info, streamBitmap.GetPixels(),
            streamBitmap.RowBytes, new SKCodecOptions(frame, frame == 0 || (streamCodec.GetFrameInfo(frame - 1, out var prior) &&
                prior.DisposalMethod == SKCodecAnimationDisposalMethod.RestorePrevious) ? -1 : frame - 1));
        if (result != SKCodecResult.Success)
        {
            throw new InvalidOperationException("Frame animasi tidak lengkap: " + result);
        }
        // Caps the longer side at 1280 pixels: a 2560x1440 frame gives ratio 0.5 and is copied out
        // at 1280x720, while anything up to 1280 keeps ratio 1 and skips the resize.
        var ratio = Math.Min(1d, 1280d / Math.Max(streamBitmap.Width, streamBitmap.Height));
        using var scaled = ratio < 1
            ? streamBitmap.Resize(new SKImageInfo(
                Math.Max(1, (int)(streamBitmap.Width * ratio)),
                Math.Max(1, (int)(streamBitmap.Height * ratio)),
                SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.Medium)
            : null;
        // When no resize happens the pixels come straight from streamBitmap, which is not disposed
        // here because the next frame composites onto it.
        var output = scaled ?? streamBitmap;
        var pixels = new byte[output.RowBytes * output.Height];
        Marshal.Copy(output.GetPixels(), pixels, 0, pixels.Length);
        // Pbgra32 matches the premultiplied Bgra8888 layout of the bitmap; freezing lets WPF use
        // the frame off the creating thread.
        var source = BitmapSource.Create(output.Width, output.Height, 96, 96,
            PixelFormats.Pbgra32, null, pixels, output.RowBytes);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// The codec reads from streamData, so the data is disposed after it; nulling the fields makes
    /// FrameCount and Advance treat the player as non-streaming.
    /// </summary>
    private void ReleaseStream()
    {
        streamBitmap?.Dispose();
        streamCodec?.Dispose();
        streamData?.Dispose();
        streamBitmap = null;
        streamCodec = null;
        streamData = null;
    }

    /// <summary>
    /// Plays a 300-frame GIF resource in a real window and checks that it streams rather than
    /// decoding eagerly, animates, pauses when minimized, resumes, keeps looping and cleans up; any
    /// failed check throws before the result file is written.
    /// </summary>
    internal static async System.Threading.Tasks.Task CheckLongAnimation()
    {
        byte[] gif;
        using (var resource = System.Windows.Application.GetResourceStream(
                   new Uri("pack://application:,,,/Tests/long.gif"))!.Stream)
        using (var buffer = new MemoryStream())
        {
            resource.CopyTo(buffer);
            gif = buffer.ToArray();
        }
        var image = new MediaImage();
        var window = new Window { Content = image, Width = 200, Height = 160, ShowInTaskbar = false };
        try
        {
            window.Show();
            Set(image, gif);
            if (!players.TryGetValue(image, out var player) ||
                player.streamCount != 300 || player.frames.Count != 0)
            {
                throw new Exception("Long GIF did not use bounded streaming.");
            }
            // After a real delay the Source must differ from this first frame, which shows
            // dispatcher ticks ran Advance.
            var first = image.Source;
            await System.Threading.Tasks.Task.Delay(220);
            if (ReferenceEquals(image.Source, first) || !player.timer.IsEnabled || player.finished)
            {
                throw new Exception("Long GIF did not animate while loaded.");
            }
            // Minimizing raises StateChanged, and UpdateTimer must stop the timer; restoring must
            // start it again.
            window.WindowState = WindowState.Minimized;
            await System.Threading.Tasks.Task.Delay(100);
            if (player.timer.IsEnabled) throw new Exception("Minimized GIF still runs.");
            window.WindowState = WindowState.Normal;
            await System.Threading.Tasks.Task.Delay(100);
            if (!player.timer.IsEnabled) throw new Exception("GIF did not resume.");
            // Stops the timer so only the manual steps run; 605 steps cover more than two passes
            // over 300 frames, so the end-of-loop branch runs at least twice without finishing or
            // releasing the codec.
            player.timer.Stop();
            for (int i = 0; i < 605; i++) player.Advance();
            if (player.finished || player.streamCodec == null)
            {
                throw new Exception("Long GIF did not loop.");
            }
            // Stop must both release the codec and remove the table entry.
            Stop(image);
            if (player.streamCodec != null || players.TryGetValue(image, out _))
            {
                throw new Exception("Streaming GIF cleanup failed.");
            }
        }
        finally
        {
            // Runs on every exit; when no player is registered Stop returns at once, so a second
            // call does nothing.
            Stop(image);
            window.Close();
        }
        // Records fixed values and is reached only when every check above passed.
        System.IO.File.WriteAllText(
            System.IO.Path.Combine(Environment.CurrentDirectory, "gif-stream-validation.json"),
            new Newtonsoft.Json.Linq.JObject {
                ["passed"] = true,
                ["frames"] = 300,
                ["eagerFrames"] = 0,
                ["actualDispatcherPlayback"] = true,
                ["minimizeResumePassed"] = true,
                ["twoLoopsPassed"] = true,
                ["cleanupPassed"] = true
            }.ToString());
    }

    /// <summary>
    /// Reads the loop count through a separate SkiaSharp codec, used for the WPF-decoded GIF path.
    /// </summary>
    private static int Repetitions(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidOperationException("Animasi tidak dapat dibaca.");
        return codec.RepetitionCount;
    }

    /// <summary>
    /// Expects bytes for a two-frame animation that plays once: the first pixel red-dominant and
    /// the second blue-dominant in BGRA byte order, with 80 and 120 ms delays.
    /// </summary>
    internal static void CheckFiniteAnimation(byte[] bytes)
    {
        var image = new Image();
        try
        {
            Set(image, bytes);
            if (!players.TryGetValue(image, out var player) ||
                player.frames.Count != 2 || player.repetitionCount != 0 ||
                player.delays[0] != 80 || player.delays[1] != 120)
            {
                throw new InvalidOperationException("Finite animation metadata mismatch.");
            }
            var pixel = new byte[4];
            ((BitmapSource)image.Source!).CopyPixels(new Int32Rect(0, 0, 1, 1), pixel, 4, 0);
            if (pixel[2] < 200 || pixel[0] > 30)
                throw new InvalidOperationException("Animation first frame mismatch.");
            player.Advance();
            ((BitmapSource)image.Source!).CopyPixels(new Int32Rect(0, 0, 1, 1), pixel, 4, 0);
            if (pixel[0] < 200 || pixel[2] > 30)
                throw new InvalidOperationException("Animation second frame mismatch.");
            var lastFrame = image.Source;
            // With repetitionCount 0, the first call reaches the last frame with repeated 0 >= 0
            // and finishes; the second returns at once, so the source stays on frame two.
            player.Advance(); player.Advance();
            if (!player.finished || !ReferenceEquals(image.Source, lastFrame))
                throw new InvalidOperationException("Finite animation did not stop at final frame.");
        }
        finally
        {
            Stop(image);
        }
        if (players.TryGetValue(image, out _))
            throw new InvalidOperationException("Animation player cleanup failed.");
    }

    /// <summary>
    /// Builds a one-line diagnostic string; an Image without a player yields no-player.
    /// </summary>
    internal static string Describe(Image target)
    {
        return players.TryGetValue(target, out var player)
            ? $"frames={player.FrameCount}, index={player.index}, timer={player.timer.IsEnabled}, finished={player.finished}, loaded={target.IsLoaded}, visible={target.IsVisible}, window={player.window?.WindowState}"
            : "no-player";
    }

    /// <summary>
    /// The timer stops before the stream is released, so no tick decodes from a disposed codec, and
    /// the handlers are removed so the dropped player gets no more events.
    /// </summary>
    internal static void Stop(Image target)
    {
        if (!players.TryGetValue(target, out var player)) return;
        player.timer.Stop();
        player.ReleaseStream();
        if (player.window != null) player.window.StateChanged -= player.WindowChanged;
        player.window = null;
        target.Loaded -= player.Loaded;
        target.Unloaded -= player.Unloaded;
        target.IsVisibleChanged -= player.VisibilityChanged;
        players.Remove(target);
    }

    /// <summary>
    /// Runs only while the policy allows animation, playback is not finished, the Image is visible
    /// and loaded, there is more than one frame and the window is not minimized; a null window
    /// counts as not minimized.
    /// </summary>
    private void UpdateTimer()
    {
        if (PresentationPolicy.Animate && !finished && target.IsVisible && target.IsLoaded &&
            FrameCount > 1 && window?.WindowState != WindowState.Minimized) timer.Start();
        else timer.Stop();
    }

    /// <summary>
    /// Unhooks any earlier window before looking up the current one, so a reload never leaves two
    /// StateChanged subscriptions.
    /// </summary>
    private void Loaded(object sender, RoutedEventArgs e)
    {
        if (window != null) window.StateChanged -= WindowChanged;
        window = Window.GetWindow(target);
        if (window != null) window.StateChanged += WindowChanged;
        UpdateTimer();
    }

    /// <summary>
    /// Leaves finished and index alone, so a later Loaded resumes where playback stopped.
    /// </summary>
    private void Unloaded(object sender, RoutedEventArgs e)
    {
        timer.Stop();
        if (window != null) window.StateChanged -= WindowChanged;
        window = null;
    }

    private void WindowChanged(object? sender, EventArgs e) => UpdateTimer();
    private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateTimer();

    /// <summary>
    /// At the last frame, a finite animation either finishes with that frame still shown, or counts
    /// one more pass and wraps to frame 0.
    /// </summary>
    private void Advance()
    {
        if (finished) return;
        if (index == FrameCount - 1)
        {
            if (repetitionCount >= 0 && repeated >= repetitionCount)
            {
                finished = true;
                timer.Stop();
                return;
            }
            repeated++;
        }
        // With 3 frames, index 2 becomes (2+1)%3 = 0.
        index = (index + 1) % FrameCount;
        try
        {
            target.Source = streamCodec == null ? frames[index] : StreamFrame(index);
            // The new interval is how long the frame just shown stays up before the next tick.
            timer.Interval = TimeSpan.FromMilliseconds(delays[index]);
        }
        catch
        {
            // Any failure to produce or show a frame ends playback on the last good frame and
            // frees the stream.
            finished = true;
            timer.Stop();
            ReleaseStream();
        }
    }



    /// <summary>
    /// The entry is added before the handlers so Loaded and Stop can find it; if the Image is
    /// already loaded, its Loaded event has passed, so the handler is called directly to find the
    /// window and start the timer.
    /// </summary>
    private static void Activate(Image target, AnimatedImage player)
    {
        players.Add(target, player);
        target.Loaded += player.Loaded;
        target.Unloaded += player.Unloaded;
        target.IsVisibleChanged += player.VisibilityChanged;
        target.Source = player.streamCodec == null ? player.frames[0] : player.StreamFrame(0);
        player.timer.Interval = TimeSpan.FromMilliseconds(player.delays[0]);
        if (target.IsLoaded) player.Loaded(target, new RoutedEventArgs());
    }

    /// <summary>
    /// Decodes every WebP frame up front into frozen bitmaps, rejecting more than 240 frames or
    /// more than 24,000,000 pixels summed over all frames.
    /// </summary>
    private static void SetWebp(Image target, byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ??
            throw new InvalidOperationException("WebP tidak dapat dibaca.");
        var width = codec.Info.Width; var height = codec.Info.Height;
        // Counts at least one frame, so an image that reports zero frames still shows a picture.
        var count = Math.Max(1, codec.FrameCount);
        if (width < 1 || height < 1 || count > 240 || (long)width * height * count > 24_000_000)
            throw new InvalidOperationException("Animasi WebP terlalu besar.");
        var player = new AnimatedImage(target) { repetitionCount = codec.RepetitionCount };
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        var frameInfo = codec.FrameInfo;
        for (var i = 0; i < count; i++)
        {
            var result = codec.GetPixels(info, bitmap.GetPixels(), bitmap.RowBytes,
                new SKCodecOptions(i, i - 1));
            if (result != SKCodecResult.Success)
                throw new InvalidOperationException("Frame WebP tidak lengkap: " + result);
            var pixels = new byte[checked(bitmap.RowBytes * height)];
            Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
            var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32,
                null, pixels, bitmap.RowBytes);
            source.Freeze();
            player.frames.Add(source);
            // Durations under 20 ms are raised to 20, and a frame with no frame info gets 100 ms.
            player.delays.Add(Math.Max(20, frameInfo.Length > i ? frameInfo[i].Duration : 100));
        }
        Activate(target, player);
    }

    /// <summary>
    /// Returns true after the player takes ownership of a codec for an animation too big to decode
    /// eagerly; data and codec stay open until ReleaseStream.
    /// </summary>
    private static bool TryStream(Image target, byte[] bytes)
    {
        var data = SKData.CreateCopy(bytes);
        var codec = SKCodec.Create(data);
        if (codec == null)
        {
            data.Dispose();
            return false;
        }
        var count = codec.FrameCount;
        var width = codec.Info.Width;
        var height = codec.Info.Height;
        // A still image, or anything that fits the eager limits, returns false so the caller
        // decodes it in full instead.
        if (count <= 1 || count <= 240 && (long)width * height * count <= 24_000_000)
        {
            codec.Dispose();
            data.Dispose();
            return false;
        }
        // Streaming still bounds a single frame at 24,000,000 pixels and the count at 2000: 300
        // frames of 400x300 total 36,000,000 pixels, which is past the eager limit, so they stream
        // at 120,000 pixels per frame.
        if (width < 1 || height < 1 || (long)width * height > 24_000_000 || count > 2000)
        {
            codec.Dispose();
            data.Dispose();
            throw new InvalidOperationException("Ukuran animasi terlalu besar.");
        }
        var player = new AnimatedImage(target) { streamData = data, streamCodec = codec, streamCount = count, repetitionCount = codec.RepetitionCount };
        try
        {
            player.streamBitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            // Reads every frame's delay up front, indexed like the stream.
            foreach (var frame in codec.FrameInfo) player.delays.Add(Math.Max(20, frame.Duration));
            Activate(target, player);
            return true;
        }
        catch
        {
            // Stop removes the entry and hooks if Activate registered the player; ReleaseStream
            // covers the case where it did not.
            Stop(target);
            player.ReleaseStream();
            throw;
        }
    }

    /// <summary>
    /// Returns the fallback when the metadata is absent, the key is missing or the value cannot be
    /// converted.
    /// </summary>
    private static int Query(BitmapMetadata? metadata, string key, int fallback)
    {
        try { return metadata != null && metadata.ContainsQuery(key) ? Convert.ToInt32(metadata.GetQuery(key)) : fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// Replaces whatever player the Image had, and null clears the picture.
    /// </summary>
    internal static void Set(Image target, byte[]? bytes)
    {
        Stop(target);
        if (bytes == null)
        {
            target.Source = null;
            return;
        }
        if (WebpImage.IsWebp(bytes))
        {
            SetWebp(target, bytes);
            return;
        }
        if (TryStream(target, bytes)) return;
        // WebP was handled above, so Decode passes these bytes through unchanged here.
        using var stream = new MemoryStream(WebpImage.Decode(bytes));
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Non-GIF images and single-frame GIFs show frame 0 with no player or timer.
        if (decoder is not GifBitmapDecoder || decoder.Frames.Count < 2)
        {
            var frame = decoder.Frames[0];
            frame.Freeze();
            target.Source = frame;
            return;
        }

        var metadata = decoder.Metadata;
        // The canvas size comes from the logical screen descriptor, falling back to the first
        // frame's size.
        var width = Query(metadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
        var height = Query(metadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
        if (width < 1 || height < 1 || decoder.Frames.Count > 240 || (long)width * height * decoder.Frames.Count > 24_000_000)
        {
            throw new InvalidOperationException("Animasi gambar terlalu besar.");
        }
        var player = new AnimatedImage(target) { repetitionCount = Repetitions(bytes) };
        // Straight-alpha BGRA canvas that holds the composited picture and is reused from frame to
        // frame.
        var canvas = new byte[checked(width * height * 4)];
        var previousDisposal = 0;
        var previous = Int32Rect.Empty;
        byte[]? restore = null;
        foreach (var source in decoder.Frames)
        {
            // Applies the previous frame's disposal before drawing: 2 clears its rectangle to
            // transparent, and 3 restores the canvas saved before that frame was drawn.
            if (previousDisposal == 2 && !previous.IsEmpty)
            {
                for (var y = previous.Y; y < previous.Y + previous.Height; y++)
                    Array.Clear(canvas, (y * width + previous.X) * 4, previous.Width * 4);
            }
            else if (previousDisposal == 3 && restore != null)
            {
                Array.Copy(restore, canvas, canvas.Length);
            }
            var frameMetadata = source.Metadata as BitmapMetadata;
            var left = Query(frameMetadata, "/imgdesc/Left", 0);
            var top = Query(frameMetadata, "/imgdesc/Top", 0);
            var disposal = Query(frameMetadata, "/grctlext/Disposal", 0);
            // Snapshot taken before this frame draws, so a disposal of 3 can undo it on the next
            // pass.
            restore = disposal == 3 ? (byte[])canvas.Clone() : null;
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var incoming = new byte[source.PixelWidth * source.PixelHeight * 4];
            converted.CopyPixels(incoming, source.PixelWidth * 4, 0);
            // Clips the frame to the canvas, so a frame that reaches past the right or bottom edge
            // is drawn only up to it.
            var copyWidth = Math.Max(0, Math.Min(source.PixelWidth, width - left));
            var copyHeight = Math.Max(0, Math.Min(source.PixelHeight, height - top));
            if (left < 0 || top < 0) throw new InvalidOperationException("Posisi frame GIF tidak valid.");
            for (var y = 0; y < copyHeight; y++)
            {
                for (var x = 0; x < copyWidth; x++)
                {
                    var i = (y * source.PixelWidth + x) * 4;
                    var c = ((y + top) * width + x + left) * 4;
                    var alpha = incoming[i + 3];
                    // Fully transparent pixels leave the canvas unchanged.
                    if (alpha == 0) continue;
                    for (var k = 0; k < 3; k++)
                        canvas[c + k] = (byte)((incoming[i + k] * alpha + canvas[c + k] * (255 - alpha)) / 255);
                    // Alpha adds the uncovered share of the old alpha, so 128 over 255 gives 128 +
                    // 127 = 255.
                    canvas[c + 3] = (byte)(alpha + canvas[c + 3] * (255 - alpha) / 255);
                }
            }
            var frame = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null,
                canvas, width * 4);
            frame.Freeze();
            player.frames.Add(frame);
            // GIF delays are in hundredths of a second: 5 becomes 50 ms, a missing delay becomes
            // 100 ms, and 0 is raised to 20.
            player.delays.Add(Math.Max(20, Query(frameMetadata, "/grctlext/Delay", 10) * 10));
            previousDisposal = disposal;
            // Keeps the clipped rectangle so a disposal of 2 clears only what was drawn.
            previous = (copyWidth > 0 && copyHeight > 0)
                ? new Int32Rect(left, top, copyWidth, copyHeight) : Int32Rect.Empty;
        }
        Activate(target, player);
    }
}
