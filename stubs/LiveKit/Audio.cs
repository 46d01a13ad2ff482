// Stands in for the LiveKit .NET client: audio sources, frames and the streams that receive them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>16-bit PCM, channels interleaved.</summary>
public sealed class AudioFrame
{
    public AudioFrame(short[] data, int sampleRate, int numChannels, int samplesPerChannel)
    {
        if (data == null || sampleRate <= 0 || numChannels < 1 || samplesPerChannel < 0
            || data.Length < samplesPerChannel * numChannels)
            throw new ArgumentException("The frame's samples do not fill its layout.", nameof(data));
        Data = data; SampleRate = sampleRate; NumChannels = numChannels; SamplesPerChannel = samplesPerChannel;
    }
    public short[] Data { get; }
    public int NumChannels { get; }
    internal int SampleRate { get; }
    internal int SamplesPerChannel { get; }
    internal double Milliseconds => SamplesPerChannel * 1000.0 / SampleRate;
}

public sealed class AudioFrameEvent
{
    internal AudioFrameEvent(AudioFrame frame) => Frame = frame;
    public AudioFrame Frame { get; }
}

/// <summary>
/// Takes captured frames of its own rate and channel count into a queue of up to queueSizeMs and hands
/// them to the rooms where its tracks are published at the pace they play; past the queue size the
/// oldest audio is dropped.
/// </summary>
public sealed class AudioSource : IDisposable
{
    readonly int sampleRate, channels, queueSizeMs;
    readonly object gate = new();
    readonly Queue<AudioFrame> queue = new();
    double queuedMs;
    short[] pending;
    int pendingCount;
    bool pumping, disposed;
    /// <summary>Guarded by Room.Sync.</summary>
    internal readonly List<LocalAudioTrack> Tracks = new();

    public AudioSource(int sampleRate, int numChannels, int queueSizeMs)
    {
        this.sampleRate = sampleRate; channels = numChannels; this.queueSizeMs = queueSizeMs;
    }

    public LocalAudioTrack CreateTrack(string name)
    {
        var track = new LocalAudioTrack(name, this);
        lock (Room.Sync) Tracks.Add(track);
        return track;
    }

    /// <summary>
    /// The request carries the pinned address of the frame's own array; the test hook sees it first,
    /// then the samples are copied through that address, as the native side does.
    /// </summary>
    public void CaptureFrame(AudioFrame frame)
    {
        if (frame.SampleRate != sampleRate || frame.NumChannels != channels)
            throw new ArgumentException("The frame's rate or channel count differs from the source's.", nameof(frame));
        var length = frame.SamplesPerChannel * frame.NumChannels;
        var copy = new short[length];
        var pin = GCHandle.Alloc(frame.Data, GCHandleType.Pinned);
        try
        {
            FfiClient.BeforeNativeRequestForTests?.Invoke(new FfiRequest
            {
                CaptureAudioFrame = new CaptureAudioFrameRequest
                {
                    Buffer = new AudioFrameBufferInfo
                    {
                        DataPtr = pin.AddrOfPinnedObject().ToInt64(), SampleRate = frame.SampleRate,
                        NumChannels = frame.NumChannels, SamplesPerChannel = frame.SamplesPerChannel
                    }
                }
            });
            Marshal.Copy(pin.AddrOfPinnedObject(), copy, 0, length);
        }
        finally { pin.Free(); }
        Enqueue(new AudioFrame(copy, frame.SampleRate, frame.NumChannels, frame.SamplesPerChannel));
    }

    /// <summary>
    /// Samples handed over in pieces (such as 10 ms capture blocks) go out as 20 ms frames at the source's
    /// rate; a partial frame waits for the rest, and ClearQueue drops it.
    /// </summary>
    public void CaptureFrame(short[] samples, int numChannels)
    {
        var frameLength = sampleRate / 50 * numChannels;
        var ready = new List<short[]>();
        lock (gate)
        {
            if (pending?.Length != frameLength) { pending = new short[frameLength]; pendingCount = 0; }
            for (var offset = 0; offset < samples.Length;)
            {
                var count = Math.Min(samples.Length - offset, frameLength - pendingCount);
                Array.Copy(samples, offset, pending, pendingCount, count);
                offset += count; pendingCount += count;
                if (pendingCount < frameLength) continue;
                ready.Add(pending); pending = new short[frameLength]; pendingCount = 0;
            }
        }
        foreach (var data in ready) CaptureFrame(new AudioFrame(data, sampleRate, numChannels, frameLength / numChannels));
    }

    public Task CaptureFrameAsync(AudioFrame frame)
    {
        CaptureFrame(frame);
        return Task.CompletedTask;
    }

    public void CaptureFrameRealtime(AudioFrame frame, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        CaptureFrame(frame);
    }

    public void ClearQueue()
    {
        lock (gate) { queue.Clear(); queuedMs = 0; pendingCount = 0; }
    }

    public void Dispose()
    {
        lock (gate) { disposed = true; queue.Clear(); queuedMs = 0; pendingCount = 0; }
    }

    void Enqueue(AudioFrame frame)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            queue.Enqueue(frame); queuedMs += frame.Milliseconds;
            while (queuedMs > queueSizeMs && queue.Count > 1) queuedMs -= queue.Dequeue().Milliseconds;
            if (pumping) return;
            pumping = true;
        }
        Task.Run(Pump);
    }

    /// <summary>Each frame goes out one frame's duration after the one before it.</summary>
    async Task Pump()
    {
        var clock = Stopwatch.StartNew();
        double due = 0;
        while (true)
        {
            AudioFrame frame;
            lock (gate)
            {
                if (queue.Count == 0) { pumping = false; return; }
                frame = queue.Dequeue(); queuedMs -= frame.Milliseconds;
            }
            Room.Deliver(this, frame);
            due += frame.Milliseconds;
            var wait = due - clock.Elapsed.TotalMilliseconds;
            if (wait >= 1) await Task.Delay(TimeSpan.FromMilliseconds(wait));
        }
    }
}

/// <summary>
/// Receives a subscribed audio track as frames at the asked rate and channel count (mono output averages
/// the channels, more channels repeat the last one, other rates are interpolated linearly), optionally cut
/// into frames of frameSizeMs. Every frame raises FrameReceived and is queued (up to capacity frames,
/// dropping the oldest or, with dropOldest false, the newest) for the async enumeration and for reading
/// as a byte stream. StreamEnded is raised once, when the track ends or the stream is disposed.
/// </summary>
public sealed class AudioStream : Stream, IAsyncEnumerable<AudioFrameEvent>
{
    readonly AudioTrack track;
    readonly int sampleRate, channels, chunkLength;
    readonly Channel<AudioFrameEvent> queue;
    readonly List<short> chunk = new();
    byte[] unread = Array.Empty<byte>();
    int unreadOffset;
    volatile bool ended;
    public event Action<AudioFrameEvent> FrameReceived;
    public event Action StreamEnded;

    public AudioStream(RemoteTrack track, uint sampleRate = 48000, uint numChannels = 1, uint? frameSizeMs = null,
        int capacity = 50, Action<AudioFrameEvent> frameReceived = null, Action streamEnded = null, bool dropOldest = true)
    {
        if (track is not AudioTrack audio) throw new ArgumentException("Audio streams read audio tracks.", nameof(track));
        this.track = audio; this.sampleRate = (int)sampleRate; channels = (int)numChannels;
        chunkLength = frameSizeMs is uint ms ? (int)(sampleRate * ms / 1000 * numChannels) : 0;
        queue = Channel.CreateBounded<AudioFrameEvent>(new BoundedChannelOptions(capacity)
        { FullMode = dropOldest ? BoundedChannelFullMode.DropOldest : BoundedChannelFullMode.DropWrite });
        FrameReceived += frameReceived; StreamEnded += streamEnded;
        lock (Room.Sync)
            if (audio.Ended) End();
            else audio.Streams.Add(this);
    }

    public IAsyncEnumerator<AudioFrameEvent> GetAsyncEnumerator(CancellationToken cancellation = default) =>
        queue.Reader.ReadAllAsync(cancellation).GetAsyncEnumerator(cancellation);

    /// <summary>Frames of one track come from its source's single pump, so this runs one call at a time.</summary>
    internal void Push(AudioFrame frame)
    {
        if (ended) return;
        var samples = Convert(frame);
        if (chunkLength == 0) { Emit(samples); return; }
        chunk.AddRange(samples);
        while (chunk.Count >= chunkLength)
        {
            Emit(chunk.GetRange(0, chunkLength).ToArray());
            chunk.RemoveRange(0, chunkLength);
        }
    }

    void Emit(short[] samples)
    {
        var e = new AudioFrameEvent(new AudioFrame(samples, sampleRate, channels, samples.Length / channels));
        FrameReceived?.Invoke(e);
        queue.Writer.TryWrite(e);
    }

    short[] Convert(AudioFrame frame)
    {
        var length = (int)((long)frame.SamplesPerChannel * sampleRate / frame.SampleRate);
        var output = new short[length * channels];
        for (var i = 0; i < length; i++)
        {
            var position = (double)i * frame.SampleRate / sampleRate;
            var before = (int)position;
            var after = Math.Min(before + 1, frame.SamplesPerChannel - 1);
            var weight = position - before;
            for (var c = 0; c < channels; c++)
                output[i * channels + c] = (short)Math.Round(
                    Sample(frame, before, c) * (1 - weight) + Sample(frame, after, c) * weight);
        }
        return output;
    }

    double Sample(AudioFrame frame, int index, int channel)
    {
        var count = frame.NumChannels;
        if (channels > 1 || count == 1) return frame.Data[index * count + Math.Min(channel, count - 1)];
        double sum = 0;
        for (var c = 0; c < count; c++) sum += frame.Data[index * count + c];
        return sum / count;
    }

    /// <summary>Called under Room.Sync.</summary>
    internal void End()
    {
        if (ended) return;
        ended = true;
        queue.Writer.TryComplete();
        ThreadPool.QueueUserWorkItem(_ => StreamEnded?.Invoke());
    }

    protected override void Dispose(bool disposing)
    {
        lock (Room.Sync) { track.Streams.Remove(this); End(); }
        base.Dispose(disposing);
    }

    /// <summary>The queued frames' PCM bytes in order; 0 once the stream has ended and is drained.</summary>
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellation)
    {
        while (unreadOffset == unread.Length)
        {
            if (!await queue.Reader.WaitToReadAsync(cancellation)) return 0;
            if (!queue.Reader.TryRead(out var e)) continue;
            var samples = e.Frame.Data;
            unread = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, unread, 0, unread.Length);
            unreadOffset = 0;
        }
        var copied = Math.Min(count, unread.Length - unreadOffset);
        Buffer.BlockCopy(unread, unreadOffset, buffer, offset, copied);
        unreadOffset += copied;
        return copied;
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    /// <summary>A read-only stream holds nothing to flush.</summary>
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
