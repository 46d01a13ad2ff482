/*
 * Draws a 22-cell vertical level meter from a Value of 0 to 100, with smoothed decay, a held peak
 * marker and a clip flash. It also saves and restores each window's size, position and maximized
 * state in a JSON file. Value changes, loading, visibility, host window state and each timer tick
 * all run UpdateTimer, which starts or stops the DispatcherTimer; OnRender advances the animation
 * state. WindowMemory.Attach runs Restore on SourceInitialized and Save on Closing. Restored
 * bounds are clamped to the work area of the monitor chosen for the saved rectangle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace Cyvitec.Wpf {
    public sealed class AudioMeter : FrameworkElement {
        /// <summary>
        /// A Value change both re-renders and re-runs UpdateTimer, so a new level restarts a
        /// stopped timer.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(AudioMeter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((AudioMeter)d).UpdateTimer()));
        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        internal bool Refreshing { get { return timer.IsEnabled; } }
        /// <summary>
        /// Animation state kept between renders: displayed and peak are levels from 0 to 1, while
        /// hold and clip are deadlines in milliseconds on the UtcNow tick clock.
        /// </summary>
        double displayed, peak, hold, clip;
        readonly DispatcherTimer timer = new DispatcherTimer();
        Window host;
        void UpdateTimer() {
            if (timer == null) return;
            // Set on every call so that a policy change picks 100 ms under the lightweight policy
            // or 33 ms otherwise.
            timer.Interval = TimeSpan.FromMilliseconds(PresentationPolicy.Lightweight ? 100 : 33);
            // Stops the timer when meters are off, the control is unloaded or hidden, or the
            // window is minimized. It also stops once idle: input is at most 0.1 of 100, bar and
            // peak have decayed to 0.005, and the clip deadline has passed. Each tick re-checks
            // this, so the timer stops itself after the last decay frame.
            if (!PresentationPolicy.ShowMeters || !IsLoaded || !IsVisible || host?.WindowState == WindowState.Minimized || (Value <= .1 && displayed <= .005 && peak <= .005 && DateTime.UtcNow.Ticks / 10000.0 >= clip)) timer.Stop(); else timer.Start();
        }
        public AudioMeter() {
            PresentationPolicy.Register(this, o => { var m = (AudioMeter)o; m.UpdateTimer(); m.InvalidateVisual(); });
            timer.Tick += (s, e) => { UpdateTimer(); InvalidateVisual(); };
            // The host window can only be found once the meter is loaded; its StateChanged lets
            // minimizing stop the timer.
            Loaded += (s, e) => { host = Window.GetWindow(this); if (host != null) host.StateChanged += HostChanged; UpdateTimer(); };
            Unloaded += (s, e) => { timer.Stop(); if (host != null) host.StateChanged -= HostChanged; host = null; };
            IsVisibleChanged += (s, e) => UpdateTimer();
        }
        void HostChanged(object s, EventArgs e) { UpdateTimer(); }
        protected override void OnRender(DrawingContext dc) {
            if (!PresentationPolicy.ShowMeters) return;
            // Scales Value to 0–1 and clamps it. Inputs under 1 of 100 count as silence, so the
            // bar can decay all the way to zero.
            double v = Math.Max(0, Math.Min(1, Value / 100)); double target = v < .01 ? 0 : v; double now = DateTime.UtcNow.Ticks / 10000.0;
            // Rises jump straight to the target, while falls close 78% of the gap per frame: 0.5
            // falling to 0 gives 0.11, then 0.024.
            displayed += (target - displayed) * (target > displayed ? 1 : .78);
            // A new high holds the marker for 180 ms. After that it drops 0.1 per frame, but never
            // below the bar.
            if (target >= peak) { peak = target; hold = now + 180; } else if (now > hold) peak = Math.Max(displayed, peak - .1);
            // Input at 98.5 or above keeps the top cells lit until 900 ms after the last such
            // frame.
            if (v >= .985) clip = now + 900;
            // Leaves 1 px gaps between cells: a height of 240 gives (240 - 21) / 22 = 9.95,
            // floored to 9 px, never below 1.
            const int visibleCells = 22; double cell = Math.Max(1, Math.Floor((ActualHeight - (visibleCells - 1)) / (double)visibleCells));
            // filled rounds up, so any nonzero bar lights a cell. peakIndex rounds down within
            // 0–21: at 0.5 the bar fills cells 0–10 and the marker sits at cell 11.
            int filled = Math.Min(visibleCells, (int)Math.Ceiling(displayed * visibleCells)); int peakIndex = Math.Min(visibleCells - 1, Math.Max(0, (int)Math.Floor(peak * visibleCells)));
            for (int i = 0; i < visibleCells; i++) {
                // The marker needs peak above 0.04. A clip lights cells 19–21 whatever the level.
                bool active = i < filled || (i == peakIndex && peak > .04) || (now < clip && i >= 19);
                Color c = active ? (i >= 19 ? Color.FromRgb(255, 48, 48) : i >= 15 ? Color.FromRgb(255, 220, 32) : Color.FromRgb(22, 255, 54)) : Color.FromArgb(85, 69, 99, 113);
                dc.DrawRectangle(new SolidColorBrush(c), null, new Rect(0, Math.Max(0, ActualHeight - cell - i * (cell + 1)), ActualWidth, cell));
            }
        }
    }
    internal sealed class WindowGeometry { public double Left, Top, Width, Height; public bool Maximized; }
    internal static class WindowMemory {
        [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct MonitorInfo { public int Size; public NativeRect Bounds; public NativeRect Work; public uint Flags; }
        [DllImport("user32.dll")] static extern IntPtr MonitorFromRect(ref NativeRect rectangle, uint flags);
        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        /// <summary>
        /// Converts the saved rectangle to device pixels, looks up a monitor for it, and converts
        /// that monitor's work area back to DIPs. Without a presentation source, the identity
        /// transform treats pixels as DIPs.
        /// </summary>
        static Rect WorkArea(Window window, WindowGeometry value) {
            var source = PresentationSource.FromVisual(window);
            Matrix toDevice = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity, toDip = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = toDevice.Transform(new Point(value.Left, value.Top)); var bottomRight = toDevice.Transform(new Point(value.Left + value.Width, value.Top + value.Height));
            var rect = new NativeRect { Left = (int)topLeft.X, Top = (int)topLeft.Y, Right = (int)bottomRight.X, Bottom = (int)bottomRight.Y };
            var monitor = MonitorFromRect(ref rect, 2); var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            // When no monitor handle or info comes back, falls back to SystemParameters.WorkArea.
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return SystemParameters.WorkArea;
            var left = toDip.Transform(new Point(info.Work.Left, info.Work.Top)); var right = toDip.Transform(new Point(info.Work.Right, info.Work.Bottom));
            return new Rect(left, right);
        }
        internal static Rect CurrentWorkArea(Window window, Rect bounds) { return WorkArea(window, new WindowGeometry { Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height }); }
        static string FileName { get { return Path.Combine(PlatformApi.DataDirectory, "windows.json"); } }
        /// <summary>
        /// A missing, unreadable or malformed file, or a null result, yields an empty dictionary.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, WindowGeometry> Read() { try { return JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, WindowGeometry>>(File.ReadAllText(FileName)) ?? new System.Collections.Generic.Dictionary<string, WindowGeometry>(); } catch { return new System.Collections.Generic.Dictionary<string, WindowGeometry>(); } }
        internal static void Attach(Window window, string key) {
            // When a test data directory or a capture directory is set, the file is neither read
            // nor written.
            if (PlatformApi.TestDataDirectory != null || DialogWindow.CaptureDirectory != null) return;
            // SourceInitialized comes before the window is shown, so the restored bounds apply
            // before first display.
            window.SourceInitialized += (s, e) => Restore(window, key);
            window.Closing += (s, e) => Save(window, key);
        }
        internal static void Restore(Window window, string key) {
            WindowGeometry value; if (!Read().TryGetValue(key, out value)) return;
            if (!Finite(value.Width) || !Finite(value.Height) || !Finite(value.Left) || !Finite(value.Top)) return;
            var area = WorkArea(window, value);
            // Size is capped to the work area but kept at least the minimum: a saved width of 3000
            // on a 1920 area becomes 1920.
            window.Width = Math.Max(window.MinWidth, Math.Min(value.Width, area.Width)); window.Height = Math.Max(window.MinHeight, Math.Min(value.Height, area.Height));
            // Position is clamped so the window fits: with a 1920 area at 0 and width 800, a saved
            // Left of 1500 becomes 1120. A maximized entry is placed the same way before
            // WindowState is set.
            if (!value.Maximized) { window.WindowStartupLocation = WindowStartupLocation.Manual; window.Left = Math.Max(area.Left, Math.Min(value.Left, area.Right - window.Width)); window.Top = Math.Max(area.Top, Math.Min(value.Top, area.Bottom - window.Height)); } else { window.WindowStartupLocation = WindowStartupLocation.Manual; window.Left = Math.Max(area.Left, Math.Min(value.Left, area.Right - window.Width)); window.Top = Math.Max(area.Top, Math.Min(value.Top, area.Bottom - window.Height)); window.WindowState = WindowState.Maximized; }
        }
        internal static void Save(Window window, string key) {
            var dialog = window as DialogWindow;
            // Prefers a dialog's popup bounds. Otherwise takes the live bounds when Normal, and
            // RestoreBounds when minimized or maximized.
            var restore = dialog?.PopupRestoreBounds ?? (window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds);
            // Non-finite or empty bounds, such as Rect.Empty, are skipped, and any earlier entry
            // is kept.
            if (!Finite(restore.Width) || restore.Width <= 0 || !Finite(restore.Left)) return;
            // Re-reads the file so that entries for other keys survive and only this key is
            // replaced.
            var value = Read();
            value[key] = new WindowGeometry { Left = restore.Left, Top = restore.Top, Width = restore.Width, Height = restore.Height, Maximized = dialog?.PopupRestoreMaximized ?? window.WindowState == WindowState.Maximized };
            Directory.CreateDirectory(PlatformApi.DataDirectory); File.WriteAllText(FileName, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
