/*
 * Applies an optional tone and dynamics chain to interleaved 16-bit PCM in place, assuming 48 kHz.
 * Normalized clamps settings to fixed ranges, but Process uses the settings it is given as they
 * are. Each frame passes through input gain, three cascaded filters per channel, a linked
 * soft-knee compressor and output level. Filter history, smoothed gains and the current reduction
 * carry over between calls, so consecutive calls act as one continuous stream.
 */
using System;

namespace Cyvitec.Wpf;

public sealed class StereoInputSettings
{
    public bool Enabled { get; set; }
    public double Gain { get; set; }
    public double Level { get; set; }
    public double Compression { get; set; } = 4;
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// Non-finite values fall back to the default d; all other values are clamped to [lo, hi].
    /// </summary>
    static double Bound(double n, double d, double lo, double hi)
    {
        return double.IsNaN(n) || double.IsInfinity(n) ? d : Math.Max(lo, Math.Min(hi, n));
    }

    public StereoInputSettings Normalized() => new()
    {
        Enabled = Enabled,
        Gain = Bound(Gain, 0, -12, 18),
        Level = Bound(Level, 0, -18, 6),
        Compression = Bound(Compression, 4, 0, 10),
        X = Bound(X, 0, -1, 1),
        Y = Bound(Y, 0, -1, 1)
    };
}

internal sealed class StereoInputProcessor
{
    private sealed class Biquad
    {
        internal double B0 = 1, B1, B2, A1, A2;
        private readonly double[] z1 = new double[2], z2 = new double[2];
        /// <summary>
        /// Delay state is kept separately for channels 0 and 1, so both channels share coefficients
        /// but not history.
        /// </summary>
        internal double Run(double x, int ch)
        {
            double y = B0 * x + z1[ch];
            z1[ch] = B1 * x - A1 * y + z2[ch];
            z2[ch] = B2 * x - A2 * y;
            return y;
        }
        internal void Set(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            B0 = b0 / a0; B1 = b1 / a0; B2 = b2 / a0; A1 = a1 / a0; A2 = a2 / a0;
        }
        internal void Clear() { Array.Clear(z1, 0, 2); Array.Clear(z2, 0, 2); }
        internal void Shelf(double hz, double db, bool high)
        {
            // db/40 gives the square root of the linear gain, which these coefficient formulas
            // use; w assumes a 48 kHz sample rate.
            double a = Math.Pow(10, db / 40), w = 2 * Math.PI * hz / 48000;
            double cs = Math.Cos(w), alpha = Math.Sin(w) / 2 * Math.Sqrt(2), beta = 2 * Math.Sqrt(a) * alpha;
            if (high) Set(a * (a + 1 + (a - 1) * cs + beta), -2 * a * (a - 1 + (a + 1) * cs),
                a * (a + 1 + (a - 1) * cs - beta), a + 1 - (a - 1) * cs + beta, 2 * (a - 1 - (a + 1) * cs), a + 1 - (a - 1) * cs - beta);
            else Set(a * (a + 1 - (a - 1) * cs + beta), 2 * a * (a - 1 - (a + 1) * cs),
                a * (a + 1 - (a - 1) * cs - beta), a + 1 + (a - 1) * cs + beta, -2 * (a - 1 + (a + 1) * cs), a + 1 + (a - 1) * cs - beta);
        }
        internal void Peak(double hz, double db, double q)
        {
            double a = Math.Pow(10, db / 40), w = 2 * Math.PI * hz / 48000;
            double cs = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
            Set(1 + alpha * a, -2 * cs, 1 - alpha * a, 1 + alpha / a, -2 * cs, 1 - alpha / a);
        }
    }

    private readonly Biquad low = new(), body = new(), high = new();

    internal double Reduction { get; private set; }
    private StereoInputSettings previous;
    private double gain = 1, level = 1;
    private bool enabled;
    internal void Process(short[] samples, int channels, StereoInputSettings raw, float microphoneGain = 1)
    {
        if (channels is < 1 or > 2 || samples.Length % channels != 0) throw new ArgumentException("PCM harus mono/stereo interleaved.");
        var s = raw ?? new StereoInputSettings();
        // In bypass the samples are untouched unless microphoneGain differs from 1. Leaving bypass
        // later starts from cleared filters.
        if (!s.Enabled) {
            if (enabled) { low.Clear(); body.Clear(); high.Clear(); enabled = false; }
            Reduction = 0;
            if (microphoneGain != 1) for (int i = 0; i < samples.Length; i++) samples[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, samples[i] * microphoneGain));
            return;
        }
        // On enabling, filter history is cleared and gain and level jump straight to their targets
        // instead of ramping from old values.
        if (!enabled) {
            low.Clear(); body.Clear(); high.Clear();
            gain = Math.Pow(10, s.Gain / 20);
            level = Math.Pow(10, s.Level / 20); Reduction = 0; enabled = true;
        }
        // Coefficients are rebuilt only when X or Y changes; comparison is by value against a copy,
        // because each call may pass a new object or change the same one.
        if (previous == null || previous.X != s.X || previous.Y != s.Y) {
            // X tilts the spectrum: X = 0.2 cuts 1.2 dB below 220 Hz and boosts 1.2 dB above 3200
            // Hz. Y sets a peak at 1300 Hz of 5 dB per unit.
            low.Shelf(220, -s.X * 6, false);
            body.Peak(1300, s.Y * 5, .7);
            high.Shelf(3200, s.X * 6, true);
            previous = new StereoInputSettings { X = s.X, Y = s.Y };
        }
        double targetGain = Math.Pow(10, s.Gain / 20), targetLevel = Math.Pow(10, s.Level / 20);
        // Compression 4 gives a -18 dB threshold and a ratio of 3.8; Compression 0 gives a ratio
        // of 1, which means no compression.
        double threshold = -6 - s.Compression * 3, ratio = s.Compression == 0 ? 1 : 1 + s.Compression * .7;
        for (int i = 0; i < samples.Length; i += channels)
        {
            // One-pole smoothing with a 15 ms time constant ramps gain and level changes across
            // frames.
            gain += (targetGain - gain) * Smooth; level += (targetLevel - level) * Smooth;
            double left = high.Run(body.Run(low.Run(samples[i] / 32768d * microphoneGain * gain, 0), 0), 0);
            double right = channels == 2 ? high.Run(body.Run(low.Run(samples[i + 1] / 32768d * microphoneGain * gain, 1), 1), 1) : 0;
            // Detection uses the louder channel, and one reduction is applied to both channels, so
            // a silent channel stays exactly silent.
            double over = 20 * Math.Log10(Math.Max(1e-12, Math.Max(Math.Abs(left), Math.Abs(right)))) - threshold;
            const double knee = 18;
            double gr;
            // Within ±9 dB of the threshold, the reduction grows quadratically. For example,
            // Compression 10 (threshold -36 dB, ratio 8) with a 30000 peak (about -0.8 dB) gives
            // over ≈ 35.2 and a target of about -30.8 dB.
            if (over < -knee / 2) gr = 0;
            else if (over > knee / 2) gr = (1 / ratio - 1) * over;
            else gr = (1 / ratio - 1) * (over + knee / 2) * (over + knee / 2) / (2 * knee);
            // Reduction deepens with an 8 ms time constant and recovers with a 200 ms one.
            double grCoefficient = 1 - Math.Exp(-1 / ((gr < Reduction ? .008 : .2) * 48000));
            Reduction += (gr - Reduction) * grCoefficient;
            double output = level * Math.Pow(10, Reduction / 20);
            samples[i] = Quantize(left * output);
            if (channels == 2) samples[i + 1] = Quantize(right * output);
        }
    }
    private static readonly double Smooth = 1 - Math.Exp(-1d / (0.015 * 48000));
    private static short Quantize(double value)
    {
        // NaN or infinite output becomes silence; any other value is rounded and clamped to the
        // 16-bit range.
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        return (short)Math.Max(-32768, Math.Min(32767, Math.Round(value * 32768)));
    }
}
