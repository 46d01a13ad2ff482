// Stands in for the LiveKit .NET client: the protocol enums and the FFI request seen by the test hook.
using System;

namespace LiveKit.Proto
{
    public enum TrackSource { SourceUnknown, SourceMicrophone }
    public enum TrackKind { KindUnknown, KindAudio }
    public enum ConnectionState { ConnDisconnected, ConnConnected }
    public enum DisconnectReason { UnknownReason, ClientInitiated, DuplicateIdentity }

    /// <summary>A request to the native side; only audio capture is modelled.</summary>
    public sealed class FfiRequest
    {
        public enum RtcFlowOneofCase { None, CaptureAudioFrame }
        public CaptureAudioFrameRequest CaptureAudioFrame { get; init; }
        public RtcFlowOneofCase RtcFlowCase =>
            CaptureAudioFrame != null ? RtcFlowOneofCase.CaptureAudioFrame : RtcFlowOneofCase.None;
    }

    public sealed class CaptureAudioFrameRequest
    {
        public AudioFrameBufferInfo Buffer { get; init; }
    }

    /// <summary>The captured samples as the native side reads them: a pinned address and the layout.</summary>
    public sealed class AudioFrameBufferInfo
    {
        public long DataPtr { get; init; }
        public int SampleRate { get; init; }
        public int NumChannels { get; init; }
        public int SamplesPerChannel { get; init; }
    }
}

namespace LiveKit.Rtc.Internal
{
    using LiveKit.Proto;

    public static class FfiClient
    {
        /// <summary>Sees every request before the native side reads its buffer (set by self-checks through reflection).</summary>
        internal static Action<FfiRequest> BeforeNativeRequestForTests { get; set; }
    }
}
