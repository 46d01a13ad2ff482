/*
 * Collects PCM bytes that arrive in chunks of any size into fixed-size frames and hands them to
 * readers oldest first. Writers call Add or Enqueue, which fill one partial frame under a lock and
 * queue it once it is full. The queue holds at most ten frames, discarding the oldest when a new
 * one arrives. Readers either poll with TryRead or wait with Read or ReadBlocking on a one-count
 * semaphore that is released whenever frames remain. The Wait event is set on the same condition
 * and also by NotifyStop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitec.Wpf
{
    internal sealed class CaptureBuffer
    {
        private readonly object gate = new object();
        private readonly Queue<byte[]> frames = new Queue<byte[]>();
        /// <summary>
        /// The maximum count is one, and Release is only called when the count is zero, so the
        /// maximum is never exceeded.
        /// </summary>
        private readonly SemaphoreSlim ready = new SemaphoreSlim(0, 1);
        private readonly int frameBytes;
        private byte[] partial;
        private int used;
        internal long Dropped { get; private set; }

        internal CaptureBuffer(int channels)
        {
            // Each sample takes two bytes, so with two channels a frame is 960 * 2 * 2 = 3840
            // bytes.
            frameBytes = 960 * channels * 2;
            partial = new byte[frameBytes];
        }

        internal void Add(byte[] bytes, int count) => Append(bytes, count);

        /// <summary>Set when whole frames are queued or capture stops; the TX loop waits on it.</summary>
        internal readonly AutoResetEvent Wait = new AutoResetEvent(false);

        internal void Enqueue(short[] samples, int count) => Append(samples, count * 2);

        /// <summary>
        /// Cuts the first byteCount bytes of source, a byte[] or a short[], into frames;
        /// Buffer.BlockCopy counts both in bytes, so samples need no byte copy first.
        /// </summary>
        private void Append(Array source, int byteCount)
        {
            lock (gate)
            {
                int offset = 0;
                while (offset < byteCount)
                {
                    // Example with 3840-byte frames: after a 123-byte chunk, used is 123. A
                    // following 7557-byte chunk first copies 3717 bytes to finish that frame, then
                    // 3840 bytes to fill a second frame.
                    int copy = Math.Min(frameBytes - used, byteCount - offset);
                    Buffer.BlockCopy(source, offset, partial, used, copy);
                    offset += copy; used += copy;
                    if (used == frameBytes)
                    {
                        // The queue is capped at ten: an eleventh full frame evicts the oldest one
                        // and counts it in Dropped.
                        if (frames.Count >= 10) { frames.Dequeue(); Dropped++; }
                        // A new array is allocated because the queued one now belongs to the queue
                        // and is handed out unchanged by Read.
                        frames.Enqueue(partial); partial = new byte[frameBytes]; used = 0;
                    }
                }
                if (frames.Count > 0 && ready.CurrentCount == 0) ready.Release();
                if (frames.Count > 0) Wait.Set();
            }
        }

        /// <summary>Copies the oldest whole frame into pcm; false when none is queued.</summary>
        internal bool TryRead(short[] pcm)
        {
            if (!TryTake(out var frame)) return false;
            Buffer.BlockCopy(frame, 0, pcm, 0, frame.Length);
            return true;
        }

        internal void NotifyStop() => Wait.Set();

        private bool TryTake(out byte[] frame)
        {
            lock (gate)
            {
                if (frames.Count == 0) { frame = null; return false; }
                frame = frames.Dequeue();
                if (frames.Count > 0 && ready.CurrentCount == 0) ready.Release();
                return true;
            }
        }

        internal async Task<byte[]> Read(CancellationToken token)
        {
            byte[] frame;
            do
            {
                await ready.WaitAsync(token).ConfigureAwait(false);
            } while (!TryTake(out frame));
            return frame;
        }

        internal byte[] ReadBlocking(CancellationToken token)
        {
            byte[] frame;
            do
            {
                ready.Wait(token);
            } while (!TryTake(out frame));
            return frame;
        }

        internal void Clear() { lock (gate) { frames.Clear(); used = 0; } }
    }
}
