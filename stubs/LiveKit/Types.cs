// Stand-in for the LiveKit .NET client: declarations only so far (being filled in).
namespace LiveKit.Proto { public enum TrackSource { SourceUnknown, SourceMicrophone } public enum TrackKind { KindUnknown, KindAudio } public enum ConnectionState { ConnDisconnected, ConnConnected } public class FfiRequest { } }
namespace LiveKit.Rtc.Internal { public class FfiClient { } }
namespace LiveKit.Rtc
{
    public class Room { } public class RoomOptions { } public class LocalParticipant { } public class RemoteParticipant { }
    public class RemoteTrack { } public class RemoteTrackPublication { } public class AudioSource { } public class LocalAudioTrack { }
    public class AudioStream { } public class AudioFrame { } public class AudioFrameEvent { } public class TrackPublishOptions { }
    public class AudioEncodingOptions { } public class RtcStats { } public class TrackSubscribedEventArgs { }
    public class NativeAudioProcessing { }
}
