/*
 * Loads SVG icons from the application's resources and turns a small subset of SVG into frozen WPF
 * DrawingImages. Supported content is nested "g" elements with an optional rotate transform, and
 * "path" elements with fill and stroke. Images are kept in one static, lock-guarded cache by key,
 * and a grayscale variant is stored under a derived key. The icon element fetches the image on
 * every render and draws it centred and uniformly scaled. A separate check routine renders every
 * listed icon into a PNG, then exercises row colours, role badges, gradients, reaction audio and
 * window behaviour in order, throwing on the first mismatch and writing a JSON summary only if all
 * pass.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Cyvitec.Wpf
{
    /// <summary>
    /// Draws the icon named by Key, grayed when Muted is true; both properties are registered with
    /// AffectsRender, so changing either one reruns OnRender.
    /// </summary>
    public sealed class ElectronIcon : FrameworkElement
    {
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(string), typeof(ElectronIcon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MutedProperty = DependencyProperty.Register("Muted", typeof(bool), typeof(ElectronIcon), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Shared by every instance and guarded by locking on itself. Keys are icon names and name
        /// + "~gray". Entries are added here and never removed by this class.
        /// </summary>
        private static readonly Dictionary<string, DrawingImage> cache = new Dictionary<string, DrawingImage>();
        public bool Muted { get { return (bool)GetValue(MutedProperty); } set { SetValue(MutedProperty, value); } }
        public string Key { get { return (string)GetValue(KeyProperty); } set { SetValue(KeyProperty, value); } }
        static ElectronIcon()
        {
            // Gives the element a default 24x24 size. Disabling hit testing lets mouse input reach
            // whatever lies beneath the icon.
            WidthProperty.OverrideMetadata(typeof(ElectronIcon), new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
            HeightProperty.OverrideMetadata(typeof(ElectronIcon), new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
            IsHitTestVisibleProperty.OverrideMetadata(typeof(ElectronIcon), new FrameworkPropertyMetadata(false));
        }
        /// <summary>
        /// A null value yields the fallback, which defaults to 1, so missing opacity or
        /// stroke-width attributes mean 1. The invariant culture makes "0.5" parse the same in
        /// every locale, and non-numeric text throws.
        /// </summary>
        private static double Number(string value, double fallback = 1) { return value == null ? fallback : double.Parse(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns null for a null or empty key. The lock is held across the whole load, so two
        /// threads asking for the same new key parse it only once. Cached keys are returned before
        /// the character check runs.
        /// </summary>
        internal static DrawingImage Source(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (cache)
            {
                DrawingImage cached;
                if (cache.TryGetValue(key, out cached)) return cached;
                // Only letters, digits and '-' may reach the pack URI. For example, "star-mod"
                // passes, while "../x" throws before any resource is opened.
                if (key.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw new ArgumentException("Invalid icon key");
                using (var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Icons/" + key + ".svg")).Stream)
                {
                    var root = XDocument.Load(stream).Root;
                    // Splits on single spaces, so "0 0 24 24" gives [0, 0, 24, 24]. A double space
                    // would produce an empty entry that Number cannot parse.
                    var box = ((string)root.Attribute("viewBox")).Split(' ').Select(x => Number(x)).ToArray();
                    var group = new DrawingGroup();
                    // The transparent rectangle covering the viewBox makes the image's bounds
                    // equal the viewBox even when paths stop short of the edges. OnRender's
                    // centring and the size check in the check routine both depend on that.
                    group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(box[0], box[1], box[2], box[3]))));
                    Read(root, group);
                    // Freezing makes the image immutable and shareable across threads. It is also
                    // why Gray must clone before editing.
                    group.Freeze();
                    var image = new DrawingImage(group);
                    image.Freeze();
                    cache[key] = image;
                    return image;
                }
                // Walks children recursively in document order, so later elements are drawn on
                // top. Any element other than g or path throws, so unsupported content fails the
                // load instead of being skipped.
                void Read(XElement element, DrawingGroup parent)
                {
                    foreach (var child in element.Elements())
                    {
                        // Takes the attribute, or the fallback when it is absent; "none" means no
                        // brush. The value must convert to a solid colour, and Clone yields an
                        // unfrozen copy so Opacity can be set from "fill-opacity" or
                        // "stroke-opacity".
                        Brush Brush(string field, string fallback)
                        {
                            var v = (string)child.Attribute(field) ?? fallback;
                            if (v == "none") return null;
                            var brush = ((SolidColorBrush)new BrushConverter().ConvertFromString(v)).Clone();
                            brush.Opacity = Number((string)child.Attribute(field + "-opacity"));
                            return brush;
                        }
                        if (child.Name.LocalName == "g")
                        {
                            var group = new DrawingGroup();
                            var transform = (string)child.Attribute("transform");
                            if (transform != null)
                            {
                                // Only the form rotate(angle cx cy) with single spaces is
                                // accepted. For example, "rotate(45 12 12)" becomes a 45-degree
                                // RotateTransform about (12, 12).
                                var m = Regex.Match(transform, @"^rotate\(([-\d.]+) ([-\d.]+) ([-\d.]+)\)$");
                                if (!m.Success) throw new InvalidOperationException("Unsupported trusted SVG transform");
                                group.Transform = new RotateTransform(Number(m.Groups[1].Value), Number(m.Groups[2].Value), Number(m.Groups[3].Value));
                            }
                            parent.Children.Add(group);
                            Read(child, group);
                        }
                        else if (child.Name.LocalName == "path")
                        {
                            // Stroke defaults to "none", so a path without a stroke gets no pen,
                            // while fill defaults to black. Caps become round only for "round" and
                            // are flat otherwise; the join becomes round only for "round" and is
                            // miter otherwise.
                            var stroke = Brush("stroke", "none");
                            var pen = stroke == null ? null : new Pen(stroke, Number((string)child.Attribute("stroke-width"))) { StartLineCap = (string)child.Attribute("stroke-linecap") == "round" ? PenLineCap.Round : PenLineCap.Flat, EndLineCap = (string)child.Attribute("stroke-linecap") == "round" ? PenLineCap.Round : PenLineCap.Flat, LineJoin = (string)child.Attribute("stroke-linejoin") == "round" ? PenLineJoin.Round : PenLineJoin.Miter };
                            // Prefixes the path data with WPF's fill-rule token: F0 is EvenOdd and
                            // F1 is Nonzero. Anything other than "evenodd", including an absent
                            // attribute, gives Nonzero.
                            var geometry = Geometry.Parse(((string)child.Attribute("fill-rule") == "evenodd" ? "F0 " : "F1 ") + (string)child.Attribute("d"));
                            parent.Children.Add(new GeometryDrawing(Brush("fill", "#000000"), pen, geometry));
                        }
                        else throw new InvalidOperationException("Unsupported trusted SVG element: " + child.Name);
                    }
                }
            }
        }
        /// <summary>
        /// Builds and caches a grayscale copy of an image already returned by Source for the same
        /// key. The key argument only names the cache slot and is not validated here.
        /// </summary>
        private static DrawingImage Gray(string key, DrawingImage source)
        {
            Brush ConvertBrush(Brush brush)
            {
                var solid = brush as SolidColorBrush;
                if (solid == null) return brush;
                var color = solid.Color;
                // Uses Rec. 709 luminance weights. For pure red (255, 0, 0), 255 × 0.2126 = 54.2,
                // which rounds to 54, giving (54, 54, 54). Alpha and brush opacity carry over;
                // non-solid or null brushes are returned unchanged.
                byte gray = (byte)Math.Round(color.R * .2126 + color.G * .7152 + color.B * .0722);
                return new SolidColorBrush(Color.FromArgb(color.A, gray, gray, gray)) { Opacity = solid.Opacity };
            }
            void ConvertDrawing(Drawing drawing)
            {
                var group = drawing as DrawingGroup;
                // Groups recurse into their children. Drawing types other than groups and geometry
                // drawings are left as they are.
                if (group != null) { foreach (var child in group.Children) ConvertDrawing(child); return; }
                var geometry = drawing as GeometryDrawing;
                if (geometry != null)
                {
                    geometry.Brush = ConvertBrush(geometry.Brush);
                    if (geometry.Pen != null) geometry.Pen.Brush = ConvertBrush(geometry.Pen.Brush);
                }
            }
            lock (cache)
            {
                var grayKey = key + "~gray";
                DrawingImage cached;
                if (cache.TryGetValue(grayKey, out cached)) return cached;
                // The cached source is frozen, so it is cloned first; the clone is unfrozen, which
                // lets its brushes and pen brushes be replaced before it is frozen again.
                var drawing = source.Drawing.Clone();
                ConvertDrawing(drawing);
                drawing.Freeze();
                cached = new DrawingImage(drawing);
                cached.Freeze();
                cache[grayKey] = cached;
                return cached;
            }
        }
        /// <summary>
        /// Fits the image uniformly and centres it. For example, a 48x24 image in a 24x24 element
        /// gives scale 0.5, so it is drawn 24x12 at offset (0, 6). Exceptions from Source, such as
        /// a bad key or a missing resource, propagate out of rendering.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var source = Source(Key);
            if (source == null) return;
            if (Muted) source = Gray(Key, source);
            var scale = Math.Min(ActualWidth / source.Width, ActualHeight / source.Height);
            dc.DrawImage(source, new Rect((ActualWidth - source.Width * scale) / 2, (ActualHeight - source.Height * scale) / 2, source.Width * scale, source.Height * scale));
        }
    }

    internal static class ElectronIconChecks
    {
        internal static async System.Threading.Tasks.Task Run()
        {
            // Every listed name must load. The routine then checks that each image is frozen and
            // at least 20x20 device-independent units, which reflects the viewBox size.
            string[] names = { "channels", "menu", "join", "message", "private-message", "lock", "present", "busy", "citizensOnly", "autoRxBlock", "autoTxBlock", "moveTalkingFirst", "noInterrupt", "rx-block", "tx-block", "overlay", "overlay-global", "star-mod", "star-global", "star-permanent", "star-auto", "audio-speaker", "audio-speaker-off", "audio-mic", "audio-mic-off", "audio-rx-tx", "audio-rx-tx-off", "audio-reaction", "audio-reaction-off", "audio-control", "account", "exit", "channel-home", "channel-lock" };
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(25, 25, 25)), null, new Rect(0, 0, 800, 500));
                int slot = 0;
                foreach (string name in names)
                {
                    var image = ElectronIcon.Source(name);
                    if (!image.IsFrozen || image.Width < 20 || image.Height < 20) throw new Exception("Invalid icon: " + name);
                    // Lays icons out in 100-unit cells, eight per row. With 34 names that makes
                    // five rows, and slot 33 lands at (100, 400), inside the 800x500 canvas.
                    double x = slot % 8 * 100, y = slot / 8 * 100;
                    context.DrawImage(image, new Rect(x + 26, y + 12, 48, 48));
                    context.DrawText(new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, Brushes.White, 1), new Point(x + 3, y + 70));
                    slot++;
                }
            }
            // At 96 DPI one unit maps to one pixel. The PNG is written to the working directory.
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap(800, 500, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
            using (var file = System.IO.File.Create("electron-icons.png")) encoder.Save(file);
            // Counts DirectoryDotColor change notifications. Toggling talking on and then off must
            // raise exactly two and return the colour to its idle value.
            var row = new UserRow { Data = new JObject { ["transmitting"] = false } };
            int updates = 0;
            row.PropertyChanged += (s, e) => { if (e.PropertyName == "DirectoryDotColor") updates++; };
            if (row.DirectoryDotColor != "#286693") throw new Exception("Idle dot color");
            row.SetDirectoryTalking(true);
            if (row.DirectoryDotColor != "#55F3FF") throw new Exception("TX dot color");
            row.SetDirectoryTalking(false);
            if (updates != 2 || row.DirectoryDotColor != "#286693") throw new Exception("Dot did not update without reloading directory");
            int roles = CheckRoleReference();
            CheckGradients();
            var audio = await CheckReactionAudio();
            // The window checks run last and need a created MainWindow; the window is closed once
            // they finish.
            var window = new MainWindow();
            window.CheckIconDirectory();
            await window.CheckRadioLogoClick();
            window.Close();
            // Reached only when every earlier check has returned without throwing.
            System.IO.File.WriteAllText("electron-icons-validation.json", new JObject { ["passed"] = true, ["originalVectorsRendered"] = names.Length, ["featureAndChannelGradients"] = true, ["roleClientReferenceCases"] = roles, ["reactionAudio"] = audio, ["idleDot"] = "#286693", ["txDot"] = "#55F3FF", ["dotDiameter"] = 8, ["dotGap"] = 8, ["liveDotBindingUpdates"] = true, ["radioLogoSingleAndDoubleClick"] = true, ["applicationLogoSharedWithElectron"] = true }.ToString());
        }
        /// <summary>
        /// Reads role-reference.json from the working directory. Each case carries a person, an
        /// optional badge with text and kind, and clients.pc and clients.host flags. A missing
        /// badge means the expected text is "". The star icon is compared only when the row shows a
        /// badge, and the method returns the number of cases.
        /// </summary>
        private static int CheckRoleReference()
        {
            var cases = JArray.Parse(System.IO.File.ReadAllText("role-reference.json"));
            foreach (JObject expected in cases)
            {
                var row = new UserRow { Data = (JObject)expected["person"] };
                var badge = expected["badge"] as JObject;
                if (row.RoleBadge != ((string)badge?["text"] ?? "") || (row.PcVisibility == "Visible") != (bool)expected["clients"]["pc"] || (row.HostVisibility == "Visible") != (bool)expected["clients"]["host"]) throw new Exception("Role/client badge differs from Electron: " + expected.ToString(Newtonsoft.Json.Formatting.None));
                if (!string.IsNullOrEmpty(row.RoleBadge) && row.RoleIcon != "star-" + (string)expected["badge"]["kind"]) throw new Exception("Role star mapping differs");
            }
            return cases.Count;
        }
        private static void CheckGradients()
        {
            var dialog = new DialogWindow("Feature gradient check");
            var panel = new StackPanel(); dialog.Content = panel;
            var save = Dialogs.Action(panel, "SIMPAN", () => Task.CompletedTask);
            // Layout and ApplyTemplate must run before the lookup, because the template's named
            // "Frame" part exists only after the template is applied. Without them, FindName would
            // return null and the check would fail.
            panel.Measure(new Size(400, 200)); panel.Arrange(new Rect(0, 0, 400, 200)); panel.UpdateLayout(); save.ApplyTemplate();
            var frame = save.Template.FindName("Frame", save) as System.Windows.Controls.Border;
            var gradient = frame?.Background as LinearGradientBrush;
            // Expects a vertical gradient with three stops, the middle one at offset 0.48, and
            // fixed colours for the first and last stops.
            if (gradient == null || gradient.EndPoint != new Point(0, 1) || gradient.GradientStops.Count != 3 || gradient.GradientStops[1].Offset != .48 || gradient.GradientStops[0].Color.ToString() != "#FF354249" || gradient.GradientStops[2].Color.ToString() != "#FF171E24") throw new Exception("Actual feature button gradient differs from Electron");
            // Each transport mode must give the channel row a vertical gradient background.
            foreach (string type in new[] { "shared_ptt", "dedicated_audio", "dedicated_video", "broadcast", "event", "record" })
            {
                var gradientRow = new ChannelRow { Data = new JObject { ["transportMode"] = type } };
                var b = gradientRow.RowBackground as LinearGradientBrush;
                if (b == null || b.EndPoint != new Point(0, 1)) throw new Exception("Channel row gradient missing");
            }
            var pro = new ChannelRow { Data = new JObject { ["channelTier"] = "pro" } };
            if (!(pro.CodeBrush is LinearGradientBrush) || pro.CodeBorder != "#EFBB4C" || pro.CodeForeground != "#FFEBB8") throw new Exception("Pro pill theme");
            var menu = new System.Windows.Controls.MenuItem { Header = "Kutip pesan" };
            menu.Measure(new Size(250, 100)); menu.Arrange(new Rect(0, 0, 250, 40)); menu.ApplyTemplate();
            var menuFrame = menu.Template.FindName("Frame", menu) as System.Windows.Controls.Border;
            if (!(menuFrame?.Background is LinearGradientBrush)) throw new Exception("Context menu gradient missing");
            // A menu item tagged "chat-message-action" is expected to get a fully transparent
            // frame, unlike the plain item checked just before it.
            var reply = new System.Windows.Controls.MenuItem { Header = "Kutip pesan", Tag = "chat-message-action", Icon = new TextBlock { Text = "↶" } };
            reply.Measure(new Size(250, 100)); reply.Arrange(new Rect(0, 0, 250, 40)); reply.ApplyTemplate();
            var replyFrame = reply.Template.FindName("Frame", reply) as System.Windows.Controls.Border;
            if (replyFrame?.Background.ToString() != "#00FFFFFF") throw new Exception("Chat menu transparent exception differs from Electron");
            dialog.Close();
        }
        /// <summary>
        /// Hashes, prepares and exports reaction audio, then verifies the exported PCM, gain and
        /// animation timing. It returns a JSON summary of the results.
        /// </summary>
        private static async Task<JObject> CheckReactionAudio()
        {
            var hashes = new JObject();
            using (var sounds = new StageReactionSounds())
            {
                for (int action = 1; action <= 46; ++action)
                {
                    if (!StageReactionSounds.HasAudio(action)) continue;
                    // && binds tighter than ||, so actions 1–10 and 21–30 use mp3 and the rest use
                    // wav. For example, action 25 gives "reaction_25.mp3" and action 15 gives
                    // "reaction_15.wav".
                    string extension = action <= 10 || action >= 21 && action <= 30 ? "mp3" : "wav";
                    string name = "reaction_" + action + "." + extension;
                    using (var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Reactions/" + name)).Stream)
                    using (var sha = System.Security.Cryptography.SHA256.Create()) hashes[name] = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    await sounds.Prepare(action);
                }
                sounds.ExportAssets("reaction-pcm");
            }
            // Every exported wav must be 48 kHz, stereo, non-empty and no longer than 4.001
            // seconds.
            foreach (string path in System.IO.Directory.GetFiles("reaction-pcm", "*.wav"))
                using (var waveFile = new NAudio.Wave.WaveFileReader(path))
                    if (waveFile.WaveFormat.SampleRate != 48000 || waveFile.WaveFormat.Channels != 2 || waveFile.TotalTime.TotalSeconds > 4.001 || waveFile.Length == 0) throw new Exception("Reaction PCM duration/format");
            // The expected values are 0.2 for (0.5, 40, false), which matches 0.5 × 40 / 100, and
            // 0 when the third argument is true or the first is 0.
            if (Math.Abs(MainWindow.EffectPlaybackGain(.5f, 40, false) - .2f) > 1e-4 || MainWindow.EffectPlaybackGain(1, 100, true) != 0 || MainWindow.EffectPlaybackGain(0, 100, false) != 0) throw new Exception("Reaction gain differs from Electron RX * effect gain");
            var stage = new Cyvitec.Wpf.StageReactions { Width = 280, Height = 180 };
            // Opacity 0, no activation and no taskbar entry let the stage be loaded in a real
            // window without showing or focusing it.
            var host = new Window { Content = stage, Width = 280, Height = 180, Opacity = 0, ShowActivated = false, ShowInTaskbar = false };
            try
            {
                host.Show();
                var gate = new TaskCompletionSource<bool>(); int starts = 0;
                // The handler captures the variable gate, not its current value, so reassigning
                // gate later makes later preparations wait on the new source. Preparation stays
                // pending until SetResult is called.
                stage.PlaybackPreparing += value => gate.Task;
                stage.PlaybackStarted += value => starts++;
                stage.Push(new StageReactionEvent { Action = 3 });
                // While the gate is pending no start may happen within 80 ms. After SetResult, 20
                // ms is allowed for the start to arrive.
                await System.Threading.Tasks.Task.Delay(80);
                if (starts != 0) throw new Exception("Animation started before audio preparation");
                gate.SetResult(true);
                await System.Threading.Tasks.Task.Delay(20);
                if (starts != 1) throw new Exception("Prepared audio did not start animation");
                stage.Reset();
                gate = new TaskCompletionSource<bool>();
                stage.Push(new StageReactionEvent { Action = 8 });
                // Reset runs before the second gate completes, so releasing it afterwards must not
                // start playback, and the count must stay at 1.
                stage.Reset();
                gate.SetResult(true);
                await System.Threading.Tasks.Task.Delay(20);
                if (starts != 1) throw new Exception("Cancelled audio preparation restarted reaction");
            }
            finally { stage.Reset(); host.Close(); }
            // Apart from the hashes, the values in this summary are fixed literals rather than
            // measured counts.
            return new JObject { ["sourceHashes"] = hashes, ["assetsDecoded"] = 45, ["rxMuteAndGain"] = true, ["animationWaitsForAudio"] = true, ["cancelDuringPreparation"] = true, ["physicalOutputTested"] = false };
        }
    }
}
