/*
 * Exercises three audio helpers: the cubic volume taper and the decibel microphone scale in
 * AudioScale, the transmit indicator timing in TxPresentation, and CuePcm's decoding to 16-bit
 * stereo PCM at 48 kHz. The CuePcm tests build their input as an in-memory WAV of a 440 Hz sine
 * through the Wav helper, then read back the raw PCM bytes.
 */
using System;
using System.IO;
using Cyvitec.Wpf;
using NAudio.Wave;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class AudioScaleTests
{
    [Fact]
    public void VolumeTaperIsCubicAndSurvivesRepeatedRoundTrips()
    {
        Assert.Equal(0, AudioScale.VolumePercent(0));
        // The taper is cubic: a fader at 50 gives 0.5³ × 100 = 12.5 percent.
        Assert.Equal(12.5, AudioScale.VolumePercent(50));
        Assert.Equal(100, AudioScale.VolumePercent(100));
        for (int i = 1; i <= 100; i++) Assert.True(AudioScale.VolumePercent(i) > AudioScale.VolumePercent(i - 1));
        foreach (double volume in new[] { 0.0, 1, 27, 100 })
        {
            double value = volume;
            // Twenty conversions each way must land within nine decimal places of the start, so
            // any rounding error that builds up over repeated saves and loads shows here.
            for (int i = 0; i < 20; i++) value = AudioScale.VolumePercent(AudioScale.VolumePosition(value));
            Assert.Equal(volume, value, 9);
        }
        // Out-of-range faders and stored values are held at the ends.
        Assert.Equal(100, AudioScale.VolumePercent(140));
        Assert.Equal(0, AudioScale.VolumePosition(-5));
    }

    [Fact]
    public void MicrophoneScaleIsDecibelsWithAMuteStop()
    {
        Assert.Equal(100, AudioScale.MicrophonePercent(0), 9);
        // +12 dB is 10^(12/20) = 10^0.6 times unity, about 398 percent.
        Assert.Equal(100 * Math.Pow(10, .6), AudioScale.MicrophonePercent(12), 9);
        foreach (double input in new[] { 1.0, 200 })
            Assert.Equal(input, AudioScale.MicrophonePercent(AudioScale.MicrophonePosition(input)), 9);
        // Zero percent is the mute stop and back; the mute stop is silence.
        Assert.Equal(AudioScale.MicrophoneMute, AudioScale.MicrophonePosition(0));
        // A position of -61 counts as the mute stop, so it gives zero percent here and the MUTE
        // label below.
        Assert.Equal(0, AudioScale.MicrophonePercent(-61));
        // Levels beyond +12 dB are held there, which is the limit AppSettings clamps to.
        Assert.Equal(12, AudioScale.MicrophonePosition(1000));
        Assert.Equal("+12.0 dB", AudioScale.MicrophoneLabel(12));
        Assert.Equal("-6.5 dB", AudioScale.MicrophoneLabel(-6.5));
        // -0.04 dB rounds to zero and must print without a minus sign.
        Assert.Equal("0.0 dB", AudioScale.MicrophoneLabel(-0.04));
        Assert.Equal("MUTE", AudioScale.MicrophoneLabel(-61));
    }
}

public class TxPresentationTests
{
    [Fact]
    public void CarrierStartsAndQueuedOrLateAudioHoldsUntilTheTailEnds()
    {
        // The 120 ms tail in the times below is the hold after queued audio drains, and it is
        // derived here only from the asserted times.
        var s = new TxPresentation();
        Assert.False(s.Update(false, 0, 0));
        Assert.True(s.Update(true, 10, 100));
        // Carrier gone with 1500 ms queued: on until 10010 + 1500 + 120.
        Assert.True(s.Update(false, 10010, 1500));
        Assert.True(s.Update(false, 11500, 0));
        // Late audio at 11510 with 200 ms queued pushes the end from 11630 to 11830.
        Assert.True(s.Update(false, 11510, 200, true));
        Assert.True(s.Update(false, 11829, 0));
        // The end is exclusive: the indicator is still on at 11829 and off at 11830.
        Assert.False(s.Update(false, 11830, 0));
        Assert.False(s.Active);
    }

    [Fact]
    public void AudioWithoutCarrierNeverStartsIt()
    {
        var s = new TxPresentation();
        // Late audio with 1500 ms queued does not start the indicator while there is no carrier.
        Assert.False(s.Update(false, 0, 1500, true));
        Assert.True(s.Update(true, 100, 0));
        Assert.True(s.Update(false, 110, 0));
        // After Reset, late audio with 2000 ms queued does not start it again.
        s.Reset();
        Assert.False(s.Active);
        Assert.False(s.Update(false, 111, 2000, true));
    }
}

public class CuePcmTests
{
    /// <summary>
    /// Writes the given duration of a 440 Hz sine with a peak of 8000 on channel 0 and half of that
    /// on each other channel.
    /// </summary>
    static WaveFileReader Wav(int rate, int channels, double seconds)
    {
        var file = new MemoryStream();
        // IgnoreDisposeStream keeps the MemoryStream open when the writer is disposed, and that
        // disposal is what finishes the WAV header, so the reader below can still use the stream.
        using (var writer = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(file), new WaveFormat(rate, 16, channels)))
            for (int i = 0; i < (int)(rate * seconds); i++)
            {
                short v = (short)(Math.Sin(i * 2 * Math.PI * 440 / rate) * 8000);
                for (int c = 0; c < channels; c++) writer.WriteSample(v / 32768f * (c == 0 ? 1 : .5f));
            }
        file.Position = 0;
        return new WaveFileReader(file);
    }

    [Fact]
    public void DecodesMonoToStereoAt48kAndKeepsTheSignal()
    {
        using var source = Wav(22050, 1, .5);
        using var pcm = new MemoryStream();
        var format = CuePcm.Decode(source, pcm);
        Assert.Equal(48000, format.SampleRate);
        Assert.Equal(2, format.Channels);
        Assert.Equal(16, format.BitsPerSample);
        Assert.Equal(WaveFormatEncoding.Pcm, format.Encoding);
        // Half a second at 48 kHz stereo 16-bit is 96000 bytes, give or take the resampler edge.
        Assert.InRange(pcm.Length, 96000 - 4 * 200, 96000 + 4 * 200);
        Assert.Equal(0, pcm.Length % 4);
        var bytes = pcm.ToArray();
        // Mono copied to both sides: left equals right in every frame.
        for (int i = 0; i < bytes.Length; i += 4) Assert.Equal(BitConverter.ToInt16(bytes, i), BitConverter.ToInt16(bytes, i + 2));
        short peak = 0;
        for (int i = 0; i < bytes.Length; i += 2) peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(bytes, i)));
        // The source peak was 8000, so resampling must keep the level within about 1000 of it.
        Assert.InRange(peak, 7000, 8400);
    }

    [Fact]
    public void StopsAtTheLimitAndPassesStereo48kThrough()
    {
        using var source = Wav(48000, 2, 1);
        using var pcm = new MemoryStream();
        CuePcm.Decode(source, pcm, .25);
        // A limit of 0.25 s at 48000 Hz is 12000 frames of 4 bytes each, which is 48000 bytes.
        Assert.Equal(12000 * 4, pcm.Length);
        var bytes = pcm.ToArray();
        // Right was written at half of left; no resampling leaves that ratio sample for sample.
        for (int i = 400; i < bytes.Length; i += 4)
            Assert.InRange(BitConverter.ToInt16(bytes, i) / 2 - BitConverter.ToInt16(bytes, i + 2), -1, 1);
    }

    [Fact]
    public void RefusesMoreThanTwoChannels()
    {
        using var source = Wav(48000, 4, .1);
        // Four channels are rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CuePcm.Decode(source, new MemoryStream()));
    }
}
