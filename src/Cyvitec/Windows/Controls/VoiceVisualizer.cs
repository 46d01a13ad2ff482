/*
 * Draws a voice-activity animation: a horizontal band whose top and bottom edges mirror per-column
 * heights around CenterY, plus a ring of 64 rays around the same centre unless Combined is set.
 * Callers push speaker, active flag and level through SetAudioState. A 32 ms background timer then
 * eases an envelope and the per-ray and per-column values toward targets that are re-randomised
 * every 64 ms, and it invalidates the visual on each tick. UpdateTimer runs the timer only while
 * the policy allows visualisation, the element is loaded and visible, its window isn't minimised,
 * and there is fresh sound or a fading envelope.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyvitec.Windows.Controls
{
    public sealed class VoiceVisualizer : FrameworkElement
    {
        private const int RayCount = 64;
        private const int WaveColumns = 56;
        private readonly DispatcherTimer _timer;
        private readonly LinearGradientBrush _waveBrush;
        private readonly double[] _levels = new double[RayCount];
        private readonly double[] _targets = new double[RayCount];
        /// <summary>
        /// Per-ray gain fixed at construction, in the range 0.68 to 1.10.
        /// </summary>
        private readonly double[] _bias = new double[RayCount];
        private readonly double[] _waves = new double[WaveColumns];
        private readonly double[] _waveTargets = new double[WaveColumns];
        private readonly Pen[] _rays = new Pen[RayCount];
        private readonly double[] _cos = new double[RayCount];
        private readonly double[] _sin = new double[RayCount];
        private readonly double[] _waveProfile = new double[WaveColumns];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _level;
        private double _envelope;
        /// <summary>
        /// _targetAt marks the last target refresh. _sampleAt marks the last SetAudioState call;
        /// samples older than 180 ms count as silence.
        /// </summary>
        private long _targetAt;
        private long _sampleAt;
        /// <summary>
        /// State of the noise generator. The seed is fixed, so every instance draws the same bias
        /// and noise sequence.
        /// </summary>
        private uint _noise = 1371175473u;
        private bool _active;
        private int _speakerId;
        private Window _window;
        public double CenterY { get; set; } = 106.0;
        public bool Combined { get; set; }
        internal bool Refreshing { get { return _timer.IsEnabled; } }
        internal double Envelope { get { return _envelope; } }

        public VoiceVisualizer()
        {
            // The registered callback casts the object passed back to it, re-evaluates its timer
            // and redraws it.
            Cyvitec.Wpf.PresentationPolicy.Register(this, delegate(object o)
            {
                VoiceVisualizer owner = (VoiceVisualizer)o;
                owner.UpdateTimer();
                owner.InvalidateVisual();
            });
            IsHitTestVisible = false;
            for (int i = 0; i < RayCount; i++)
            {
                _bias[i] = 0.68 + NextNoise() * 0.42;
                // Pens are built once with colours spread around the gradient and then frozen;
                // OnRender animates colour by rotating which pen each ray uses, not by changing
                // brushes.
                _rays[i] = new Pen(new SolidColorBrush(RayColor(i, 0)), 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                _rays[i].Freeze();
                // Starting at -π/2 points ray 0 straight up in screen coordinates; each step adds
                // 5.625° clockwise.
                double angle = -Math.PI / 2.0 + i * Math.PI * 2.0 / RayCount;
                _cos[i] = Math.Cos(angle);
                _sin[i] = Math.Sin(angle);
            }
            for (int c = 0; c < WaveColumns; c++) _waveProfile[c] = WaveProfile(c);
            _waveBrush = new LinearGradientBrush();
            _waveBrush.StartPoint = new Point(0, 0);
            _waveBrush.EndPoint = new Point(1, 0);
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(85, 255, 241), 0.0));
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 216, 74), 0.34));
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(76, 255, 114), 0.68));
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(85, 255, 241), 1.0));
            _waveBrush.Freeze();

            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(32) };
            _timer.Tick += Animate;
            // Subscribing to the window's state lets minimising stop the timer; Unloaded detaches
            // again so the window holds no reference to this element.
            Loaded += delegate { _window = Window.GetWindow(this); if (_window != null) _window.StateChanged += WindowStateChanged; UpdateTimer(); };
            Unloaded += delegate { _timer.Stop(); if (_window != null) _window.StateChanged -= WindowStateChanged; _window = null; };
            IsVisibleChanged += delegate { UpdateTimer(); };
        }

        public void SetAudioState(int speakerId, bool active, double level)
        {
            // Nothing would change here: same speaker and flag, level already zero, and the new
            // sample is silent. _sampleAt is not refreshed in this case.
            if (_speakerId == speakerId && _active == active && _level == 0.0 && (!active || level <= 0.0)) return;
            // A new speaker starts from a blank animation, so the previous speaker's levels don't
            // fade into theirs.
            if (_speakerId != speakerId)
            {
                _speakerId = speakerId;
                _envelope = 0.0;
                Array.Clear(_levels, 0, RayCount);
                Array.Clear(_targets, 0, RayCount);
                Array.Clear(_waves, 0, WaveColumns);
                Array.Clear(_waveTargets, 0, WaveColumns);
                _targetAt = 0;
                InvalidateVisual();
            }
            _active = active;
            _level = active ? Clamp(level) : 0.0;
            _sampleAt = _clock.ElapsedMilliseconds;
            UpdateTimer();
            InvalidateVisual();
        }

        private void WindowStateChanged(object sender, EventArgs args)
        {
            UpdateTimer();
        }

        private void UpdateTimer()
        {
            // The envelope check keeps the timer alive after sound stops so the decay can finish
            // before it halts.
            bool wasAudible = _active && _level > 0.008 && _clock.ElapsedMilliseconds - _sampleAt < 180;
            if (Cyvitec.Wpf.PresentationPolicy.Visualize && IsLoaded && IsVisible && (_window == null || _window.WindowState != WindowState.Minimized) && (wasAudible || _envelope > 0.008)) _timer.Start();
            else _timer.Stop();
        }

        private void Animate(object sender, EventArgs args)
        {
            long now = _clock.ElapsedMilliseconds;
            double current = _active && now - _sampleAt < 180 ? _level : 0.0;
            // Rises close 86% of the gap per tick and falls close 44%. For example, an envelope at
            // 0.5 falling to silence goes 0.28, 0.157, … and drops below 0.008 after 8 ticks,
            // about 256 ms.
            _envelope += (current - _envelope) * ((current > _envelope) ? 0.86 : 0.44);
            // Targets change only every 64 ms, roughly every second tick, while easing toward them
            // runs every tick.
            if (now - _targetAt >= 64)
            {
                UpdateTargets(now, current);
                _targetAt = now;
            }
            for (int i = 0; i < RayCount; i++)
            {
                double destination = _targets[i];
                _levels[i] += (destination - _levels[i]) * ((destination > _levels[i]) ? 0.82 : 0.36);
            }
            for (int i = 0; i < WaveColumns; i++)
            {
                double destination = _waveTargets[i];
                _waves[i] += (destination - _waves[i]) * ((destination > _waves[i]) ? 0.58 : 0.28);
            }
            InvalidateVisual();
            // Re-checking here is what stops the timer once the sample is stale and the envelope
            // has faded.
            UpdateTimer();
        }

        private void UpdateTargets(long now, double measured)
        {
            double sum = 0.0;
            for (int i = 0; i < WaveColumns; i++)
            {
                // Base 0.24 to 1.20, with a 6% chance of an extra 0.38 bump.
                _waveTargets[i] = 0.24 + NextNoise() * 0.96;
                if (NextNoise() > 0.94) _waveTargets[i] += 0.38;
                sum += _waveTargets[i];
            }
            sum /= WaveColumns;
            // Levels up to 0.06 give a zero wave, and the 1.65 power softens quiet input. Dividing
            // by the mean makes the column average about 0.82 times that curve before clamping.
            // For example, measured 0.53 maps to 0.5, then 0.5^1.65 ≈ 0.318, giving a mean of
            // about 0.26.
            double normalizedWave = Math.Pow(Clamp((measured - 0.06) / 0.94), 1.65) * 0.82 / sum;
            for (int i = 0; i < WaveColumns; i++) _waveTargets[i] = Clamp(_waveTargets[i] * normalizedWave);
            // A highlight sweeps around the ring at 74° per second, wrapping at 360.
            double head = now / 1000.0 * 74.0 % 360.0;
            for (int i = 0; i < RayCount; i++)
            {
                double rayAngle = i * 360.0 / RayCount;
                double distance = Math.Abs(rayAngle - head);
                // Shortest angular distance across the wrap: a ray at 350° with the head at 10°
                // gives min(340, 20) = 20.
                distance = Math.Min(distance, 360.0 - distance);
                double noise = NextNoise();
                // Triangular boost, full at the head and gone 78° away.
                double travelling = Math.Max(0.0, 1.0 - distance / 78.0);
                double spike = noise > 0.78 ? 0.32 : 0.0;
                // The sum peaks at 1.32 before bias and level, so a loud spike still clamps to 1.
                _targets[i] = Clamp((0.02 + noise * 0.50 + travelling * 0.48 + spike) * _bias[i] * measured);
            }
        }

        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            if (!Cyvitec.Wpf.PresentationPolicy.Visualize) return;
            // Skips drawing with no speaker, no activity and a faded envelope, or with no size.
            if ((_speakerId == 0 && !_active && _envelope <= 0.008) || ActualWidth <= 0 || ActualHeight <= 0) return;
            double cx = ActualWidth / 2.0;
            double cy = CenterY;
            StreamGeometry wave = new StreamGeometry();
            using (StreamGeometryContext geometry = wave.Open())
            {
                for (int i = 0; i < WaveColumns; i++)
                {
                    // Columns span 0 to ActualWidth. The top edge runs left to right, and the loop
                    // below returns along the bottom edge to close a band symmetric about cy.
                    Point p = new Point(i * ActualWidth / (WaveColumns - 1), cy - WaveHeight(i));
                    if (i == 0) geometry.BeginFigure(p, true, true); else geometry.LineTo(p, true, false);
                }
                for (int i = WaveColumns - 1; i >= 0; i--) geometry.LineTo(new Point(i * ActualWidth / (WaveColumns - 1), cy + WaveHeight(i)), true, false);
            }
            wave.Freeze();
            // Band opacity grows from 0.13 when silent to 0.35 at full envelope.
            drawing.PushOpacity(0.13 + _envelope * 0.22);
            drawing.DrawGeometry(_waveBrush, null, wave);
            drawing.Pop();
            double r = Math.Min(ActualHeight, ActualWidth) * 0.5;
            double baseRadius = Math.Min(47.0, r * 0.74);
            if (Combined) return;
            for (int i = 0; i < RayCount; i++)
            {
                double amplitude = _levels[i] * _envelope;
                // Rays are at least 2 px long. The envelope × 12 factor shrinks them while the
                // envelope is below about 0.083; at full amplitude they reach 32.5 px.
                double length = Math.Max(2.0, (3.5 + amplitude * 29.0) * Math.Min(1.0, _envelope * 12.0));
                Point start = new Point(cx + _cos[i] * baseRadius, cy + _sin[i] * baseRadius);
                Point end = new Point(cx + _cos[i] * (baseRadius + length), cy + _sin[i] * (baseRadius + length));
                // The pen index advances by one every 112 ms, so the gradient rotates a full turn
                // in 64 × 112 = 7168 ms.
                int colourIndex = (i + (int)(_clock.ElapsedMilliseconds / 112L)) % RayCount;
                drawing.DrawLine(_rays[colourIndex], start, end);
            }
        }

        private double WaveHeight(int column) { return _waves[column] * _waveProfile[column]; }
        /// <summary>
        /// The result is zero at both ends through a sine taper, with humps near 27% and 73% of the
        /// width and a 62% dip at the centre; the height peaks near 68 px before scaling.
        /// </summary>
        private static double WaveProfile(int column)
        {
            double n = column / (double)(WaveColumns - 1);
            double taper = Math.Pow(Math.Max(0.0, Math.Sin(Math.PI * n)), 0.72);
            double left = Math.Exp(-Math.Pow((n - 0.27) / 0.135, 2.0));
            double right = Math.Exp(-Math.Pow((n - 0.73) / 0.135, 2.0));
            double notch = 1.0 - 0.62 * Math.Exp(-Math.Pow((n - 0.50) / 0.115, 2.0));
            return 68.0 * taper * (0.16 + 0.84 * Math.Max(left, right)) * notch;
        }

        private static Color RayColor(int index, long now)
        {
            Color cyan = Color.FromRgb(85, 255, 241), yellow = Color.FromRgb(255, 216, 74), green = Color.FromRgb(76, 255, 114);
            // Position around a three-segment cycle: for example, index 32 with now at 0 gives 0.5
            // × 3 = 1.5, halfway from yellow to green.
            double a = (index / (double)RayCount + now % 7200L / 7200.0) % 1.0 * 3.0;
            Color start = a < 1.0 ? cyan : (a < 2.0 ? yellow : green);
            Color end = a < 1.0 ? yellow : (a < 2.0 ? green : cyan);
            a -= Math.Floor(a);
            return Color.FromRgb((byte)Math.Floor(start.R + (end.R - start.R) * a + 0.5), (byte)Math.Floor(start.G + (end.G - start.G) * a + 0.5), (byte)Math.Floor(start.B + (end.B - start.B) * a + 0.5));
        }

        private double NextNoise()
        {
            // A 32-bit linear congruential step that wraps through uint overflow.
            _noise = _noise * 1664525u + 1013904223u;
            // Keeps the top 24 bits and scales them to 0..1 inclusive.
            return ((_noise >> 8) & 16777215u) / 16777215.0;
        }

        private static double Clamp(double value)
        {
            return Math.Max(0.0, Math.Min(1.0, value));
        }
    }
}
