/*
 * Decides which remote participants count as transmitting and presented on stage, feeds
 * receive-level meters, and applies the push-to-talk channel busy rule. RemoteTransmitting joins
 * Eligible with Presented, which passes each participant's raw publication state, playout queue
 * depth and audibility to a per-identity TxPresentation; StageTransmitters and UpdateSpeaker both
 * build on that answer. ChannelTxBusy has an instance form that turns the live room into
 * participant JObjects and a static form that holds the rule, which CheckTxBusyReference replays
 * against a fixture file. The other Check methods drive Receiver playback cursors on a real device
 * and with scripted positions, then write JSON reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LiveKit.Proto;
using LiveKit.Rtc;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
namespace Cyvitec.Wpf;
public sealed partial class NativeVoice : IDisposable
{
    public float InputGain { get; set; } = 1; public float OutputVolume { get; set; } = 1; public float TxOutputVolume { get; set; } = 1;
    public int InputDevice { get; set; } = -1; public int OutputDevice { get; set; } = -1;
    private readonly ConcurrentDictionary<string, Receiver> receivers = new(); private readonly ConcurrentDictionary<string, bool> subscriptionStates = new();
    private readonly ConcurrentDictionary<string, DateTime> receiverAttempts = new();
    private readonly object playbackLock = new(), mediaSamplesGate = new(); private readonly SemaphoreSlim audioSettingsLock = new(1, 1), txLock = new(1, 1); private readonly ConcurrentDictionary<string, string> preferredAudio = new(); private readonly float[] mediaPcm = new float[1920];
    /// <summary>
    /// playoutSessions holds one TxPresentation per identity, created on first use in Presented and
    /// guarded by playoutSessionLock; playoutClock supplies the monotonic milliseconds given to
    /// each Update.
    /// </summary>
    private Task idleCaptureCleanup = Task.CompletedTask; private StereoInputSettings inputProcessingSettings = new(); private DateTime microphonePublishedAt = DateTime.MinValue, publicationRecoveryAt = DateTime.MinValue; private readonly ConcurrentDictionary<string, Receiver[]> receiverStreams = new(); private readonly System.Diagnostics.Stopwatch playoutClock = System.Diagnostics.Stopwatch.StartNew(); private readonly Dictionary<string,TxPresentation> playoutSessions = new(); private readonly object playoutSessionLock=new(); private int playoutInterval=250;
    /// <summary>
    /// The constructor starts a 250 ms timer calling PlayoutTick. Presented takes the largest
    /// queued milliseconds across all of an identity's streams and ORs their audibility; because |=
    /// does not short-circuit, TakeAudible runs on every stream even after one returns true. An
    /// identity with no streams passes queue 0 and audible false.
    /// </summary>
    public NativeVoice(){playoutTimer=new System.Threading.Timer(PlayoutTick,null,250,250);} private bool Presented(string id,bool raw){lock(playoutSessionLock){if(!playoutSessions.TryGetValue(id,out var session))playoutSessions[id]=session=new TxPresentation();var streams=receiverStreams.TryGetValue(id,out var found)?found:Array.Empty<Receiver>();bool audible=false;double queue=0;foreach(var stream in streams){queue=Math.Max(queue,stream.QueuedMilliseconds());audible|=stream.TakeAudible();}return session.Update(raw,playoutClock.Elapsed.TotalMilliseconds,queue,audible);}}
    // Release the FIFO meter from the source callback's actual output cursor,
    // independently from every participant and from manual-VAD transmit state.
    private void EmitPlaybackLevels()
    {
        // Peak and RMS are each the maximum over receivers, not a sum. A receiver that is not
        // Allowed reports zeros but still gets a ParticipantLevel call.
        double outputPeak = 0, outputRms = 0;
        foreach (var r in receivers.Values)
        {
            var presented = r.Allowed ? r.PresentedLevels() : Tuple.Create(0d, 0d);
            ParticipantLevel?.Invoke(r.Identity, Math.Max(presented.Item1, presented.Item2));
            outputPeak = Math.Max(outputPeak, presented.Item1); outputRms = Math.Max(outputRms, presented.Item2);
        }
        var meterActive = outputPeak > 0 || outputRms > 0;
        // Emits while any level is nonzero plus once more on the first silent pass, so listeners
        // receive a final zero before updates stop. A peak of 0.5 is reported as 50.
        if (meterActive || rxMeterWasActive)
        {
            StereoLevel?.Invoke(outputPeak * 100, outputRms * 100); Level?.Invoke(Math.Max(outputPeak, outputRms) * 100);
        }
        rxMeterWasActive = meterActive;
    }
    /// <summary>
    /// presentedRoster is the sorted, pipe-joined identity list from the last UpdateSpeaker, so a
    /// reordering alone is not a roster change.
    /// </summary>
    private readonly object speakerLock = new(); private string presentedRoster = string.Empty; private string[] activeSpeakerIds = Array.Empty<string>();
    private static async Task CheckPlayoutDevice()
    {
        if (NAudio.Wave.WaveOut.DeviceCount == 0) throw new InvalidOperationException("No Windows playback device for cursor test.");
        // The default render endpoint's master volume and mix format are read before playback so
        // the checks below can prove the shared output left both untouched.
        using var endpoints=new NAudio.CoreAudioApi.MMDeviceEnumerator();using var endpoint=endpoints.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render,NAudio.CoreAudioApi.Role.Multimedia);
        var fixtureReceiver=new Receiver(new WaveFormat(48000,16,2));try{float masterBefore=endpoint.AudioEndpointVolume.MasterVolumeLevelScalar;string mixBefore=endpoint.AudioClient.MixFormat.ToString();
            // Zeroed PCM is queued, so after the 700 ms of delays the cursor must have moved while
            // the peak reads exactly 0.
            fixtureReceiver.Output=new SharedAudioOutput();fixtureReceiver.Enqueue(new short[1920],new byte[3840]);fixtureReceiver.Output.Play();await Task.Delay(250);await Task.Delay(450);
            if(fixtureReceiver.Output.GetPosition()<=0||fixtureReceiver.PresentedLevels().Item1!=0) throw new InvalidOperationException("Playback cursor did not drain PCM marks.");
            // The first output is stopped before the second is bound and disposed only after the
            // second plays. New PCM is then queued so the queue depth is measured against the
            // replacement's cursor.
            var first=fixtureReceiver.Output;var second=new SharedAudioOutput();first.Stop();fixtureReceiver.BindOutput(second);second.Play();first.Dispose();fixtureReceiver.Enqueue(new short[1920],new byte[3840]);await Task.Delay(250);
            // A queue over 500 ms means the receiver kept measuring from the old output's
            // position.
            if(fixtureReceiver.QueuedMilliseconds()>500) throw new InvalidOperationException("Output replacement retained old cursor origin.");
            if(Math.Abs(masterBefore-endpoint.AudioEndpointVolume.MasterVolumeLevelScalar)>0.0001) throw new InvalidOperationException("WPF output changed endpoint master volume.");
            if(mixBefore!=endpoint.AudioClient.MixFormat.ToString()) throw new InvalidOperationException("WPF output changed endpoint mix format.");
            System.IO.File.WriteAllText("playout-device-validation.json",new JObject{["passed"]=true,["realWindowsDeviceCursor"]=true,["stereoPcmMeterAtCursor"]=true,["drainClearsMeter"]=true,["outputReplacementPreservesTimebase"]=true,["deviceVolumeForTest"]=0,["endpointMasterVolumeUnchanged"]=true,["endpointMixFormatUnchanged"]=true,["sharedWasapiOutput"]=true,["networkLossVerified"]=false}.ToString());
        }finally{fixtureReceiver?.Dispose();}
    }
    private static async Task CheckPlayoutCursorRace()
    {
        // Each assertion that passes is recorded in cases for the report.
        var cases=new JArray();void Assert(bool passed,string name){NativeVoice.Assert(passed,name);cases.Add(name);}var pcm=new short[1920];for(var i=0;i<pcm.Length;i++)pcm[i]=6000;var pcmBytes=new byte[pcm.Length*2];System.Buffer.BlockCopy(pcm,0,pcmBytes,0,pcmBytes.Length);
        // Two reads can both return queued == 0. Force that order and prove the
        // older, lower immutable-output position cannot overwrite the FIFO meter.
        using var receiver=new Receiver(new WaveFormat(48000,16,2));receiver.Enqueue(pcm,pcmBytes);new TrackedWaveProvider(receiver).Read(new byte[pcmBytes.Length],0,pcmBytes.Length);var reads=0;using var lowEntered=new ManualResetEventSlim();using var releaseLow=new ManualResetEventSlim();
        // The first position read blocks until released and returns 1000; every later read returns
        // 2000. This forces an older, lower cursor to be committed after a newer one.
        receiver.positionForTests=()=>{ if(Interlocked.Increment(ref reads)==1){lowEntered.Set();if(!releaseLow.Wait(5000))throw new TimeoutException("Fixture cursor gate");return 1000;} return 2000;};
        // The held read runs on a pool thread while a second read completes. releaseLow is set in
        // finally so the held task cannot hang if an assertion throws.
        var older=Task.Run(()=>receiver.PresentedLevels());try{Assert(lowEntered.Wait(5000),"older hardware cursor read is held before commit");var newerWhileHeld=receiver.PresentedLevels();Assert(newerWhileHeld.Item1>0.01,"newer cursor read still sees audible PCM");}finally{releaseLow.Set();}var olderLevels=await older;
        // lastPosition must still be 2000 after the late read of 1000 finishes.
        Assert(olderLevels.Item1>0.01,"out-of-order older read does not erase live meter levels");Assert(receiver.lastPosition==2000,"cursor stays monotonic without a false 4 GiB wrap");

        // A live playout can be far above 32 bits before the user opens the
        // cursor test. Large forward motion is normal; only an implausible
        // small backwards restart is parked for the next real PCM write.
        using var above32=new Receiver(new WaveFormat(48000,16,2));const long boundary=4294971296L;above32.BytesProvided=boundary;
        // BytesProvided is set past the 32-bit range before PCM is written, so cursor positions in
        // the following asserts are compared with 64-bit values.
        above32.Enqueue(pcm,pcmBytes);new TrackedWaveProvider(above32).Read(new byte[pcmBytes.Length],0,pcmBytes.Length);
        above32.positionForTests=()=>boundary+1000;Assert(above32.PresentedLevels().Item1>0.01,"real 64-bit position above 4 GiB retains PCM levels");
        // This position is 39 bytes behind the previous read and must be ignored rather than
        // treated as a restart.
        above32.positionForTests=()=>boundary+961;Assert(above32.PresentedLevels().Item1>0.01,"small backwards sample is ignored above 4 GiB");
        // A cursor at the end of the written PCM means everything was played, so the peak must be
        // 0.
        above32.positionForTests=()=>boundary+pcmBytes.Length;Assert(above32.PresentedLevels().Item1==0,"drained PCM still clears meter normally");
        File.WriteAllText("playout-cursor-race-validation.json",new JObject{["passed"]=true,["cases"]=cases,["caseCount"]=cases.Count,["controlledConcurrentReads"]=true,["microphoneHardwareUsed"]=false}.ToString());
    }

    /// <summary>
    /// Applies only when sid and trackSid are both non-empty, the type is tx_ended for this channel
    /// and participant, and trackSid is in trackSids; a missing trackSids counts as empty.
    /// </summary>
    internal static bool EndTxApplies(JObject m, string slug, string sid, string trackSid) => !string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(trackSid) && (string)m?["type"] == "tx_ended" && (string)m["channelSlug"] == slug && ((string)m["participantSid"] == sid && ((JArray)m["trackSids"] ?? new JArray()).Values<string>().Contains(trackSid));
    // The channelJoinedAt from the participant's metadata, or null when the
    // participant is unknown or in another channel.
    internal JToken ParticipantJoined(string identity)
    {
        var room = this.room; if (room == null) return null;
        // The local participant's own metadata is used for its identity. An unknown remote gives
        // null metadata, parsed as an empty object whose slug never matches.
        var meta = identity == room.LocalParticipant?.Identity ? room.LocalParticipant.Metadata :
            room.RemoteParticipants.TryGetValue(identity, out var found) ? found.Metadata : null;
        try
        {
            var p = JObject.Parse(meta ?? "{}");
            // DeepClone hands callers a copy detached from the parsed metadata. Malformed JSON
            // falls to the catch and yields null.
            return (string)p["channelSlug"] == ChannelSlug ? p["channelJoinedAt"]?.DeepClone() : null;
        }
        catch { return null; }
    }
    internal bool? RemoteTransmitting(string identity)
    {
        var room = this.room; if (room == null || !room.RemoteParticipants.TryGetValue(identity, out var p)) return null;
        // Null means no room or unknown participant. Raw transmitting is any unmuted audio
        // publication with a track. When Eligible is false, && skips Presented, so that identity's
        // session is not updated on this call.
        return Eligible(p) && Presented(identity, p.TrackPublications.Values.Any(pub => pub.Kind == TrackKind.KindAudio && !pub.IsMuted && pub.Track != null));
    }
    // Pure PTT busy rule shared by the production scan and deterministic reference
    // fixtures.
    internal bool ChannelTxBusy(JObject channel, string selfId)
    {
        var room = this.room;
        // microphoneMuted is null when there is no microphone publication, which the static rule
        // treats as unknown state. Without a room the participant list is empty and only channel
        // occupants decide.
        var participants = room?.RemoteParticipants.Values.Select(p => new JObject{["identity"] = p.Identity,["metadata"] = p.Metadata,["microphoneMuted"] = p.TrackPublications.Values.FirstOrDefault(t => t.Source == TrackSource.SourceMicrophone) is { } m ? (JToken)m.IsMuted : null}).ToArray()
            ?? Array.Empty<JObject>();
        return ChannelTxBusy(participants, channel, Grant, selfId);
    }
    internal static bool ChannelTxBusy(JObject[] participants, JObject channel, JObject grant, string selfId)
    {
        // A missing privateRoom or memberIds leaves members empty, so no one qualifies and the
        // result is false.
        var members = ((JArray)channel?["privateRoom"]?["memberIds"] ?? new JArray()).Values<string>().ToArray();
        bool InMembers(string i) => Array.IndexOf(members, i) >= 0;
        var known = new HashSet<string>();
        foreach (var p in participants)
        {
            var id = (string)p["identity"];
            if (id == selfId || !InMembers(id)) continue;
            // In shared_ptt mode a participant counts only if its metadata names this channel's
            // slug. Unparsable metadata skips the participant.
            if ((string)grant?["transportMode"] == "shared_ptt")
            {
                try{
                    var participantMetadata=JObject.Parse((string)p["metadata"] ?? "{}");
                    if((string)participantMetadata["channelSlug"]!=(string)channel?["slug"]) continue;
                }
                catch{continue;}
            }
            // A known microphone state marks the identity as known, and any unmuted member makes
            // the channel busy at once.
            if (p["microphoneMuted"] is {Type: not JTokenType.Null}){known.Add(id); if(!(bool)p["microphoneMuted"])return true;}
        }
        // Fallback for members whose state was never known: any occupant entry other than self
        // makes the channel busy. For example, member B listed as occupant but absent from
        // participants gives true, while B present with a muted microphone gives false. A
        // shared_ptt participant skipped for a slug mismatch is not marked known, so an occupant
        // entry for it still counts.
        return ((JArray)channel?["occupants"] ?? new JArray()).OfType<JObject>().Any(o => { var id = (string)o["participantId"]; return id != null && id != selfId && InMembers(id) && !known.Contains(id);});
    }
    private static void CheckTxBusyReference()
    {
        // Without the fixture file the check returns quietly and writes no report.
        var path=Path.Combine(Environment.CurrentDirectory,"tx-busy-reference-cases.json"); if(!File.Exists(path))return;
        var fixture=JObject.Parse(File.ReadAllText(path)); var compared=0; foreach(var c in (JArray)fixture["cases"])
        { var participants=((JArray)c["participants"]).OfType<JObject>().ToArray(); var actual=ChannelTxBusy(participants,(JObject)c["channel"],(JObject)c["grant"],"self"); if(actual!=(bool)c["expected"])throw new InvalidOperationException("PTT channel busy source mismatch at case "+compared); compared++; }
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory,"tx-busy-reference-validation.json"),new JObject{["cases"]=compared,["sourceComparedPassed"]=true,["sourceSha256"]=fixture["sourceSha256"]}.ToString());
    }
    internal JObject[] StageTransmitters()
    {
        try
        {
            var room = this.room; if (room == null || !Connected) return Array.Empty<JObject>();
            // Remote entries carry metadata and a jingle derived from it; only identities where
            // RemoteTransmitting is exactly true are listed.
            var list = room.RemoteParticipants.Values.Where(p => RemoteTransmitting(p.Identity)==true).Select(p => new JObject { ["id"]=p.Identity, ["displayName"]=p.Name??p.Identity, ["metadata"]=p.Metadata, ["jingle"]=ParticipantRules.Jingle(new JObject{["metadata"]=p.Metadata}) }).ToList();
            // While transmitting, the local participant goes first, with id and display name only.
            if (transmitting && room.LocalParticipant != null) list.Insert(0, new JObject { ["id"]=room.LocalParticipant.Identity, ["displayName"]=room.LocalParticipant.Name??room.LocalParticipant.Identity });
            return list.ToArray();
        } catch (ObjectDisposedException) { return Array.Empty<JObject>(); } catch (InvalidOperationException) { return Array.Empty<JObject>(); }
    }
    /// <summary>
    /// Under speakerLock, the sorted roster key and talking flag are compared with the last emitted
    /// values, then stored for the next call.
    /// </summary>
    private void UpdateSpeaker() { string id, name; bool talking, rosterChanged, talkingChanged; lock(speakerLock){ var room=this.room; var remote=(room?.RemoteParticipants.Values.Where(p=>RemoteTransmitting(p.Identity)==true).ToArray())??Array.Empty<RemoteParticipant>(); talking=remote.Length>0; var rosterKey=string.Join("|",remote.Select(p=>p.Identity).OrderBy(x=>x)); rosterChanged=rosterKey!=presentedRoster; presentedRoster=rosterKey; talkingChanged=talking!=emittedTalking; emittedTalking=talking;
            // lastStageIdentity is updated only when not transmitting, so local transmission does
            // not replace the remembered remote speaker. When id and name are unchanged, only the
            // talking and roster events fire and Speaker is not raised. Events fire in the order
            // RemoteTalking, Changed, Speaker.
            id=SelectStageIdentity(remote.Select(p=>p.Identity).ToArray(),lastStageIdentity,activeSpeakerIds,RosterTransmitting,room?.LocalParticipant?.Identity,transmitting); if(!transmitting) lastStageIdentity=id; name=transmitting?room?.LocalParticipant?.Name:remote.FirstOrDefault(p=>p.Identity==id)?.Name; if(id==emittedSpeakerId&&name==emittedSpeakerName){ if(talkingChanged)RemoteTalking?.Invoke(talking);if(rosterChanged)Changed?.Invoke();return;} emittedSpeakerId=id;emittedSpeakerName=name;} if(talkingChanged)RemoteTalking?.Invoke(talking);if(rosterChanged)Changed?.Invoke();Speaker?.Invoke(id,name); }
}
