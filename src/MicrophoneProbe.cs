/*
 * Captures a microphone and reports its RMS level, or error messages, through events. When either
 * flag is set, each block first goes through NativeAudioProcessing; with suppression, a loopback
 * EchoReference of the chosen speaker feeds it a reverse stream. Start rebuilds the whole chain on
 * any settings change. A shared lock stops capture callbacks from using the processor or reference
 * while Dispose tears them down.
 */
namespace Cyvitec.Wpf {
    using System; using System.Linq; using LiveKit.Rtc; using NAudio.CoreAudioApi; using NAudio.Wave;
    sealed class MicrophoneProbe : IDisposable {
        internal event Action<double> Level; internal event Action<string> Error; IWaveIn input; NativeAudioProcessing processing; EchoReference reference; bool noise, gain; int output; readonly object gate=new object();
        internal int Device { get; private set; } = int.MinValue;
        internal void Start(int device,bool suppress,bool automatic,int speaker){
            // A restart is skipped only when capture is running with the same device, flags and
            // speaker.
            if(input!=null && Device==device && noise==suppress && gain==automatic && output==speaker) return;
            Dispose(); Device=device; noise=suppress; gain=automatic; output=speaker;
            try{
                // The echo reference is created only with suppression. If it fails, TryCreate
                // reports the message and returns null, and processing runs without reverse input.
                reference=suppress?EchoReference.TryCreate(speaker,message=>{ Error?.Invoke(message); }):null;
                processing=(suppress||automatic)?new NativeAudioProcessing(suppress,automatic,reference!=null):null;
                var capture=new SharedAudioCapture(device,1); input=capture;
                // Callbacks from a capture that has since been replaced or disposed are dropped.
                // The check runs under the same lock that Dispose takes.
                capture.DataAvailable += (s,e)=>{ try{ double sum=0; int count=0; lock(gate){ if(!ReferenceEquals(input,capture)) return;
                    // Each buffer is read as 16-bit mono and trimmed to a whole multiple of 480
                    // frames. For example, 1000 bytes gives 500 frames, of which 480 are kept.
                    int frames=e.BytesRecorded/2; frames-=frames%480; if(frames==0) return;
                    var samples=new short[frames]; Buffer.BlockCopy(e.Buffer,0,samples,0,frames*2);
                    if(processing!=null){ if(reference!=null) processing.ProcessReverse(reference.Read(frames,1),1); processing.Process(samples,1); }
                    foreach(var v in samples) sum+=(double)v*v; count=samples.Length; }
                 // The level is the RMS scaled so that full scale (32768) maps to 100; an RMS of
                 // 3276.8 reports 10.
                 if(ReferenceEquals(input,capture)) Level?.Invoke(count==0?0:Math.Min(100,Math.Sqrt(sum/count)/327.68)); }catch(Exception ex){ if(ReferenceEquals(input,capture)) Error?.Invoke("Mikrofon VOX: "+ex.Message); } };
                capture.StartRecording();
            }catch{ Dispose(); throw; }
        }
        public void Dispose(){
            var current=input; input=null; Device=int.MinValue;
            try{ current?.StopRecording(); }
            finally{ current?.Dispose(); lock(gate){ processing?.Dispose(); processing=null; reference?.Dispose(); reference=null; } }
        }
    }
    sealed class EchoReference : IDisposable {
        sealed class Loopback : WasapiCapture { internal Loopback(MMDevice device):base(device,false,20){ WaveFormat=WaveFormat.CreateIeeeFloatWaveFormat(48000,2); } protected override AudioClientStreamFlags GetAudioClientStreamFlags(){ return AudioClientStreamFlags.Loopback|base.GetAudioClientStreamFlags(); } }
        Loopback capture; MMDevice device; BufferedWaveProvider buffer; readonly object gate=new object(); bool disposed;
        internal static EchoReference TryCreate(int output,Action<string> status){
            var reference=new EchoReference();
            try{ reference.Start(output); return reference; }
            catch(Exception ex){ reference.Dispose(); status?.Invoke("Referensi AEC: "+ex.Message); return null; }
        }
        void Start(int output){
            using(var enumerator=new MMDeviceEnumerator()){
                // A negative index means the default multimedia render device. Otherwise the
                // WaveOut product name is matched as a prefix of an active endpoint's friendly
                // name.
                if(output<0) device=enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia);
                else { var name=WaveOut.GetCapabilities(output).ProductName; device=enumerator.EnumerateAudioEndPoints(DataFlow.Render,DeviceState.Active).FirstOrDefault(d=>d.FriendlyName.StartsWith(name,StringComparison.OrdinalIgnoreCase)); }
                if(device==null) throw new InvalidOperationException("Perangkat speaker belum dapat dipetakan ke WASAPI.");
            }
            capture=new Loopback(device);
            buffer=new BufferedWaveProvider(capture.WaveFormat){ BufferDuration=TimeSpan.FromMilliseconds(160), DiscardOnBufferOverflow=true, ReadFully=true };
            // When more than 60 ms is queued (23040 bytes at 48 kHz stereo float), the backlog is
            // dropped so the reference stays close to current output.
            capture.DataAvailable += (s,e)=>{ lock(gate){ if(disposed) return; if(buffer.BufferedBytes>buffer.WaveFormat.AverageBytesPerSecond*.06) buffer.ClearBuffer(); buffer.AddSamples(e.Buffer,0,e.BytesRecorded); } };
            capture.StartRecording();
        }
        internal short[] Read(int frames,int channels){
            var bytes=new byte[checked(frames*8)];
            // Each stereo float frame is eight bytes. After disposal the array stays zeroed, so
            // silence is returned; ReadFully also pads short reads with zeros.
            lock(gate) if(!disposed) buffer.Read(bytes,0,bytes.Length);
            var output=new short[checked(frames*channels)]; for(var frame=0;frame<frames;frame++){ double left=BitConverter.ToSingle(bytes,frame*8),right=BitConverter.ToSingle(bytes,frame*8+4); if(double.IsNaN(left)||double.IsInfinity(left))left=0; if(double.IsNaN(right)||double.IsInfinity(right))right=0; if(channels==1) output[frame]=Convert(left/2+right/2); else { output[frame*2]=Convert(left); output[frame*2+1]=Convert(right); } }
            return output;
        }
        /// <summary>
        /// Clamps to the short range, so 1.5 becomes 32767 instead of wrapping.
        /// </summary>
        static short Convert(double value){ return (short)Math.Max(short.MinValue,Math.Min(short.MaxValue,value*short.MaxValue)); }
        public void Dispose(){
            lock(gate){ disposed=true; buffer?.ClearBuffer(); }
            var current=capture; capture=null; current?.StopRecording(); current?.Dispose(); device?.Dispose(); device=null;
        }
    }
}
