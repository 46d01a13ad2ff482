using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Cyvitec.Wpf;

/// <summary>
/// Decodes a sound asset into the one format every playback path takes: 48 kHz stereo 16-bit PCM.
/// </summary>
internal static class CuePcm
{
    /// <summary>
    /// Writes the decoded PCM to destination and returns its format. Mono is copied to both sides,
    /// other rates are resampled, and with maxSeconds the output stops at that length (whole
    /// frames). Sources with more than two channels are refused.
    /// </summary>
    internal static WaveFormat Decode(WaveStream source, Stream destination, double maxSeconds = double.PositiveInfinity)
    {
        var format = new WaveFormat(48000, 16, 2);
        ISampleProvider samples = source.ToSampleProvider();
        if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
        else if (samples.WaveFormat.Channels != 2) throw new InvalidDataException("Audio dengan " + samples.WaveFormat.Channels + " kanal tidak didukung.");
        if (samples.WaveFormat.SampleRate != format.SampleRate) samples = new WdlResamplingSampleProvider(samples, format.SampleRate);
        var pcm = new SampleToWaveProvider16(samples);
        long limit = double.IsPositiveInfinity(maxSeconds) ? long.MaxValue
            : (long)Math.Max(0, maxSeconds * format.SampleRate) * format.BlockAlign;
        var buffer = new byte[format.AverageBytesPerSecond / 10];
        long written = 0;
        while (written < limit)
        {
            int read = pcm.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - written));
            if (read <= 0) break;
            destination.Write(buffer, 0, read);
            written += read;
        }
        return format;
    }
}
