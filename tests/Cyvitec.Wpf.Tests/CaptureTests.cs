/*
 * Exercises the capture path from raw device bytes to processed PCM. A bounded buffer cuts
 * callbacks into fixed frames, and a converter turns native float audio into 48 kHz 16-bit blocks.
 * Audio work can be run off the calling thread, and the stereo input chain applies gain and
 * compression. Each test builds its own objects, so no state passes between them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Wpf;
using NAudio.Wave;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class CaptureBufferTests
{
    [Fact]
    public async Task CutsCallbacksIntoWholeFramesAndDropsTheOldest()
    {
        // Every byte holds the index of its 3840-byte frame, so any frame read back shows which
        // one survived. Twelve whole frames plus a 100-byte tail go in through a single Add.
        var buffer = new CaptureBuffer(2);
        var bytes = new byte[3840 * 12 + 100];
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i / 3840);
        buffer.Add(bytes, bytes.Length);
        // Two frames are expected to be dropped, so the first read returns frame 2 rather than
        // frame 0.
        Assert.Equal(2, buffer.Dropped);
        var first = await buffer.Read(CancellationToken.None);
        Assert.Equal(3840, first.Length);
        Assert.Equal(2, first[0]);
        Assert.Equal(3, buffer.ReadBlocking(CancellationToken.None)[3839]);
        // After Clear the earlier 100-byte tail must be gone too. Otherwise 100 + 3740 would
        // already complete a frame, and the timed Read below would return instead of being
        // cancelled.
        buffer.Clear();
        buffer.Add(new byte[3840 - 100], 3840 - 100);
        using var timeout = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => buffer.Read(timeout.Token));
        // The missing 100 bytes complete the pending partial frame.
        buffer.Add(new byte[100], 100);
        Assert.Equal(3840, (await buffer.Read(CancellationToken.None)).Length);
    }
}

public class CapturePcmConverterTests
{
    [Fact]
    public void ConvertsNativeFloatTo48kSixteenBitInTenMillisecondBlocks()
    {
        // One second of interleaved stereo float at 44.1 kHz is 44,100 × 2 channels × 4 bytes =
        // 352,800 bytes.
        var native = WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2);
        var converter = new CapturePcmConverter(native, 1);
        Assert.Equal(new WaveFormat(48_000, 16, 1), converter.WaveFormat);
        var second = new byte[44_100 * 8];
        var samples = new float[44_100 * 2];
        for (int i = 0; i < samples.Length; i++) samples[i] = 0.5f;
        Buffer.BlockCopy(samples, 0, second, 0, second.Length);
        int delivered = 0, blocks = 0; short last = 0;
        converter.Add(second, second.Length, (data, count) => { delivered += count; blocks++; last = BitConverter.ToInt16(data, count - 2); });
        // One second at 48 kHz mono 16-bit is 96,000 bytes, and up to 3,840 bytes (1,920 samples)
        // may still be held back at the end.
        Assert.InRange(delivered, 48_000 * 2 - 1920 * 2, 48_000 * 2);
        Assert.True(blocks > 90);
        // Both channels at 0.5 give about 0.5 × 32767 ≈ 16,383, so the channels are not summed
        // into mono; a sum would reach 32767.
        Assert.InRange(last, 16_000, 16_800);
        // A count that is not a whole number of 8-byte stereo float frames, such as 7, is refused.
        Assert.Throws<ArgumentException>(() => converter.Add(second, 7, (d, c) => { }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new CapturePcmConverter(native, 3));
    }
}

public class AudioSchedulingTests
{
    [Fact]
    public async Task RunsOnItsOwnThreadAndPassesFailuresOn()
    {
        int caller = Environment.CurrentManagedThreadId, worker = caller;
        // The delegate must run on another managed thread, and an exception it throws comes back
        // through the awaited task with its message intact.
        await AudioScheduling.Run(() => worker = Environment.CurrentManagedThreadId);
        Assert.NotEqual(caller, worker);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AudioScheduling.Run(() => throw new InvalidOperationException("pcm")));
        Assert.Equal("pcm", error.Message);
    }
}

public class StereoInputProcessorTests
{
    [Fact]
    public void BypassOnlyAppliesMicrophoneGainClampedTo16Bits()
    {
        var processor = new StereoInputProcessor();
        var samples = new short[] { 1000, -1000, 30000, -30000 };
        // Default settings leave the samples untouched. The fourth argument then multiplies them,
        // so 30000 × 2 saturates at 32767 and -30000 × 2 at -32768 instead of wrapping.
        processor.Process(samples, 2, new StereoInputSettings());
        Assert.Equal(new short[] { 1000, -1000, 30000, -30000 }, samples);
        processor.Process(samples, 2, null, 2);
        Assert.Equal(new short[] { 2000, -2000, short.MaxValue, short.MinValue }, samples);
        // Three samples cannot form whole two-channel frames.
        Assert.Throws<ArgumentException>(() => processor.Process(new short[3], 2, null));
    }

    [Fact]
    public void EnabledChainAppliesGainAndCompressesLoudInput()
    {
        var quiet = new short[9600]; var loud = new short[9600];
        // Mono input alternates ±100 or ±30000, and index ^2 is the last positive sample.
        for (int i = 0; i < quiet.Length; i++) { quiet[i] = (short)(i % 2 == 0 ? 100 : -100); loud[i] = (short)(i % 2 == 0 ? 30000 : -30000); }
        var settings = new StereoInputSettings { Enabled = true, Gain = 6, Compression = 10 };
        var processor = new StereoInputProcessor();
        processor.Process(quiet, 1, settings);
        // A gain of 6 roughly doubles 100 to about 200.
        Assert.InRange(Math.Abs((int)quiet[^2]), 150, 250);
        processor.Process(loud, 1, settings);
        Assert.True(processor.Reduction < -10);
        Assert.True(Math.Abs((int)loud[^2]) < 30000);
        // NaN gain becomes 0, level 40 is capped to 6, and X of -3 is raised to -1.
        var normalized = new StereoInputSettings { Gain = double.NaN, Level = 40, X = -3 }.Normalized();
        Assert.Equal((0d, 6d, -1d), (normalized.Gain, normalized.Level, normalized.X));
    }

    [Fact]
    public void ToneChangeOnTheSameSettingsObjectRebuildsTheFilters()
    {
        // A 100 Hz sine at amplitude 8000, 4800 samples long.
        short[] Tone() { var pcm = new short[4800]; for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(Math.Sin(i * 2 * Math.PI * 100 / 48000) * 8000); return pcm; }
        var reused = new StereoInputSettings { Enabled = true };
        var reusedProcessor = new StereoInputProcessor();
        reusedProcessor.Process(Tone(), 1, reused);
        // The same settings instance is changed in place after the processor has already used it.
        reused.X = 1;
        var fromReused = Tone();
        reusedProcessor.Process(fromReused, 1, reused);
        var freshProcessor = new StereoInputProcessor();
        freshProcessor.Process(Tone(), 1, new StereoInputSettings { Enabled = true });
        var fromFresh = Tone();
        freshProcessor.Process(fromFresh, 1, new StereoInputSettings { Enabled = true, X = 1 });
        // Output must match a processor that was handed a new settings object, so an in-place
        // change takes effect even though the instance is the same.
        Assert.Equal(fromFresh, fromReused);
    }
}

public class CaptureBufferTxTests
{
    [Fact]
    public void TransmitLoopTakesWholeFramesInOrderAndClearDropsTheRest()
    {
        var buffer = new CaptureBuffer(1);
        var samples = new short[960 * 3];
        for (int i = 0; i < samples.Length; i++) samples[i] = (short)i;
        var pcm = new short[960];
        // Enqueue takes a sample count, so only 1000 of the 2880 samples go in: one 960-sample
        // frame plus a 40-sample remainder.
        buffer.Enqueue(samples, 1000);
        Assert.True(buffer.Wait.WaitOne(0));
        Assert.True(buffer.TryRead(pcm));
        Assert.Equal((short)959, pcm[959]);
        // The 40-sample remainder is not enough for a frame.
        Assert.False(buffer.TryRead(pcm));
        buffer.Enqueue(samples, 960);
        Assert.True(buffer.TryRead(pcm));
        // The held remainder comes first, so this frame starts at sample 960.
        Assert.Equal((short)960, pcm[0]);
        buffer.Enqueue(samples, samples.Length);
        buffer.Clear();
        Assert.False(buffer.TryRead(pcm));
    }
}
