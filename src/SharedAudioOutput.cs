/*
 * Plays an IWaveProvider through a WASAPI render endpoint in shared, event-driven mode with
 * adjustable gain. Init wraps the source in a 16-bit volume stage, then in a provider that creates
 * an AudioScheduling on the first buffer request. That object is disposed when playback stops.
 * Init must be called before Play.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading;

namespace Cyvitec.Wpf
{
    internal sealed class SharedAudioOutput : IDisposable
    {
        private sealed class ScheduledProvider : IWaveProvider
        {
            private readonly SharedAudioOutput owner; private readonly IWaveProvider source;
            internal ScheduledProvider(SharedAudioOutput owner, IWaveProvider source)
            { this.owner = owner; this.source = source; }
            public WaveFormat WaveFormat { get { return source.WaveFormat; } }
            /// <summary>
            /// Runs on the playback thread, so the scheduling object is created there on the first
            /// read after each start.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                if (owner.scheduling == null) owner.scheduling = new AudioScheduling();
                return source.Read(buffer, offset, count);
            }
        }

        private readonly MMDevice device;
        private readonly WasapiOut output;
        private VolumeWaveProvider16 gain;
        private AudioScheduling scheduling;
        private float volume = 1f;

        /// <summary>
        /// index picks a legacy wave output device, or the default render endpoint when it is
        /// negative; latency is in milliseconds.
        /// </summary>
        internal SharedAudioOutput(int index = -1, int latency = 160)
        {
            device = SharedAudioCapture.ResolveDevice(index, NAudio.CoreAudioApi.DataFlow.Render);
            var context = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(null);
                output = new WasapiOut(device, AudioClientShareMode.Shared, true, latency);
            }
            catch
            {
                device.Dispose();
                throw;
            }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
            output.PlaybackStopped += delegate(object s, StoppedEventArgs e)
            { scheduling?.Dispose(); scheduling = null; };
        }

        internal float Volume
        {
            get { return volume; }
            // Clamped to the range 0 to 1. A value set before Init is kept and applied when the
            // gain stage is built.
            set { volume = Math.Max(0f, Math.Min(1f, value)); if (gain != null) gain.Volume = volume; }
        }
        internal PlaybackState PlaybackState { get { return output.PlaybackState; } }
        internal void Init(IWaveProvider provider)
        {
            gain = new VolumeWaveProvider16(provider) { Volume = volume };
            output.Init(new ScheduledProvider(this, gain));
        }
        internal void Play() { output.Play(); }
        internal void Stop() { output.Stop(); }
        internal long GetPosition() { return output.GetPosition(); }
        /// <summary>
        /// The output is disposed before the endpoint it was opened on.
        /// </summary>
        public void Dispose() { output.Dispose(); device.Dispose(); }
    }
}
