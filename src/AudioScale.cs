using System;

namespace Cyvitec.Wpf;

/// <summary>
/// Maps slider positions to stored levels. Volume faders run 0..100 on a cubic taper, so position
/// 50 gives 12.5 percent. The microphone fader is in dB from -60 to +12, with -61 as its mute
/// stop; its stored level is a percentage of unity gain (0 dB is 100, +12 dB about 398).
/// </summary>
internal static class AudioScale
{
    internal const double MicrophoneMute = -61, MicrophoneMinimum = -60, MicrophoneMaximum = 12;

    internal static double VolumePercent(double position)
    {
        double p = Clamp(position, 0, 100);
        return p * p * p / 10000;
    }

    internal static double VolumePosition(double percent) => Math.Cbrt(Clamp(percent, 0, 100) * 10000);

    /// <summary>
    /// Anything at or below the mute stop is silence; the rest is 100 × 10^(dB/20), clamped to the
    /// fader's range first.
    /// </summary>
    internal static double MicrophonePercent(double position)
    {
        if (double.IsNaN(position) || position <= MicrophoneMute) return 0;
        return 100 * Math.Pow(10, Clamp(position, MicrophoneMinimum, MicrophoneMaximum) / 20);
    }

    /// <summary>
    /// Zero percent is the mute stop; any other level is its dB value, held inside -60..+12.
    /// </summary>
    internal static double MicrophonePosition(double percent)
    {
        if (double.IsNaN(percent) || percent <= 0) return MicrophoneMute;
        return Clamp(20 * Math.Log10(percent / 100), MicrophoneMinimum, MicrophoneMaximum);
    }

    /// <summary>
    /// "0.0 dB", "+12.0 dB", "-6.5 dB"; the mute stop reads "MUTE".
    /// </summary>
    internal static string MicrophoneLabel(double position)
    {
        if (MicrophonePercent(position) == 0) return "MUTE";
        double db = Math.Round(Clamp(position, MicrophoneMinimum, MicrophoneMaximum), 1);
        // Rounding -0.04 gives -0, which would print as "-0.0".
        if (db == 0) db = 0;
        return (db > 0 ? "+" : "") + db.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
    }

    private static double Clamp(double value, double minimum, double maximum) =>
        double.IsNaN(value) ? minimum : Math.Max(minimum, Math.Min(maximum, value));
}
