/*
 * Captures from a WASAPI endpoint in shared mode and republishes the audio through IWaveIn after
 * software conversion to the requested channel count. The constructor resolves a legacy wave
 * device index to an endpoint and builds the NAudio capture with no synchronization context in
 * place. Each native callback is routed through CapturePcmConverter, whose output is raised as
 * this object's DataAvailable. Callback timing and byte totals are collected along the way and
 * written to AudioDiagnostics on start and on disposal. ResolveDevice is also used to find render
 * endpoints.
 */
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Threading;

namespace Cyvitec.Wpf
{
    internal sealed class SharedAudioCapture : IWaveIn
    {
        /// <summary>
        /// Event-driven WASAPI capture with an 80 ms buffer. It returns no stream flags, so the
        /// audio client is asked for no conversion and conversion is left to CapturePcmConverter.
        /// </summary>
        private sealed class NativeFormatCapture : WasapiCapture
        {
            internal NativeFormatCapture(MMDevice device)
                : base(device, true, 80)
            {
            }

            protected override AudioClientStreamFlags GetAudioClientStreamFlags()
            {
                return AudioClientStreamFlags.None;
            }
        }

        private readonly MMDevice device;
        private readonly WasapiCapture capture;
        private readonly CapturePcmConverter converter;
        private readonly Action<byte[], int> deliverPcm;
        private AudioScheduling scheduling;
        private bool disposed;
        private long lastCallback, callbackCount, capturedBytes;
        private double maxCallbackGap;
        private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();

        internal SharedAudioCapture(int legacyDevice, int channels)
        {
            device = ResolveDevice(legacyDevice);
            // NAudio capture objects pick up SynchronizationContext.Current when built. Clearing
            // it keeps callbacks from being posted to the caller's context, and the finally block
            // restores it even on failure.
            var context = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(null);
                capture = new NativeFormatCapture(device)
                {
                    ShareMode = AudioClientShareMode.Shared
                };
                converter = new CapturePcmConverter(capture.WaveFormat, channels);
            }
            catch
            {
                // If building the capture or the converter fails, whatever was built and the
                // resolved device are released before rethrowing, because the object never
                // finishes constructing.
                capture?.Dispose();
                device.Dispose();
                throw;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            // Converted PCM reaches subscribers through this delegate, which is created once and
            // passed to the converter on every callback.
            deliverPcm = delegate(byte[] bytes, int count)
            {
                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, count));
            };
            capture.DataAvailable += delegate(object s, WaveInEventArgs e)
            {
                long now = clock.ElapsedTicks;
                // The first callback only sets lastCallback. After that, tick gaps are converted
                // to milliseconds: 200,000 ticks at a Stopwatch.Frequency of 10,000,000 is 20 ms.
                if (callbackCount > 0) maxCallbackGap = Math.Max(maxCallbackGap,
                    (now - lastCallback) * 1000d / System.Diagnostics.Stopwatch.Frequency);
                lastCallback = now;
                callbackCount++;
                capturedBytes += e.BytesRecorded;
                // Created on the first callback, so it lives on the capture thread. It is disposed
                // and reset when recording stops, so a restart creates a new one.
                if (scheduling == null) scheduling = new AudioScheduling();
                converter.Add(e.Buffer, e.BytesRecorded, deliverPcm);
            };
            capture.RecordingStopped += delegate(object s, StoppedEventArgs e)
            {
                scheduling?.Dispose(); scheduling = null;
                RecordingStopped?.Invoke(this, e);
            };
        }

        internal static NAudio.CoreAudioApi.MMDevice ResolveDevice(int legacyDevice,
            NAudio.CoreAudioApi.DataFlow flow = NAudio.CoreAudioApi.DataFlow.Capture)
        {
            using (var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator())
            {
                // A negative index selects the default capture or render endpoint for the
                // multimedia role.
                if (legacyDevice < 0)
                {
                    return enumerator.GetDefaultAudioEndpoint(flow, NAudio.CoreAudioApi.Role.Multimedia);
                }
                uint size;
                // The first driver message reports the byte size of a Unicode endpoint id string.
                // Only sizes from 3 to 32767 bytes go on to the second message, which fills a
                // buffer of that size with the id passed to GetDevice.
                if ((flow == NAudio.CoreAudioApi.DataFlow.Capture
                        ? QuerySize(new IntPtr(legacyDevice), 2066, out size, IntPtr.Zero)
                        : QueryOutputSize(new IntPtr(legacyDevice), 2066, out size, IntPtr.Zero)) == 0 && size > 2 && size < 32768)
                {
                    IntPtr text = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);
                    try
                    {
                        if ((flow == NAudio.CoreAudioApi.DataFlow.Capture
                                ? QueryId(new IntPtr(legacyDevice), 2065, text, new UIntPtr(size))
                                : QueryOutputId(new IntPtr(legacyDevice), 2065, text, new UIntPtr(size))) == 0)
                        {
                            var exact = System.Runtime.InteropServices.Marshal.PtrToStringUni(text);
                            if (!string.IsNullOrWhiteSpace(exact)) return enumerator.GetDevice(exact);
                        }
                    }
                    finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(text); }
                }
                // This is the fallback when the id query fails or yields a blank string. It looks
                // for an active endpoint whose friendly name begins with the legacy device's
                // product name, compared case-insensitively.
                var name = flow == NAudio.CoreAudioApi.DataFlow.Capture
                    ? NAudio.Wave.WaveIn.GetCapabilities(legacyDevice).ProductName
                    : NAudio.Wave.WaveOut.GetCapabilities(legacyDevice).ProductName;
                var matches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                    enumerator.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active),
                    d => d.FriendlyName.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
                // Only a single, unambiguous match is returned. With zero or several matches, the
                // matches are disposed and resolution throws.
                if (matches.Length == 1) return matches[0];
                foreach (var item in matches) item.Dispose();
                throw new InvalidOperationException(
                    "Mikrofon tidak dapat dipetakan ke perangkat Windows. Pilih kembali perangkat audio.");
            }
        }

        public WaveFormat WaveFormat
        {
            get { return converter.WaveFormat; }
            // The setter stores nothing. It only rejects formats other than 48 kHz, 16-bit and the
            // converter's channel count, because changing format requires a new instance.
            set
            {
                if (value.SampleRate != 48000 || value.BitsPerSample != 16 ||
                    value.Channels != converter.WaveFormat.Channels)
                    throw new InvalidOperationException("Buat ulang capture untuk mengganti format PCM.");
            }
        }

        internal AudioClientShareMode ShareMode { get { return capture.ShareMode; } }
        internal string EndpointId { get { return device.ID; } }

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveInMessage")]
        private static extern int QuerySize(IntPtr device, uint message, out uint size, IntPtr unused);

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveInMessage")]
        private static extern int QueryId(IntPtr device, uint message, IntPtr text, UIntPtr size);

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutMessage")]
        private static extern int QueryOutputSize(IntPtr device, uint message, out uint size, IntPtr unused);

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutMessage")]
        private static extern int QueryOutputId(IntPtr device, uint message, IntPtr text, UIntPtr size);

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            var endpoint = AudioDiagnostics.Endpoint(device);
            endpoint["nativeClientFormat"] = capture.WaveFormat.ToString();
            endpoint["rtcFormat"] = converter.WaveFormat.ToString();
            endpoint["conversion"] = "software";
            endpoint["shared"] = capture.ShareMode == AudioClientShareMode.Shared;
            AudioDiagnostics.Write("wasapi-before-start", endpoint);
            // The clock is restarted just before capture starts, so the gap and elapsed figures
            // cover this recording session.
            clock.Restart(); capture.StartRecording();
        }
        public void StopRecording() { capture.StopRecording(); }

        public void Dispose()
        {
            // Repeated calls return at once. The finally block writes the statistics and frees the
            // device even if disposing the capture throws.
            if (disposed) return;
            disposed = true;
            try { capture.Dispose(); }
            finally
            {
                var status = AudioDiagnostics.Endpoint(device);
                status["callbacks"] = callbackCount; status["capturedBytes"] = capturedBytes;
                status["maxCallbackGapMs"] = maxCallbackGap; status["elapsedMs"] = clock.Elapsed.TotalMilliseconds;
                AudioDiagnostics.Write("wasapi-disposed", status);
                device.Dispose();
            }
        }
    }
}
