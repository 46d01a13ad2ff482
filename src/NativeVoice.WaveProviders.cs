/*
 * Provides two NAudio endpoints: a capture source stopped through a cancellation token, and a wave
 * provider that reads from a receiver's buffer and counts the bytes handed out. Reads hold the
 * receiver's Sync lock, so the count stays in step with the buffer.
 */
using NAudio.Wave;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Cyvitec.Wpf
{
    public sealed partial class NativeVoice : IDisposable
    {
        private sealed partial class JitterCapture : IWaveIn, IDisposable
        {
            private readonly ManualResetEventSlim release = new();
            private readonly CancellationTokenSource stop = new();
            /// <summary>
            /// Continuations run asynchronously, so completing this does not run awaiting code on
            /// the completing thread.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Complete = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public WaveFormat WaveFormat { get; set; } = new(48000, 16, 2);

            internal void Release()
            {
                release.Set();
            }

            public void StopRecording()
            {
                stop.Cancel();
            }

            public void Dispose()
            {
                if (Disposed) return;
                Disposed = true;
                stop.Cancel();
                // Cancelling first lets the thread exit; the join waits at most 2000 ms, then
                // disposal continues either way.
                thread?.Join(2000);
                release.Dispose();
                stop.Dispose();
            }
        }

        private sealed class TrackedWaveProvider : IWaveProvider
        {
            private readonly Receiver receiver;

            internal TrackedWaveProvider(Receiver value)
            {
                receiver = value;
            }

            public WaveFormat WaveFormat => receiver.Buffer.WaveFormat;

            public int Read(byte[] bytes, int offset, int count)
            {
                lock (receiver.Sync)
                {
                    var read = receiver.Buffer.Read(bytes, offset, count);
                    // Adds the bytes actually read, not count.
                    receiver.BytesProvided += read;
                    return read;
                }
            }
        }
    }
}
