/*
 * Runs a non-interactive WPF overlay that plays queued reaction events one at a time, each for
 * 4200 ms, as procedural animations or frames from a sprite atlas, with a caption naming the
 * sender. Push feeds a queue of up to six entries, and Next starts the first entry that is at most
 * ten seconds old. Before showing an entry, Next waits up to 900 ms for the PlaybackPreparing
 * handlers, then starts the timer. A revision counter lets Pause, Reset, Cancel or a later Next
 * void that pending start. During OnRender, a small canvas-style layer (Paint, CanvasPort and the
 * draw helpers) draws through the current DrawingContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf
{
    public sealed class StageReactions : FrameworkElement
    {
        /// <summary>
        /// Pending events, oldest first; Push caps it at six by dropping the oldest, and Pause may
        /// put the interrupted event back at its head.
        /// </summary>
        private readonly Queue<StageReactionEvent> queue = new Queue<StageReactionEvent>();
        /// <summary>
        /// Drives repaints and the 4200 ms end-of-playback check; RefreshPolicy changes its
        /// interval.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        /// <summary>
        /// Event being prepared or shown; null means idle, and the Loaded, size, visibility and
        /// window-state handlers only start playback when it is null.
        /// </summary>
        private StageReactionEvent current;
        private DateTime started;
        /// <summary>
        /// Bumped by every Next, Pause and Reset, so an awaited Next can tell that its start was
        /// overtaken.
        /// </summary>
        private int playbackRevision;
        /// <summary>
        /// True while Next awaits preparation; OnRender draws nothing and the tick handler does not
        /// advance while it is set.
        /// </summary>
        private bool preparing;
        internal event Func<StageReactionEvent, Task>? PlaybackPreparing;
        internal event Action<StageReactionEvent>? PlaybackStarted;
        internal event Action? PlaybackStopped;

        /// <summary>
        /// Awaits the handler task and logs any fault by type name, so the task Next races against
        /// its timeout never faults.
        /// </summary>
        private async Task ObservePreparation(Task task)
        {
            try { await task; } catch (Exception e)
            {
                AudioDiagnostics.Write("visual-reaction-audio-error", new JObject { ["errorType"] = e.GetType().Name });
            }
        }

        /// <summary>
        /// Stops any running playback, skips stale queue entries and prepares the first fresh one.
        /// It starts the timer only if no other Next, Pause or Reset ran during the wait. If
        /// preparation takes over 900 ms, it fires PlaybackStopped and logs a timeout, but the
        /// visual still starts. If the handler throws synchronously, the catch logs it and playback
        /// also continues.
        /// </summary>
        private async void Next()
        {
            // Work stays queued while the control cannot be seen; Pause keeps the current event
            // for later.
            if (!CanDisplay)
            {
                Pause();
                return;
            }
            // Captured before any await so that the check after the wait can detect a newer call.
            int stamp = ++playbackRevision;
            timer.Stop();
            PlaybackStopped?.Invoke();
            current = null;
            // Entries older than ten seconds are thrown away here, so a backlog built up while
            // hidden is trimmed on resume.
            while (queue.Count > 0)
            {
                StageReactionEvent r = queue.Dequeue();
                if (Fresh(r)) { current = r; break; }
            }
            // Marks the chosen event as still preparing, which keeps OnRender blank until the wait
            // ends.
            preparing = current != null;
            InvalidateVisual();
            if (current == null) return;
            StageReactionEvent next = current;
            try
            {
                if (PlaybackPreparing != null)
                {
                    Task prepare = ObservePreparation(PlaybackPreparing(next));
                    if (await Task.WhenAny(prepare, Task.Delay(900)) != prepare)
                    {
                        // Fires only if this call still owns the playback, so a newer call's state
                        // is not stopped twice.
                        if (stamp == playbackRevision && ReferenceEquals(current, next)) PlaybackStopped?.Invoke();
                        AudioDiagnostics.Write("visual-reaction-audio-timeout", new JObject { ["action"] = next.Action });
                    }
                }
            }
            catch (Exception e)
            {
                AudioDiagnostics.Write("visual-reaction-prepare-error", new JObject { ["errorType"] = e.GetType().Name });
            }
            // A newer Next, a Pause, a Reset or a Cancel changed the state during the await, so
            // this start is abandoned.
            if (stamp != playbackRevision || !ReferenceEquals(current, next)) return;
            preparing = false;
            started = DateTime.UtcNow;
            timer.Start();
            PlaybackStarted?.Invoke(current);
            InvalidateVisual();
        }

        /// <summary>
        /// A null host compares unequal to Minimized, so a control with no window still counts as
        /// displayable when loaded, visible and sized.
        /// </summary>
        private bool CanDisplay => IsLoaded && IsVisible && ActualWidth > 0 && ActualHeight > 0 &&
            host?.WindowState != WindowState.Minimized;
        /// <summary>
        /// Pausing on minimize requeues the current event; restoring the window resumes it from the
        /// start.
        /// </summary>
        private void HostStateChanged(object sender, EventArgs args)
        {
            if (!CanDisplay) { Pause(); return; }
            if (current == null) Next();
        }

        /// <summary>
        /// False while preparing, even though current is already set.
        /// </summary>
        internal bool Playing => current != null && !preparing;
        internal int QueuedCount => queue.Count;

        /// <summary>
        /// Lightweight mode ticks only every 4200 ms, about once per playback, instead of roughly
        /// 30 times a second.
        /// </summary>
        private void RefreshPolicy()
        {
            timer.Interval = TimeSpan.FromMilliseconds(PresentationPolicy.Lightweight ? 4200 : 33);
            InvalidateVisual();
        }

        /// <summary>
        /// Rendering, timing and lifecycle are all set up here; the atlas is loaded once per
        /// instance.
        /// </summary>
        public StageReactions()
        {
            // The callback re-applies the timer interval whenever the presentation policy notifies
            // it; the next line applies the current policy immediately.
            PresentationPolicy.Register(this, o => ((StageReactions)o).RefreshPolicy());
            RefreshPolicy();
            // The overlay never takes mouse input, so controls under it stay usable.
            IsHitTestVisible = false;
            c = new CanvasPort(this);
            timer.Tick += (_, _) =>
            {
                // Ends a playback once 4200 ms have passed since it started, then moves to the
                // next event; preparation time is excluded because started is set after it.
                if (!preparing && (DateTime.UtcNow - started).TotalMilliseconds >= 4200) Next();
                InvalidateVisual();
            };
            Loaded += (_, _) =>
            {
                // Unhooks the previous window first, so a reload does not subscribe the handler
                // twice.
                if (host != null) host.StateChanged -= HostStateChanged;
                host = Window.GetWindow(this);
                if (host != null) host.StateChanged += HostStateChanged;
                if (CanDisplay && current == null) Next();
            };
            SizeChanged += (_, _) => { if (!CanDisplay) Pause(); else if (current == null) Next(); };
            Unloaded += (_, _) =>
            {
                if (host != null) host.StateChanged -= HostStateChanged;
                host = null;
                // Reset drops the queue as well, so an unloaded overlay keeps nothing to replay.
                Reset();
            };
            IsVisibleChanged += (_, _) => { if (!IsVisible) Pause(); else if (CanDisplay && current == null) Next(); };
            atlas = new BitmapImage(new Uri("pack://application:,,,/Assets/caricature-atlas.png"));
            // Frozen so the bitmap is immutable and shared by every CroppedBitmap made from it.
            atlas.Freeze();
        }

        /// <summary>
        /// Events older than ten seconds by their receive time are never queued or played.
        /// </summary>
        private static bool Fresh(StageReactionEvent value) => (DateTime.UtcNow - value.ReceivedAt).TotalSeconds <= 10;
        /// <summary>
        /// Non-like events must have an action from 1 to 46; rejected or stale events are returned
        /// unchanged without being queued. Likes pass whatever their action.
        /// </summary>
        internal StageReactionEvent Push(StageReactionEvent value)
        {
            if (!Fresh(value) || (!value.Like && (value.Action < 1 || value.Action > 46))) return value;
            // Keeps at most six waiting; for example, a seventh push evicts the oldest entry.
            if (queue.Count >= 6) queue.Dequeue();
            queue.Enqueue(value);
            if (current == null && CanDisplay) Next();
            return value;
        }
        /// <summary>
        /// Stops playback and invalidates any pending start. A still-fresh current event goes back
        /// to the front of the queue, and the remaining space holds the earliest of the others. For
        /// example, with six queued plus current, the result is current followed by the first five,
        /// and the sixth is dropped.
        /// </summary>
        private void Pause()
        {
            StageReactionEvent item = current;
            playbackRevision++;
            preparing = false;
            PlaybackStopped?.Invoke();
            current = null;
            timer.Stop();
            if (item != null && Fresh(item))
            {
                StageReactionEvent[] rest = queue.ToArray();
                queue.Clear();
                queue.Enqueue(item);
                foreach (StageReactionEvent r in rest) if (queue.Count < 6) queue.Enqueue(r);
            }
            InvalidateVisual();
        }
        /// <summary>
        /// Removes every queued occurrence by reference, keeping the order of the rest. If the
        /// event is playing, it moves on; Next bumps the revision, which voids any pending start of
        /// it.
        /// </summary>
        internal void Cancel(StageReactionEvent value)
        {
            List<StageReactionEvent> rest = new List<StageReactionEvent>();
            while (queue.Count > 0) { StageReactionEvent item = queue.Dequeue(); if (!ReferenceEquals(item, value)) rest.Add(item); }
            foreach (StageReactionEvent item in rest) queue.Enqueue(item);
            if (ReferenceEquals(current, value)) { current = null; Next(); }
        }
        /// <summary>
        /// Renders each action 1 to 46 on an off-screen 360 by 260 instance into numbered PNGs
        /// under a stage-audit folder in the working directory. Then it checks that the laughing
        /// emoji produced a colored bitmap, throwing if not. The probe is never loaded, but
        /// OnRender only needs current and a size, so setting current directly is enough.
        /// </summary>
        internal static void CheckRender() {
            StageReactions probe = new StageReactions { Width = 360, Height = 260 };
            probe.Measure(new Size(360, 260));
            probe.Arrange(new Rect(0, 0, 360, 260));
            string root = System.IO.Path.Combine(Environment.CurrentDirectory, "stage-audit");
            System.IO.Directory.CreateDirectory(root);
            for (int i = 1; i <= 46; i++)
            {
                probe.current = new StageReactionEvent { Action = i, Sender = "Fixture" };
                // Backdates the start by 2100 ms, which gives a progress of 0.5 when animating,
                // the middle of playback at full opacity.
                probe.started = DateTime.UtcNow.AddMilliseconds(-2100);
                probe.InvalidateVisual();
                probe.UpdateLayout();
                RenderTargetBitmap bitmap = new RenderTargetBitmap(360, 260, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(probe);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (System.IO.FileStream stream = System.IO.File.Create(System.IO.Path.Combine(root, i.ToString("00") + ".png"))) encoder.Save(stream);
            }
            // The cache was filled while action 1 was drawn above; a missing entry or a non-bitmap
            // source means the image path was not used.
            if (!probe.emojiImages.TryGetValue("😂", out ImageSource? tested) || tested is not BitmapSource emoji) throw new InvalidOperationException("Stage color emoji was not rendered.");
            // Treats each pixel as four bytes and counts those whose fourth byte exceeds 100,
            // third exceeds 150, second exceeds 80 and first is below 80; fewer than 30 fails.
            byte[] pixels = new byte[emoji.PixelWidth * emoji.PixelHeight * 4];
            emoji.CopyPixels(pixels, emoji.PixelWidth * 4, 0);
            int saturated = 0;
            for (int i = 0; i < pixels.Length; i += 4)
                if (pixels[i + 3] > 100 && pixels[i + 2] > 150 && pixels[i + 1] > 80 && pixels[i] < 80) saturated++;
            if (saturated < 30) throw new InvalidOperationException("Stage emoji color missing.");
            probe.Reset();
        }
        /// <summary>
        /// Like Pause but also empties the queue and keeps nothing for later.
        /// </summary>
        internal void Reset()
        {
            playbackRevision++;
            preparing = false;
            PlaybackStopped?.Invoke();
            queue.Clear();
            current = null;
            timer.Stop();
            InvalidateVisual();
        }

        /// <summary>
        /// Four hex colors parsed by ColorConverter whenever a brush is built.
        /// </summary>
        private const string CYAN = "#5ef7ff", YELLOW = "#ffd43b", GREEN = "#24e878", PINK = "#ff5db1";
        private CanvasPort c;
        private Paint paint = new Paint();
        private BitmapSource atlas;
        private readonly Dictionary<string, ImageSource?> emojiImages = new Dictionary<string, ImageSource?>();
        /// <summary>
        /// Valid only during OnRender; every drawing helper below writes through it.
        /// </summary>
        private DrawingContext context;
        private Window host;
        /// <summary>
        /// Identity scale; sizes in the draw methods are already device-independent units.
        /// </summary>
        private static double dp(double v) => v;
        /// <summary>
        /// Sine wave mapped into 0 to 1 at hz cycles per unit of t; t is progress from 0 to 1 over
        /// the 4200 ms playback.
        /// </summary>
        private static double pulse(double t, double hz) => 0.5 + 0.5 * Math.Sin(t * Math.PI * 2 * hz);
        /// <summary>
        /// Fractional part, used to loop particle phases; for example fract(2.3) is 0.3 and
        /// fract(-0.25) is 0.75.
        /// </summary>
        private static double fract(double v) => v - Math.Floor(v);
        private double getWidth() => ActualWidth;
        private double getHeight() => ActualHeight;
        /// <summary>
        /// Rotating palette by index: 0 pink, 1 cyan, 2 yellow, 3 green, 4 pink, 6 green, since the
        /// divisibility tests run in that order.
        /// </summary>
        private static string color(int i) => i % 4 == 0 ? PINK : i % 3 == 0 ? GREEN : i % 2 == 0 ? YELLOW : CYAN;
        private struct Ink { internal string Color; internal double Opacity; }
        /// <summary>
        /// Clamps opacity into 0 to 1, so fading formulas may overshoot safely.
        /// </summary>
        private static Ink alpha(string color, double value) => new Ink { Color = color, Opacity = Math.Max(0, Math.Min(1, value)) };
        /// <summary>
        /// Builds a fresh brush on each call from the hex string and opacity.
        /// </summary>
        private Brush Brush(Ink ink) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(ink.Color)) { Opacity = ink.Opacity };
        private Pen Pen() => new Pen(Brush(paint.ink), paint.width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        /// <summary>
        /// Mutable drawing state shared by the helpers; OnRender replaces it each frame so a style
        /// left by one animation does not carry over.
        /// </summary>
        private sealed class Paint
        {
            internal sealed class Cap { internal const string ROUND = "round"; }
            internal sealed class Style { internal const string STROKE = "stroke", FILL = "fill"; }
            internal string mode = "fill";
            internal Ink ink = alpha("#fff", 1);
            internal double width = 1;
            internal void setColor(string color) => ink = alpha(color, 1);
            internal void setColor(Ink color) => ink = color;
            internal void setStyle(string value) => mode = value;
            internal void setStrokeWidth(double value) => width = value;
            internal void setStrokeCap(string value) { }
        }
        /// <summary>
        /// Fills with the current ink unless the mode is stroke, in which case it outlines with the
        /// current pen width.
        /// </summary>
        private void Shape(Geometry geometry) => context.DrawGeometry(paint.mode == Paint.Style.STROKE ? null : Brush(paint.ink), paint.mode == Paint.Style.STROKE ? Pen() : null, geometry);
        /// <summary>
        /// Canvas-style facade over the owner's DrawingContext; it counts pushed transforms so that
        /// restore can unwind to the depth recorded by the matching save.
        /// </summary>
        private sealed class CanvasPort
        {
            private readonly StageReactions owner;
            private int depth;
            private Stack<int> saves = new Stack<int>();
            internal CanvasPort(StageReactions value) => owner = value;
            internal void save() => saves.Push(depth);
            /// <summary>
            /// Pops only transforms pushed through rotate since the save; pushes made directly on
            /// the context are not counted.
            /// </summary>
            internal void restore() { int level = saves.Pop(); while (depth > level) { owner.context.Pop(); depth--; } }
            internal void rotate(double angle, double x, double y) { owner.context.PushTransform(new RotateTransform(angle, x, y)); depth++; }
            internal void drawCircle(double x, double y, double radius, Paint unused) => owner.Shape(new EllipseGeometry(new Point(x, y), Math.Max(0, radius), Math.Max(0, radius)));
            internal void drawOval(double l, double t, double r, double b, Paint unused) => owner.Shape(new EllipseGeometry(new Point((l + r) / 2, (t + b) / 2), Math.Abs(r - l) / 2, Math.Abs(b - t) / 2));
            internal void drawRect(double l, double t, double r, double b, Paint unused) => owner.Shape(new RectangleGeometry(new Rect(Math.Min(l, r), Math.Min(t, b), Math.Abs(r - l), Math.Abs(b - t))));
            internal void drawLine(double x, double y, double X, double Y, Paint unused) => owner.context.DrawLine(owner.Pen(), new Point(x, y), new Point(X, Y));
            /// <summary>
            /// Angles are in degrees from the positive x axis and sweep clockwise; the large-arc
            /// flag is set past 180 degrees, so a 210-degree sweep takes the long way round.
            /// </summary>
            internal void drawArc(double l, double t, double r, double b, double start, double sweep, bool center, Paint unused)
            {
                double rx = (r - l) / 2, ry = (b - t) / 2, cx = (l + r) / 2, cy = (t + b) / 2;
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext g = geometry.Open())
                {
                    g.BeginFigure(new Point(cx + rx * Math.Cos(start * Math.PI / 180), cy + ry * Math.Sin(start * Math.PI / 180)), false, false);
                    g.ArcTo(new Point(cx + rx * Math.Cos((start + sweep) * Math.PI / 180), cy + ry * Math.Sin((start + sweep) * Math.PI / 180)), new Size(rx, ry), 0, Math.Abs(sweep) > 180, SweepDirection.Clockwise, true, false);
                }
                owner.Shape(geometry);
            }
        }

        /// <summary>
        /// Draws a glyph centered at x, y with clamped opacity, scaled about that point. Text whose
        /// first character is above 255, other than the heart, is drawn as a cached image when one
        /// is available. A null result is cached too, so a failed lookup is not repeated. Otherwise
        /// the text is set in the emoji typeface, pink for the heart and white for anything else.
        /// Both paths pop the two pushes.
        /// </summary>
        private void emoji(CanvasPort unused, string text, double x, double y, double size, double a, double scale)
        {
            context.PushOpacity(Math.Max(0, Math.Min(1, a)));
            context.PushTransform(new ScaleTransform(scale, scale, x, y));
            if (text != "♥" && text.Length > 0 && text[0] > 255)
            {
                if (!emojiImages.TryGetValue(text, out ImageSource? image))
                {
                    image = (Features.EmojiContent(text) as System.Windows.Controls.Image)?.Source;
                    emojiImages[text] = image;
                }
                if (image != null)
                {
                    // The image fills a square 4/3 of the size wide; for example size 52 gives
                    // about 69 units centered on the point.
                    context.DrawImage(image, new Rect(x - size * 2 / 3, y - size * 2 / 3, size * 4 / 3, size * 4 / 3));
                    context.Pop(); context.Pop();
                    return;
                }
            }
            FormattedText fallback = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Emoji"), size, Brush(text == "♥" ? alpha(PINK, 1) : alpha("#fff", 1)), 1);
            context.DrawText(fallback, new Point(x - fallback.Width / 2, y - fallback.Height / 2));
            context.Pop(); context.Pop();
        }
        /// <summary>
        /// Four points at 90-degree steps from angle a form a filled diamond in the given ink.
        /// </summary>
        private void star(CanvasPort unused, double x, double y, double r, double a, Ink color) { paint.setColor(color); StreamGeometry g = new StreamGeometry(); using (StreamGeometryContext c = g.Open()) for (int i = 0; i < 4; i++) { Point p = new Point(x + Math.Cos(a + i * Math.PI * 0.5) * r, y + Math.Sin(a + i * Math.PI * 0.5) * r); if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, false); } Shape(g); }

        /// <summary>
        /// The absolute sine gives ten bounces per playback; five tear drops fall 46 units on
        /// alternating sides and fade as they go.
        /// </summary>
        private void drawLaugh(double t, double e, double x, double y)
        {
            double bounce = Math.Abs(Math.Sin(t * Math.PI * 10)) * dp(12);
            emoji(c, "😂", x, y - bounce, dp(52), e, 1 + 0.1 * pulse(t, 10));
            for (int i = 0; i < 5; i++) { double p = fract(t * 2.7 + i * 0.19); paint.setColor(alpha(CYAN, e * (1 - p))); c.drawOval(x + (i % 2 == 0 ? -1 : 1) * dp(32 + i * 4), y + dp(2) + p * dp(46), x + (i % 2 == 0 ? -1 : 1) * dp(32 + i * 4) + dp(5), y + dp(10) + p * dp(46), paint); }
        }
        private void drawShy(double t, double e, double x, double y) { double sway = Math.Sin(t * Math.PI * 6) * dp(18); emoji(c, "😊", x + sway, y, dp(51), e, 0.92 + 0.08 * pulse(t, 6)); paint.setColor(alpha(PINK, e * 0.55)); c.drawCircle(x - dp(17) + sway, y + dp(8), dp(7), paint); c.drawCircle(x + dp(17) + sway, y + dp(8), dp(7), paint); }
        private void drawKiss(double t, double e, double x, double y)
        {
            emoji(c, "😘", x - dp(22), y, dp(49), e, 1);
            // Hearts travel rightward along an arch across up to 42% of the width, fading to
            // nothing as their phase reaches 1.
            for (int i = 0; i < 7; i++) { double p = fract(t * 1.8 + i * 0.13); double hx = x + dp(5) + p * (getWidth() * 0.42), hy = y - dp(8) - Math.Sin(p * Math.PI) * dp(55) + (i % 3) * dp(7); emoji(c, "♥", hx, hy, dp(13 + i % 3 * 3), e * (1 - p), 1); }
        }
        private void drawDance(double t, double e, double x, double y)
        {
            double jump = Math.Sin(t * Math.PI * 10) * dp(25);
            // The save and restore pair confines the sway rotation to the dancer, so the notes
            // that follow stay upright.
            c.save(); c.rotate(Math.Sin(t * Math.PI * 10) * 13, x + jump, y); emoji(c, "🕺", x + jump, y, dp(55), e, 1); c.restore();
            for (int i = 0; i < 6; i++) emoji(c, i % 2 == 0 ? "♪" : "♫", x + (i % 2 * 2 - 1) * dp(45 + i * 7), y - dp(10 + i % 3 * 18), dp(18), e * (0.55 + 0.45 * pulse(t + i * 0.1, 4)), 1);
        }
        private void drawApplause(double t, double e, double x, double y)
        {
            double hit = dp(15 + 13 * pulse(t, 8));
            emoji(c, "👏", x - hit, y, dp(46), e, 1); emoji(c, "👏", x + hit, y, dp(46), e, 1);
            // Stars flash only near the peak of each clap, when the pulse exceeds 0.72.
            if (pulse(t, 8) > 0.72) for (int i = 0; i < 8; i++) star(c, x, y, dp(28 + i * 3), i * Math.PI / 4, alpha(YELLOW, e));
        }
        private void drawCelebration(double t, double e)
        {
            // 34 confetti strips spread horizontally by golden-ratio steps of the index fall the
            // full height while spinning; this effect ignores the center point and uses the whole
            // control.
            for (int i = 0; i < 34; i++) { double p = fract(t * 1.2 + i * 0.071), px = fract(i * 0.618) * getWidth(), py = p * getHeight(); paint.setColor(alpha(color(i), e * (1 - p * 0.45))); c.save(); c.rotate(t * 720 + i * 31, px, py); c.drawRect(px - dp(2), py - dp(5), px + dp(2), py + dp(5), paint); c.restore(); }
            emoji(c, "🎉", getWidth() * 0.5, getHeight() * 0.5, dp(58), e, 1 + 0.12 * pulse(t, 4));
        }
        private void drawSurprise(double t, double e, double x, double y) { double shake = Math.Sin(t * Math.PI * 34) * dp(5) * e; emoji(c, "😱", x + shake, y, dp(54), e, 1 + 0.12 * pulse(t, 7)); emoji(c, "!", x - dp(58), y - dp(35), dp(34), e, 1); emoji(c, "!", x + dp(58), y - dp(35), dp(34), e, 1); }
        private void drawSleepy(double t, double e, double x, double y) { c.save(); c.rotate(Math.Sin(t * Math.PI * 2) * 8, x, y); emoji(c, "😴", x, y + dp(7), dp(52), e, 1); c.restore(); for (int i = 0; i < 4; i++) { double p = fract(t * .7 + i * .23); emoji(c, i == 3 ? "Z" : "z", x + dp(24) + p * dp(65), y - dp(13) - p * dp(58), dp(15 + i * 3), e * (1 - p), 1); } }
        private void drawFacepalm(double t, double e, double x, double y) { double rock = Math.Sin(t * Math.PI * 5) * dp(5); emoji(c, "🤦", x, y + rock, dp(57), e, 1); paint.setStyle(Paint.Style.STROKE); paint.setStrokeWidth(dp(2)); paint.setColor(alpha(CYAN, e * .65)); for (int i = 0; i < 3; i++) c.drawCircle(x + dp(43), y - dp(24), dp(7 + i * 5) * pulse(t + i * .1, 2), paint); paint.setStyle(Paint.Style.FILL); }
        private void drawSpirit(double t, double e, double x, double y) { double lift = dp(8) * pulse(t, 5); emoji(c, "💪", x, y - lift, dp(59), e, 1 + .16 * pulse(t, 5)); paint.setStyle(Paint.Style.STROKE); paint.setStrokeWidth(dp(4)); for (int i = 0; i < 10; i++) { paint.setColor(alpha(color(i), e * (.45 + .5 * pulse(t + i * .08, 5)))); double a = i * Math.PI * 2 / 10; c.drawLine(x + Math.Cos(a) * dp(38), y + Math.Sin(a) * dp(38), x + Math.Cos(a) * dp(60), y + Math.Sin(a) * dp(60), paint); } paint.setStyle(Paint.Style.FILL); }

        /// <summary>
        /// Handles kinds 11 to 20; the emoji index is kind minus 11, clamped into the array. Kinds
        /// 13, 15 and 20 use 28 particles, and the others use 16. Kinds 11 and 19 rain hearts or
        /// dollar signs from top to bottom. The other kinds use colored dots on an expanding ring
        /// that turns one way for even kinds and the other way for odd kinds.
        /// </summary>
        private void drawVip(int kind, double t, double e, double x, double y)
        {
            string[] emojis = { "🌹", "🐉", "🎆", "👑", "🪩", "☄", "🌀", "🪽", "💸", "✨" };
            double radius = dp(24 + 10 * pulse(t, 3));
            emoji(c, emojis[Math.Max(0, Math.Min(emojis.Length - 1, kind - 11))], x, y - dp(8) * pulse(t, 4), kind == 12 ? dp(62) : dp(54), e, 1 + .18 * pulse(t, 4));
            int n = kind == 13 || kind == 15 || kind == 20 ? 28 : 16;
            for (int i = 0; i < n; i++)
            {
                double phase = fract(t * (kind == 11 || kind == 19 ? 1.1 : 1.8) + i / (double)n);
                double a = i * Math.PI * 2 / n + t * (kind % 2 == 0 ? 4 : -3), r = radius + phase * dp(72);
                double px = x + Math.Cos(a) * r, py = kind == 11 || kind == 19 ? phase * getHeight() : y + Math.Sin(a) * r;
                paint.setColor(alpha(kind == 11 ? PINK : kind == 19 ? GREEN : color(i), e * (1 - phase * .7)));
                if (kind == 11) emoji(c, "♥", px, py, dp(8 + i % 3 * 2), e * (1 - phase), 1);
                else if (kind == 19) emoji(c, "$", px, py, dp(9 + i % 3 * 2), e * (1 - phase), 1);
                else c.drawCircle(px, py, dp(2 + i % 3), paint);
            }
            // The small crown drops from 62 units above to the center as the playback progresses.
            if (kind == 14) emoji(c, "👑", x, y - dp(62) * (1 - t), dp(38), e, 1);
            if (kind == 17) { paint.setStyle(Paint.Style.STROKE); paint.setStrokeWidth(dp(5)); paint.setColor(alpha(CYAN, e)); c.drawCircle(x, y, dp(65) * pulse(t, 3), paint); paint.setStyle(Paint.Style.FILL); }
            if (kind == 18) { emoji(c, "🪽", x - dp(42), y, dp(42), e, 1); emoji(c, "🪽", x + dp(42), y, dp(42), e, 1); }
        }
        /// <summary>
        /// Kinds 21 to 30 map to indices 0 to 9; the index also offsets the particle palette so
        /// neighbouring kinds differ in color.
        /// </summary>
        private void drawCommonExtra(int kind, double t, double e, double x, double y)
        {
            string[] icons = { "❤️", "😢", "😡", "👍", "👎", "🙏", "🤔", "😎", "👌", "👋" };
            int index = Math.Max(0, Math.Min(9, kind - 21));
            double bounce = Math.Sin(t * Math.PI * 8) * dp(8), sway = Math.Sin(t * Math.PI * 6) * 10;
            c.save(); c.rotate(sway, x, y + bounce); emoji(c, icons[index], x, y + bounce, dp(56), e, 1 + 0.12 * pulse(t, 5)); c.restore();
            for (int i = 0; i < 16; i++) { double p = fract(t * 1.7 + i / 16.0), a = i * Math.PI * 2 / 16 + t * (i % 2 == 0 ? 3 : -2), r = dp(38) + p * dp(55); paint.setColor(alpha(color(i + index), e * (1 - p))); c.drawCircle(x + Math.Cos(a) * r, y + Math.Sin(a) * r, dp(2 + i % 3), paint); }
        }
        /// <summary>
        /// Kinds 31 to 40: three rotating arcs, 34 spiralling particles and a bobbing icon. Indices
        /// 0, 6 and 9 also get a ring of twelve stars.
        /// </summary>
        private void drawVipExtra(int kind, double t, double e, double x, double y)
        {
            string[] icons = { "🔥", "🌌", "⚡", "💎", "🌈", "🏰", "🚀", "💫", "🏆", "☀️" };
            int index = Math.Max(0, Math.Min(9, kind - 31));
            string tone = index % 3 == 0 ? YELLOW : index % 3 == 1 ? CYAN : PINK;
            double spin = t * (index % 2 == 0 ? 8 : -8);
            paint.setStyle(Paint.Style.STROKE); paint.setStrokeCap(Paint.Cap.ROUND);
            // Multiplying by 57 converts the spin from radians to approximate degrees for the arc
            // start.
            for (int band = 0; band < 3; band++) { paint.setStrokeWidth(dp(2 + band)); paint.setColor(alpha(band == 1 ? CYAN : tone, e * (.85 - band * .15))); double rr = dp(34 + band * 18) + dp(8) * pulse(t, 2 + band); c.drawArc(x - rr, y - rr, x + rr, y + rr, spin * 57 + band * 70, 210 + band * 30, false, paint); }
            paint.setStyle(Paint.Style.FILL);
            for (int i = 0; i < 34; i++)
            {
                double p = fract(t * (1.5 + index * .08) + i / 34.0), a = i * .74 + spin, r = dp(30 + p * 92);
                // Indices 0 and 6 lift their particles by up to 48 units, so they rise instead of
                // hovering.
                double px = x + Math.Cos(a) * r, py = y + Math.Sin(a) * dp(30 + p * 82) - p * dp(index == 0 || index == 6 ? 48 : 8);
                paint.setColor(alpha(color(i + index), e * (1 - p * .75))); c.drawCircle(px, py, dp(2 + i % 3), paint);
            }
            double bump = Math.Sin(t * Math.PI * 6) * dp(8); emoji(c, icons[index], x, y + bump, dp(index == 6 ? 62 : 58), e, 1 + .18 * pulse(t, 4));
            if (index == 0 || index == 6 || index == 9) for (int i = 0; i < 12; i++) { double a = i * Math.PI / 6 + spin; star(c, x + Math.Cos(a) * dp(68), y + Math.Sin(a) * dp(68), dp(4 + i % 2 * 3), a, alpha(tone, e)); }
        }
        /// <summary>
        /// Draws the like effect: a pulsing large heart with 24 hearts and sparkles spiralling out
        /// and upward.
        /// </summary>
        private void drawLike(double t, double e, double x, double y) { double pop = 1 + .18 * pulse(t, 4); emoji(c, "♥", x, y, dp(72), e, pop); for (int i = 0; i < 24; i++) { double p = fract(t * 1.35 + i / 24.0), a = i * Math.PI * 2 / 24 + t * (i % 2 == 0 ? 2.2 : -1.8), r = dp(34) + p * dp(92); emoji(c, i % 3 == 0 ? "♥" : "✦", x + Math.Cos(a) * r, y + Math.Sin(a) * r - p * dp(24), dp(8 + i % 3 * 3), e * (1 - p), 1); } }
        private void drawAmbientParticles(double t, double e, double x, double y) { for (int i = 0; i < 12; i++) { double a = i * Math.PI / 6 + t * (i % 2 == 0 ? 2.1 : -1.7), r = dp(48 + i % 4 * 12) * (.7 + .3 * pulse(t + i * .04, 2)); paint.setColor(alpha(color(i), e * .35)); c.drawCircle(x + Math.Cos(a) * r, y + Math.Sin(a) * r, dp(2 + i % 3), paint); } }

        /// <summary>
        /// Draws nothing while idle or preparing. It scales the effect by 1.6 about a point just
        /// above center, picks the animation by kind (likes as 41), then draws an unscaled caption
        /// box below. Opacity fades in over the first seventh and out over the last sixth of the
        /// playback. For example, at progress 0.05 it is 0.35, and at 0.9 it is 0.6.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (current == null || preparing || ActualWidth <= 0 || ActualHeight <= 0) return;
            context = dc;
            // Without animation every frame shows the midpoint, 0.5, so the effect is static at
            // full opacity.
            double progress = PresentationPolicy.Animate ? Math.Min(.999, (DateTime.UtcNow - started).TotalMilliseconds / 4200) : .5;
            double opacity = Math.Min(1, progress * 7) * Math.Min(1, (1 - progress) * 6), x = ActualWidth * .5, y = ActualHeight * .48;
            paint = new Paint();
            dc.PushTransform(new ScaleTransform(1.6, 1.6, x, y));
            drawAmbientParticles(progress, opacity, x, y);
            int kind = current.Like ? 41 : current.Action;
            if (kind == 1) drawLaugh(progress, opacity, x, y); else if (kind == 2) drawShy(progress, opacity, x, y); else if (kind == 3) drawKiss(progress, opacity, x, y);
            else if (kind == 4) drawDance(progress, opacity, x, y); else if (kind == 5) drawApplause(progress, opacity, x, y); else if (kind == 6) drawCelebration(progress, opacity);
            else if (kind == 7) drawSurprise(progress, opacity, x, y); else if (kind == 8) drawSleepy(progress, opacity, x, y); else if (kind == 9) drawFacepalm(progress, opacity, x, y);
            else if (kind == 10) drawSpirit(progress, opacity, x, y);
            else if (kind == 41) drawLike(progress, opacity, x, y);
            else if (kind <= 20) drawVip(kind, progress, opacity, x, y);
            else if (kind <= 30) drawCommonExtra(kind, progress, opacity, x, y);
            else if (kind <= 40) drawVipExtra(kind, progress, opacity, x, y);
            else DrawAtlas(kind, progress, opacity, x, y);
            // Ends the 1.6 scale, so the caption is drawn at normal size.
            dc.Pop();
            // An outgoing like names its target; every other case names the sender with a suffix.
            string prefix = current.Like && current.Outgoing ? "Kirim LIKE ke " : string.Empty;
            string name = current.Like && current.Outgoing ? current.Target : current.Sender;
            string suffix = current.Like && current.Outgoing ? string.Empty : current.Like ? " mengirim LIKE" : " mengirim reaksi";
            FormattedText text = new FormattedText(prefix + (name ?? "Anggota") + suffix, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13.0, Brushes.White, 1.0);
            // Highlights just the name in yellow; when the name is null, the fallback text stays
            // white.
            if (!string.IsNullOrEmpty(name)) text.SetForegroundBrush(Brush(alpha(YELLOW, 1)), prefix.Length, name.Length);
            text.MaxTextWidth = Math.Max(1, ActualWidth * .95 - 20);
            text.Trimming = TextTrimming.CharacterEllipsis;
            dc.PushOpacity(opacity);
            double boxX = (ActualWidth - text.Width) / 2 - 10;
            dc.DrawRoundedRectangle(Brush(alpha("#000", .93)), new Pen(Brush(alpha(current.Like ? PINK : CYAN, 1)), 1), new Rect(boxX, ActualHeight * .5 + 76, text.Width + 20, text.Height + 12), 9, 9);
            dc.DrawText(text, new Point(boxX + 10, ActualHeight * .5 + 82)); dc.Pop();
            // Cleared so no helper can draw through a context that is no longer current.
            context = null;
        }

        /// <summary>
        /// Draws frames from an atlas of eight columns and five rows, one row per action 42 to 46.
        /// Here t times 4.2 is seconds, so 42, 43 and 44 loop every 0.8, 0.64 and 1.12 seconds,
        /// while 45 and 46 play once over about three seconds and then hold the last frame. For
        /// example, action 43 at t 0.5 is at 2.1 seconds, a phase of about 0.28, which is frame 2.
        /// </summary>
        private void DrawAtlas(int action, double t, double opacity, double x, double y)
        {
            if (action < 42 || action > 46) return;
            int index = action - 42;
            double progress;
            switch (action) { case 42: progress = (t * 4.2 / 0.8) % 1; break; case 43: progress = (t * 4.2 / 0.64) % 1; break; case 44: progress = (t * 4.2 / 1.12) % 1; break; default: progress = Math.Min(.999, t / .72); break; }
            double dx = x, dy = y, tilt = 0, scale = 1;
            if (action == 42) { dy += Math.Sin(t * 4.2 * 11) * 5; tilt = Math.Sin(t * 4.2 * 7) * 4; scale = .98 + .02 * Math.Cos(t * 4.2 * 11); }
            // Slides from 40% of the width left of center to 40% right over the playback.
            if (action == 43) { dx += (t * 2 - 1) * ActualWidth * .4; dy += Math.Sin(t * 4.2 * 18) * 3; tilt = -5; }
            if (action == 44) { dx += Math.Sin(t * 4.2 * 4) * 18; dy += 20; tilt = Math.Sin(t * 4.2 * 5) * 22; }
            if (action == 45) { dy -= Math.Sin(progress * Math.PI) * 60; scale = .96 + .04 * Math.Cos(progress * 6); }
            if (action == 46) { dx += Math.Sin(progress * Math.PI) * 45; dy -= Math.Sin(progress * Math.PI) * 24; tilt = -Math.Sin(progress * Math.PI) * 12; }
            int sprite = Math.Min(7, (int)Math.Floor(progress * 8));
            // Up to 128 units wide, and smaller on narrow controls; the 1.6 scale from OnRender
            // still applies.
            double size = Math.Min(128, ActualWidth * .28);
            context.PushOpacity(opacity); context.PushTransform(new RotateTransform(tilt, dx, dy)); context.PushTransform(new ScaleTransform(scale, scale, dx, dy));
            context.DrawImage(new CroppedBitmap(atlas, new Int32Rect(sprite * atlas.PixelWidth / 8, index * atlas.PixelHeight / 5, atlas.PixelWidth / 8, atlas.PixelHeight / 5)), new Rect(dx - size / 2, dy - size / 2, size, size));
            context.Pop(); context.Pop(); context.Pop();
            if (action == 44) emoji(c, "HA HA HA!", dx, dy - size * .62, 17, opacity, 1);
        }
    }
}
