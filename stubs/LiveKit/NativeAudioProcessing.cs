// Stands in for the LiveKit .NET client: the native audio processing that its native library brings.
using System;

namespace LiveKit.Rtc;

/// <summary>
/// Plain processing of 48 kHz 16-bit PCM in 10 ms frames, in place, keeping length and channel layout.
/// Each frame gets one gain for all its channels: noise suppression silences frames below a noise floor,
/// automatic gain moves the level toward a target with a smoothed, bounded gain, and echo cancellation
/// damps near-end frames quieter than the speaker signal fed through ProcessReverse.
/// </summary>
public sealed class NativeAudioProcessing : IDisposable
{
    const int FrameSamples = 480;
    const double NoiseFloor = 100, TargetLevel = 3277, MinimumGain = 0.25, MaximumGain = 4, EchoDamping = 0.1;
    readonly bool noiseSuppression, autoGain, echoCancellation;
    readonly object gate = new();
    double gain = 1, farLevel;
    bool disposed;

    public NativeAudioProcessing(bool noiseSuppression, bool autoGain, bool echoCancellation)
    {
        this.noiseSuppression = noiseSuppression; this.autoGain = autoGain; this.echoCancellation = echoCancellation;
    }

    public void Process(short[] samples, int channels)
    {
        lock (gate)
            for (var start = 0; start < samples.Length; start += FrameLength(channels))
            {
                var length = Math.Min(FrameLength(channels), samples.Length - start);
                var level = Level(samples, start, length);
                var frameGain = 1.0;
                if (autoGain && level > NoiseFloor)
                {
                    // A tenth of the way to the gain that would bring this frame to the target.
                    gain += (Math.Clamp(TargetLevel / level, MinimumGain, MaximumGain) - gain) * 0.1;
                    frameGain = gain;
                }
                if (echoCancellation && level < farLevel) frameGain *= EchoDamping;
                if (noiseSuppression && level < NoiseFloor) frameGain = 0;
                for (var i = start; i < start + length; i++)
                    samples[i] = (short)Math.Clamp(Math.Round(samples[i] * frameGain), short.MinValue, short.MaxValue);
            }
    }

    /// <summary>Takes the speaker signal: its level, fading by half each frame, is the echo reference.</summary>
    public void ProcessReverse(short[] samples, int channels)
    {
        lock (gate)
            for (var start = 0; start < samples.Length; start += FrameLength(channels))
                farLevel = Math.Max(Level(samples, start, Math.Min(FrameLength(channels), samples.Length - start)), farLevel / 2);
    }

    public void Dispose()
    {
        lock (gate) disposed = true;
    }

    int FrameLength(int channels)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        return FrameSamples * channels;
    }

    /// <summary>Root mean square of the frame's samples.</summary>
    static double Level(short[] samples, int start, int length)
    {
        double sum = 0;
        for (var i = start; i < start + length; i++) sum += (double)samples[i] * samples[i];
        return Math.Sqrt(sum / length);
    }
}
