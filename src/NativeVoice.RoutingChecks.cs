/*
 * Runs two live audio test routines on NativeVoice against LiveKit rooms. CheckAudioRouting logs
 * in to a test server, joins three sender rooms, and publishes tone tracks. It then connects the
 * voice under test and walks a fixed sequence of routing cases, adding each passed case name to a
 * JArray and writing it as a JSON report. Each case depends on the room, mute and permission state
 * the previous one left. Its local helpers share the captured api, voice, levels and cases.
 * CaptureLiveAudio reads a grant file, records every unmuted target's audio into WAV files for 25
 * seconds, and writes a JSON summary.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LiveKit.Proto;
using LiveKit.Rtc;
using NAudio.Wave;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Cyvitec.Wpf;
public sealed partial class NativeVoice : IDisposable {
    /// <summary>
    /// Any failed check throws and ends the run; the finally block tears down the voice, rooms,
    /// tracks and sources whether or not every case passed.
    /// </summary>
    static async Task CheckAudioRouting(string server) {
        using var api = new PlatformApi();
        using var voice = new NativeVoice();
        await api.Login(server, "comparison", "local-test-only", false);
        // Decoded audio is still reported through DecodedLevel with playback off, which is why the
        // report can claim speakerPlaybackDisabled.
        voice.receiveWithoutPlayback=true;
        voice.OutputMuted=true;
        var publicRoom = new Room();
        var privateRoom = new Room();
        var secondRoom = new Room();
        AudioSource? publicSource = null;
        AudioSource? privateSource = null;
        AudioSource? secondSource = null;
        LocalAudioTrack? publicTrack = null;
        LocalAudioTrack? privateTrack = null;
        LocalAudioTrack? secondTrack = null;
        ConcurrentQueue<string> diagnostics = new();
        voice.Status += diagnostics.Enqueue;
        ConcurrentDictionary<string, long> levels = new();
        string? speaker = null;
        // levels counts frames per identity, not energy: each frame whose decoded level exceeds
        // 0.001 adds one, so three loud frames give a count of 3.
        voice.DecodedLevel+= (identity,level) => {
            if (level>0.001)levels.AddOrUpdate(identity,1,(_,value)=>value+1);
        };
        // speaker is written from this handler and read through Volatile.Read in most of the waits
        // below.
        voice.Speaker+=(_,value)=>speaker=value;
        var cases = new JArray();
        try {
            // public-sender and public-second share the public room, private-sender is alone in
            // the private room, and all three carry channel "test".
            await Join(publicRoom, "wpf-audio-public", "public-sender", "test");
            await Join(secondRoom, "wpf-audio-public", "public-second", "test");
            await Join(privateRoom, "wpf-audio-private", "private-sender", "test");
            publicSource = new AudioSource(48000, 2, 100);
            privateSource = new AudioSource(48000, 2, 100);
            secondSource = new AudioSource(48000, 2, 100);
            publicTrack = publicSource.CreateTrack("public-tone");
            privateTrack = privateSource.CreateTrack("private-tone");
            secondTrack = secondSource.CreateTrack("second-tone");
            await Publish(publicRoom, publicTrack);
            await Publish(privateRoom, privateTrack);
            await Publish(secondRoom, secondTrack);
            // The voice joins only after all three tracks are published, and only the public track
            // is unmuted, so the private sender stays silent until later.
            await Connect("wpf-audio-public");
            publicTrack.Unmute();
            await Tone(publicSource, 440);
            await WaitUntil(() => levels.ContainsKey("public-sender"), "public audio missing");
            Pass("public receives public");
            // The room and receiver instances are captured so later checks can prove by reference
            // that device and processing changes did not rebuild them.
            var retainedRoom=voice.room;
            var retainedReceivers=voice.receivers.ToArray();
            var beforeSwitch=Frames("public-sender");
            // The second argument becomes OutputDevice and the two true/false flags map to
            // NoiseSuppression and AutomaticGain, as the checks below show; the switch passes only
            // if frames kept growing and each retained receiver is still the same object.
            await voice.ConfigureAudio(-1,0,false,false,false);
            await Tone(publicSource,440);
            if(!voice.Connected||voice.room!=retainedRoom||voice.OutputDevice!=0||Frames("public-sender")<=beforeSwitch||retainedReceivers.Any(pair=>!voice.receivers.TryGetValue(pair.Key,out var current)||!ReferenceEquals(current,pair.Value)))
                throw new InvalidOperationException("Output switch replaced RTC session/receivers.");
            Pass("output device switch retains RTC and RX streams");
            await voice.ConfigureAudio(-1,0,true,true,false);
            await Tone(publicSource,440);
            if(voice.room!=retainedRoom||!voice.NoiseSuppression||!voice.AutomaticGain)
                throw new InvalidOperationException("Processing switch rejoined RTC.");
            Pass("processing change retains RTC");
            // The true pass gives int.MaxValue as microphone and the false pass gives -2 as
            // speaker; each call must throw InvalidOperationException and leave room, connection,
            // reception and OutputDevice 0 untouched.
            foreach(var microphone in new[]{true,false}) {
                var rejected=false;
                try{await voice.ConfigureAudio(microphone?int.MaxValue:-1,microphone?0:-2,true,true,false);}
                catch(InvalidOperationException){rejected=true;}
                var previousFrames=Frames("public-sender");
                await Tone(publicSource,440);
                if(!rejected||voice.room!=retainedRoom||!voice.Connected||Frames("public-sender")<=previousFrames||voice.OutputDevice!=0)
                    throw new InvalidOperationException("Invalid audio device changed active session.");
                cases.Add(microphone?"invalid microphone retains session and RX":"invalid speaker retains session and RX");
            }
            // Passing -1 for both devices returns to defaults, and OutputDevice must then read -1
            // with both processing flags off.
            await voice.ConfigureAudio(-1,-1,false,false,false);
            await Tone(publicSource,440);
            if(voice.OutputDevice!=-1||voice.NoiseSuppression||voice.AutomaticGain||voice.room!=retainedRoom)
                throw new InvalidOperationException("Audio default restore failed.");
            Pass("restore default devices without RTC rejoin");
            privateTrack.Unmute();
            await Tone(privateSource, 660);
            // The voice sits in the public room, so the private sender's frame count must still be
            // zero.
            if (Frames("private-sender") != 0) throw new InvalidOperationException("Private audio leaked to public.");
            Pass("public rejects private room audio");
            await WaitUntil(() => Volatile.Read(ref speaker) == "public-sender", "unmuted public speaker missing");
            // The public track stays unmuted but gets no new tone for 1.1 s, and the speaker must
            // not be dropped in that gap.
            await Task.Delay(1100);
            if (Volatile.Read(ref speaker) != "public-sender") throw new InvalidOperationException("Unmuted silent PTT lost stage speaker.");
            Pass("silent unmuted PTT retains speaker");
            secondTrack.Unmute();
            await Tone(secondSource,880);
            await WaitUntil(() => Frames("public-second") > 0, "second public sender missing");
            // A second talker becoming audible must not take the speaker away from the first.
            if (Volatile.Read(ref speaker) != "public-sender") throw new InvalidOperationException("Second talker replaced retained first speaker.");
            Pass("multiple talkers retain first speaker");
            // Muting the first talker must hand the speaker to the second, and unmuting it
            // afterwards must not take it back.
            publicTrack.Mute();
            await WaitUntil(() => Volatile.Read(ref speaker) == "public-second", "mute did not select second speaker");
            Pass("mute selects next speaker");
            publicTrack.Unmute();
            await Tone(publicSource,440);
            if (Volatile.Read(ref speaker) != "public-second") throw new InvalidOperationException("Resumed first speaker displaced retained second.");
            Pass("resumed talker does not displace speaker");
            // The 350 ms pause lets the reception revoke take effect before the baseline is taken,
            // so both tones must leave the summed count unchanged.
            voice.ApplyPermissions(true,false);
            await Task.Delay(350);
            var before = Frames("public-sender") + Frames("public-second");
            await Tone(publicSource,440);
            await Tone(secondSource,880);
            if (Frames("public-sender") + Frames("public-second") != before) throw new InvalidOperationException("Revoked RX still delivered audio.");
            Pass("RX revoke stops sample delivery");
            voice.ApplyPermissions(true,true);
            await Tone(publicSource,440);
            await WaitUntil(() => Frames("public-sender") + Frames("public-second") > before, "RX restore did not resume");
            Pass("RX restore resumes sample delivery");
            // The same voice moves to the private room, so tones from both public senders must now
            // add no frames.
            await Connect("wpf-audio-private");
            before = Frames("public-sender") + Frames("public-second");
            await Tone(publicSource,440);
            await Tone(secondSource,880);
            if (Frames("public-sender") + Frames("public-second") != before) throw new InvalidOperationException("Public audio leaked to private.");
            Pass("private rejects public room audio");
            await Tone(privateSource, 660);
            await WaitUntil(() => Frames("private-sender") > 0, "private audio missing");
            Pass("private receives private");
            privateTrack.Mute();
            await WaitUntil(() => speaker == null, "all muted did not clear speaker");
            Pass("all muted clears native speaker");
            // Both public senders leave and rejoin one shared room with new tracks on the same
            // sources; public-sender keeps channel "test" like the voice, while public-second gets
            // "other".
            await publicRoom.DisconnectAsync();
            await secondRoom.DisconnectAsync();
            publicTrack.Dispose();
            secondTrack.Dispose();
            publicTrack = publicSource.CreateTrack("shared-same");
            secondTrack = secondSource.CreateTrack("shared-other");
            await Join(publicRoom, "wpf-audio-shared", "public-sender", "test");
            await Join(secondRoom, "wpf-audio-shared", "public-second", "other");
            await Publish(publicRoom, publicTrack);
            await Publish(secondRoom, secondTrack);
            await Connect("wpf-audio-shared");
            publicTrack.Unmute();
            secondTrack.Unmute();
            before = Frames("public-sender");
            var other = Frames("public-second");
            await Tone(publicSource, 440);
            await Tone(secondSource, 880);
            await WaitUntil(() => Frames("public-sender") > before, "same CH shared audio missing");
            // Both senders share the transport, so public-second is held back only by its channel
            // metadata.
            if (Frames("public-second") != other) throw new InvalidOperationException("Other CH shared audio passed metadata gate.");
            Pass("shared transport filters other channel");
            var invalidations=0;
            voice.RosterInvalidated+=_=>invalidations++;
            var sharedConnection=voice.room;
            // The test endpoint moves public-sender to channel "other"; its receiver must go and
            // the roster be invalidated while the room object and connection stay the same.
            await api.Call("/v1/test/audio-metadata","POST",new{identity="public-sender",channel="other"});
            await WaitUntil(()=>invalidations>0&&!voice.receivers.ContainsKey("public-sender"),"metadata move did not invalidate roster/eligibility");
            await Task.Delay(300);
            before=Frames("public-sender");
            await Tone(publicSource,440);
            if(Frames("public-sender")!=before||voice.room!=sharedConnection||!voice.Connected)
                throw new InvalidOperationException("Shared CH move leaked audio or rejoined transport.");
            Pass("shared metadata move stops audio and invalidates roster without disconnect");
            // Moving back to "test" must restore publication eligibility and audio, and
            // ParticipantJoined must then report 123456789.
            await api.Call("/v1/test/audio-metadata","POST",new{identity="public-sender",channel="test"});
            await WaitUntil(()=>voice.PublicationEligible,"metadata return did not restore publication");
            await Tone(publicSource,440);
            await WaitUntil(()=>Frames("public-sender")>before,"returned shared CH audio missing");
            if((long?)voice.ParticipantJoined("public-sender")!=123456789)
                throw new InvalidOperationException("Metadata arrival time missing.");
            Pass("shared metadata return restores audio and arrival time without RTC rejoin");
            // With no backend occupants, public-sender must still appear through the RTC snapshot,
            // while public-second must be left out because its channel differs.
            var roster=MainWindow.MergeRealtimeRoster(new JObject{["slug"]="test",["occupants"]=new JArray()},voice.Grant,voice.RosterSnapshot(),"self");
            if(!roster.OfType<JObject>().Any(p=>(string)p["id"]=="public-sender")||roster.OfType<JObject>().Any(p=>(string)p["id"]=="public-second"))
                throw new Exception("RTC roster fallback missing or cross-CH leak");
            Pass("connected RTC peer stays visible without backend presence, other CH excluded");
            // A second microphone publication from the same identity must settle at one subscribed
            // track, and the surviving receiver must have a stream.
            using(var replacementSource=new AudioSource(48000,2,100))
            using(var replacement=replacementSource.CreateTrack("replacement-microphone")){
                await Publish(publicRoom,replacement);
                replacement.Unmute();
                await Tone(replacementSource,990);
                await WaitUntil(()=>voice.SubscribedTrackCount("public-sender")==1,"duplicate receiver survived track replacement");
                if(voice.receivers.Values.Single(r=>r.Identity=="public-sender").Stream==null)
                    throw new Exception("Replacement receiver has no stream");
                Pass("two microphone publications produce one RX stream per identity and source");
                // The replacement is found by track reference among the local publications and
                // unpublished by its sid before the using block disposes it.
                var sid=publicRoom.LocalParticipant.TrackPublications.Values.Single(p=>p.Track==replacement).Sid;
                await publicRoom.LocalParticipant.UnpublishTrackAsync(sid);
            }
            // After the unpublish, SyncSubscriptions and a fresh tone must leave the original
            // microphone as the single subscribed track.
            voice.SyncSubscriptions();
            await Tone(publicSource,440);
            await WaitUntil(()=>voice.SubscribedTrackCount("public-sender")==1,"remaining original microphone did not recover");
            Pass("remaining microphone recovers after replacement unpublishes");
            var departure=false;
            // The flag is set only when ParticipantPresence reports public-sender as disconnected.
            voice.ParticipantPresence+=(identity,connected)=>{if(identity=="public-sender"&&!connected)departure=true;};
            await publicRoom.DisconnectAsync();
            await WaitUntil(()=>departure,"native participant departure event missing");
            Pass("native participant departure reaches roster presence handler");
            await voice.Disconnect();
            // Disconnect must leave the voice disconnected with no receivers left.
            if (voice.Connected || voice.receivers.Count != 0) throw new InvalidOperationException("Routing disconnect retained receivers.");
            Pass("disconnect cleans all receivers");
            // The report goes to the working directory; caseCount equals the number of passed case
            // names, and receivedEnergyFrames holds the per-identity frame counts.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "audio-routing-validation.json"), new JObject {
                ["caseCount"] = cases.Count,["cases"] = cases,["receivedEnergyFrames"]=JObject.FromObject(levels),
                ["realLiveKitAudio"]=true,["speakerPlaybackDisabled"]=true,["productionMutations"]=false
            }.ToString());
        } finally {
            // On the success path this repeats the disconnects already made; the null-conditional
            // disposes cover tracks and sources never created when setup fails early.
            await voice.Disconnect();
            await publicRoom.DisconnectAsync(); await privateRoom.DisconnectAsync(); await secondRoom.DisconnectAsync();
            publicTrack?.Dispose(); privateTrack?.Dispose(); secondTrack?.Dispose();
            publicSource?.Dispose(); privateSource?.Dispose(); secondSource?.Dispose();
            publicRoom.Dispose(); privateRoom.Dispose(); secondRoom.Dispose();
        }
        // A test sender joins a room through the test server's grant, its metadata naming channel.
        async Task Join(Room target, string name, string identity, string channel) {
            // The grant supplies url and token; AutoSubscribe is off so the test senders never
            // subscribe to each other.
            var grant = await api.Call("/v1/test/audio-grant?room=" + name + "&identity=" + identity + "&channel=" + channel);
            await target.ConnectAsync((string)grant["url"]!, (string)grant["token"]!, new RoomOptions { AutoSubscribe = false });
        }
        // The voice under test receives in the room as a member of channel "test".
        async Task Connect(string name) => await voice.Connect(await api.Call("/v1/test/audio-grant?room=" + name + "&identity=audio-receiver&channel=test"), "test");
        // An identity that never exceeded the level threshold counts as 0 frames.
        long Frames(string identity) => levels.TryGetValue(identity, out var count) ? count : 0;
        void Pass(string name) => cases.Add(name);
    }
    /// <summary>
    /// Throws when fewer than two non-silent captures are made, after the summary is already
    /// written.
    /// </summary>
    static async Task CaptureLiveAudio(string grantFile) {
        await Task.Run(async () => {
            var grant=JObject.Parse(File.ReadAllText(grantFile));
            // A participant is targeted only when at least one of its tracks has muted explicitly
            // false; a duplicate identity makes ToDictionary throw.
            var targets=((JArray)grant["targets"]!).OfType<JObject>()
                .Where(p=>p["tracks"]!.Any(t=>(bool?)t["muted"]==false))
                .ToDictionary(p=>(string)p["identity"]!);
            using var live=new Room();
            using var stop=new CancellationTokenSource();
            var streams=new ConcurrentBag<AudioStream>();
            try{
                var readers=new ConcurrentBag<Task>();
                var captures=new ConcurrentDictionary<string,JObject>();
                // The handler is attached before ConnectAsync so subscriptions set up right after
                // connecting are caught.
                live.TrackSubscribed+=(_,e)=>{
                    if(e.Track.Kind!=TrackKind.KindAudio||!targets.TryGetValue(e.Participant.Identity,out var target))return;
                    var stream=ReceiveStream(e.Track,2);
                    streams.Add(stream);
                    var report=new JObject{["name"]=e.Participant.Name,["identity"]=e.Participant.Identity,["channel"]=target["channel"],
                        ["trackSid"]=e.Publication.Sid,["frames"]=0,["peak"]=0,["startedUtc"]=DateTime.UtcNow.ToString("o")};
                    // A later audio track from the same identity replaces that identity's report
                    // in captures.
                    captures[e.Participant.Identity]=report;
                    readers.Add(Task.Run(async()=>{
                        // Files are named by channel and identity, so two targets in the same channel
                        // write separate files.
                        using var writer=new WaveFileWriter("native-"+(string)target["channel"]!+"-"+e.Participant.Identity+".wav",
                            new WaveFormat(48000,16,2));
                        // The loop ends quietly when stop is cancelled.
                        try{await foreach(var frame in stream.WithCancellation(stop.Token)){
                            // Samples are 16-bit, so each takes two bytes: 960 samples become 1920
                            // bytes written to the WAV file.
                            var samples=frame.Frame.Data.ToArray();var bytes=new byte[samples.Length*2];Buffer.BlockCopy(samples,0,bytes,0,bytes.Length);
                            writer.Write(bytes,0,bytes.Length);report["frames"]=(int)report["frames"]!+1;
                            // Peak is the largest absolute sample over 32768, so a sample of
                            // -16384 gives 0.5.
                            report["peak"]=Math.Max((double)report["peak"]!,samples.Max(v=>Math.Abs((double)v))/32768);
                        }}catch(OperationCanceledException){}
                    }));
                };
                await live.ConnectAsync((string)grant["url"]!,(string)grant["token"]!,new RoomOptions{AutoSubscribe=false});
                // Only participants present at connect time get their publications subscribed
                // here; those arriving later are not subscribed by this loop.
                foreach(var participant in live.RemoteParticipants.Values)
                    foreach(var publication in participant.TrackPublications.Values)
                        if(targets.ContainsKey(participant.Identity)&&publication is RemoteTrackPublication remote)
                            remote.SetSubscribed(true);
                await Task.Delay(25000);
                // Stats are read before cancelling; streams are then disposed and the readers
                // awaited so every WAV writer is closed before the summary is written.
                var stats=await live.GetRtcStatsAsync();stop.Cancel();foreach(var stream in streams)stream.Dispose();await Task.WhenAll(readers);
                var summary=new JObject{["captures"]=new JArray(captures.Values),["rtcStats"]=JObject.FromObject(stats)};
                File.WriteAllText("native-live-comparison.json",summary.ToString());
                // The run needs at least two captured identities, each with a nonzero peak.
                if(captures.Count<2||captures.Values.Any(p=>(double)p["peak"]! == 0))throw new Exception("Live capture did not receive two non-silent TX streams");
            }finally { stop.Cancel(); foreach(var stream in streams)stream.Dispose(); await live.DisconnectAsync(); }
        });
    }
}
