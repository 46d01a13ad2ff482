/*
 * Pushes raw capture bytes into a one-second buffer and pulls them through a sample chain. The
 * chain keeps at most two native channels, matches the requested channel count, resamples to 48
 * kHz and converts to 16-bit. Each Add delivers output in chunks of up to 10 ms while at least 10
 * ms of native input is buffered.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Cyvitec.Wpf;

/// <summary>
/// Converts WASAPI capture to 16-bit 48 kHz PCM. Any unconverted remainder is
/// retained for the next call, and incomplete native frames are rejected.
/// </summary>
internal sealed class CapturePcmConverter
{
    private readonly BufferedWaveProvider input;
    private readonly IWaveProvider output;
    private readonly byte[] converted;
    private readonly int quantum;
    internal WaveFormat WaveFormat { get; }

    internal CapturePcmConverter(WaveFormat native, int channels)
    {
        if (channels is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(channels));
        WaveFormat = new WaveFormat(48_000, 16, channels);
        input = new BufferedWaveProvider(native.AsStandardWaveFormat())
        {
            BufferDuration = TimeSpan.FromSeconds(1),
            ReadFully = false
        };
        ISampleProvider source = input.ToSampleProvider();
        if (source.WaveFormat.Channels > 2)
        {
            // Only native channels 0 and 1 are kept; any further channels are dropped.
            var multiplex = new MultiplexingSampleProvider(new[] { source }, 2);
            multiplex.ConnectInputToOutput(0, 0);
            multiplex.ConnectInputToOutput(1, 1);
            source = multiplex;
        }
        if (source.WaveFormat.Channels == 1 && channels == 2)
            source = new MonoToStereoSampleProvider(source);
        else if (source.WaveFormat.Channels == 2 && channels == 1)
            source = new StereoToMonoSampleProvider(source) { LeftVolume = .5f, RightVolume = .5f };
        if (source.WaveFormat.SampleRate != 48_000)
            source = new WdlResamplingSampleProvider(source, 48_000);
        output = new SampleToWaveProvider16(source);
        // Holds 10 ms of output: 480 frames × channels × 2 bytes, for example 1920 bytes for
        // stereo.
        converted = new byte[48_000 / 100 * channels * 2];
        // Holds 10 ms of native input rounded up to whole frames; for example, 44.1 kHz float
        // stereo gives ceil(441) × 8 = 3528 bytes.
        quantum = (int)Math.Ceiling(native.SampleRate * .01) * native.BlockAlign;
    }

    internal void Add(byte[] bytes, int count, Action<byte[], int> deliver)
    {
        if (count % input.WaveFormat.BlockAlign != 0) throw new ArgumentException("Incomplete native capture frame");
        input.AddSamples(bytes, 0, count);
        while (input.BufferedBytes >= quantum)
        {
            int read = output.Read(converted, 0, converted.Length);
            // With ReadFully off, a read returns 0 once the buffer runs dry, so the loop stops
            // instead of spinning.
            if (read == 0) break;
            deliver(converted, read);
        }
    }
}
