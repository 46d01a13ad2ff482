/*
 * Drives the local recorder's push-to-talk presentation: the progress rail, the PTT button
 * caption, and which user is shown as the stage speaker. Two self-checks exercise these paths and
 * write JSON results. UpdateRecordProgress is the hub: it sets the rail and caches phase and
 * remaining seconds. On a phase change it calls SyncRecorderSpeaker, which uses speakerRevision as
 * a generation counter so a stale delayed clear is dropped. The checks swap in fixture state on
 * the live window; CheckRecorderPresentation restores it in its finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using LiveKit;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once, when the class is first initialized, and shared by every MainWindow instance.
    /// </summary>
    private static readonly BitmapImage DefaultStageLogo = CreateDefaultStageLogo();
    /// <summary>
    /// Throws on the first failed assertion, otherwise writes the passed labels as JSON. It changes
    /// the live recorder through reflection and does not restore it.
    /// </summary>
    internal void CheckRecorderPttRecovery() {
        var cases = new JArray(); void Assert(bool valid,string label){ if(!valid)throw new Exception("Recorder PTT: "+label); cases.Add(label); }
        // Of these four flag combinations, only the one with the first two true and the last two
        // false is expected to block PTT.
        Assert(!RecorderBlocksPtt(true,true,true,false), "playback allows manual PTT even while finish task is pending");
        Assert(!RecorderBlocksPtt(true,true,false,true), "waiting allows manual PTT");
        Assert(RecorderBlocksPtt(true,true,false,false), "capture flush remains protected until input has stopped");
        Assert(!RecorderBlocksPtt(false,true,false,false), "ordinary channel policy remains unchanged");
        // RecorderCaption ignores its second argument, so passing 123 shows that no countdown
        // leaks into the caption.
        foreach (var phase in new[]{"recording","waiting","playback"}) Assert(RecorderCaption(phase,123)==(phase=="recording" ? "RECORDING" : "PTT"),phase + ": button contains no duration and stays actionable");
        // Injecting an output device makes recorder.Playing true. Capturing recordOperation lets
        // the next assertion require BeginRecorderCapture to bump the generation by exactly one.
        typeof(LocalRecorder).GetField("output", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.SetValue(recorder, new NAudio.Wave.WaveOutEvent()); stoppingRecord=true; var before=recordOperation;
        Assert(recorder.Playing, "fixture has an active playback session"); BeginRecorderCapture(); Assert(!recorder.Playing && !recorder.Waiting && !stoppingRecord && recordOperation==before+1, "new capture cancels prior playback and invalidates old finish task");
        typeof(LocalRecorder).GetProperty("Waiting").SetValue(recorder,true); stoppingRecord=true; before=recordOperation; BeginRecorderCapture();
        Assert(!recorder.Waiting && !stoppingRecord && recordOperation==before+1, "new capture cancels waiting and its old generation");
        File.WriteAllText(System.IO.Path.Combine(Environment.CurrentDirectory,"recorder-ptt-recovery-validation.json"),new JObject{["cases"]=cases,["hardwareRecordingTested"]=false}.ToString());
    }
    /// <summary>
    /// Only recording and playback count as talking; waiting, null and any other phase do not.
    /// </summary>
    static bool RecorderTalking(string phase) => phase is "recording" or "playback";
    /// <summary>
    /// Invoked without await, so calls can overlap; speakerRevision decides which call wins.
    /// </summary>
    private async void SyncRecorderSpeaker(string phase) {
        if(Active?.Value<string?>("roomType")!="audio_record") return;
        // Bumping the revision invalidates any earlier call still inside its delay. The slug is
        // captured to detect a channel switch.
        var revision=++speakerRevision; var slug=Active!.Value<string>("slug");
        // Only clearing a shown speaker waits 1 s. For example, recording→waiting→playback within
        // that second: playback's call bumps the revision, so the waiting call returns without
        // blanking the speaker.
        if(!RecorderTalking(phase) && speakerId!=null) { await Task.Delay(1000); if(closing||revision!=speakerRevision||slug!=Active?.Value<string?>("slug")) return; }
        if(closing) return;
        ShowSpeaker(RecorderTalking(phase)?Api.User?.Value<string?>("id"):null, RecorderTalking(phase)?Api.User?.Value<string?>("displayName"):null);
        RenderActive();
    }
    /// <summary>
    /// Every phase other than recording, including null, yields "PTT".
    /// </summary>
    static string RecorderCaption(string phase,int remaining) => phase=="recording" ? "RECORDING" : "PTT";
    void UpdateRecordProgress(string? phase,double elapsed,double duration) {
        RecordProgressHost.Visibility=phase==null?Visibility.Collapsed:Visibility.Visible;
        // Clamped to 0–100, and a zero duration gives 0 instead of dividing. Elapsed 3 of duration
        // 4 gives 75.
        RecordProgress.Value=duration>0?Math.Max(0,Math.Min(100,elapsed/duration*100)):0;
        // Outside the waiting phase the label reads elapsed and duration with one decimal in
        // invariant culture. Elapsed 1.5 of duration 4 gives "1.5 / 4.0 dtk".
        RecordProgressLabel.Text=phase=="waiting"?"PLAYBACK DALAM 1 DETIK":elapsed.ToString("0.0",global::System.Globalization.CultureInfo.InvariantCulture)+" / "+duration.ToString("0.0",global::System.Globalization.CultureInfo.InvariantCulture)+" dtk";
        // Remaining is whole seconds rounded up: 4 − 1.5 gives 3. UpdateControls then runs only
        // when phase or this count changes, not on every tick.
        var remaining=(int)Math.Max(0,Math.Ceiling(duration-elapsed)); var changed=recordPhase!=phase||!(recordRemaining==remaining); var phaseChanged=recordPhase!=phase;
        // The cached fields are updated before the speaker sync and rerender below, so both see
        // the new phase.
        if(phase=="playback"&&phaseChanged)Status("Memutar ulang rekaman lokal."); recordPhase=phase; recordRemaining=remaining;
        if(phaseChanged) { SyncRecorderSpeaker(phase); if(Active?.Value<string?>("roomType")=="audio_record")RenderActive(); }
        if(changed)UpdateControls();
    }
    async Task CheckRecorderPresentation() {
        var fixture=JObject.Parse(File.ReadAllText(System.IO.Path.Combine(Environment.CurrentDirectory,"recorder-reference-cases.json"))); int count=0;
        // The previous channel, user and speaker are saved here and restored in the finally block.
        var oldActive=Active; var oldUser=Api.User; var oldSpeaker=speakerId; var oldName=speakerName; Api.SetUser(new JObject{["id"]="record-self",["displayName"]="Record Self"});
        // The peer is flagged transmitting, yet the roster check later allows Talking only for the
        // fixture's expected speaker.
        Active=new JObject{["slug"]="record-audit",["roomType"]="audio_record",["name"]="CH RECORD",["occupants"]=new JArray(new JObject{["id"]="record-self",["displayName"]="Record Self",["avatarUrl"]="/v1/test/image"},new JObject{["id"]="record-peer",["displayName"]="Peer",["transmitting"]=true})}; ShowSpeaker(null,null); RenderActive();
        try {
            foreach (var item in (JArray)fixture["cases"]!) { var phase=(string?)item["phase"]; var elapsed=(double)item["elapsed"]!; var duration=(double)item["duration"]!;
                // Percent is compared with exact double equality, so fixture values must match the
                // computed result exactly.
                UpdateRecordProgress(phase,elapsed,duration); var caption=RecorderCaption(phase,recordRemaining); if(caption!=(string)item["expectedCaption"]!||RecordProgress.Value!=(double)item["expectedPercent"]!||(RecordProgressHost.Visibility==Visibility.Visible)!=(phase!=null)) throw new InvalidOperationException("Recorder reference state mismatch."); PttButton.Content=caption;
                // Waiting 1100 ms outlasts SyncRecorderSpeaker's 1000 ms clear delay. A clip is
                // expected exactly when a speaker is shown.
                if(!RecorderTalking(phase))await Task.Delay(1100); var expected=(string?)item["expectedSpeaker"]; if(speakerId!=expected||(SpeakerCaption.Visibility==Visibility.Visible)!=(expected!=null)||(SpeakerAvatar.Clip!=null)!=(expected!=null)) throw new InvalidOperationException("Recorder stage avatar identity/shape mismatch."); foreach(UserRow row in UserList.Items) if(row.Talking!=(row.Id==expected)) throw new InvalidOperationException("Recorder roster avatar talking state mismatch.");
                // Pending meter state is reset under the lock so only these queued levels reach
                // the flush.
                lock(audioMeterLock){audioMeterPending=false;queuedLevel=queuedLeft=queuedRight=0;} QueueAudioLevel(65);QueueStereoLevel(65,27);FlushAudioMeters(); if(StageLeft.Value!=65||StageRight.Value!=27)throw new InvalidOperationException("Recorder stereo visualizer level mismatch.");
                // The visualizer's private id must be 0 with no speaker, otherwise the expected
                // id's string hash.
                var visualizerId=(int)typeof(VoiceVisualizer).GetField("_speakerId",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(StageVisualizer); if(visualizerId!=(expected==null?0:expected.GetHashCode()))throw new InvalidOperationException("Recorder visualizer uses wrong avatar identity.");
                // Layout at a fixed 1180×760 makes the rail geometry and the 96-DPI screenshot
                // deterministic. File.Create needs the ui-audit folder to exist already.
                var content=(FrameworkElement)Content; content.Measure(new Size(1180,760)); content.Arrange(new Rect(0,0,1180,760)); content.UpdateLayout(); if(phase!=null&&(RecordProgress.ActualHeight!=6||RecordProgressHost.Margin.Left!=70||RecordProgressHost.Margin.Right!=70||RecordProgressHost.Margin.Bottom!=46))throw new InvalidOperationException("Recorder stage rail geometry mismatch."); var bitmap=new RenderTargetBitmap(1180,760,96,96,PixelFormats.Pbgra32);bitmap.Render(content);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var file=File.Create(System.IO.Path.Combine(Environment.CurrentDirectory,"ui-audit",$"Recorder-{count}.png"));encoder.Save(file);count++; }
            // With the photo removed, the stage must show the initial "R" and hide the avatar
            // image.
            Active!["occupants"]![0]!["avatarUrl"]=null; ShowSpeaker("record-self","Record Self"); if(SpeakerInitialHost.Visibility != Visibility.Visible || SpeakerInitial.Text!="R" || SpeakerAvatar.Visibility!=Visibility.Collapsed)throw new InvalidOperationException("Recorder missing-photo initials mismatch.");
            // The pass flags are literal because any mismatch throws before this point.
            File.WriteAllText(System.IO.Path.Combine(Environment.CurrentDirectory,"recorder-reference-validation.json"),new JObject{["caseCount"]=count,["sourceSha256"]=fixture["sourceSha256"],["captionMatchesElectronPassed"]=true,["stageRailGeometryPassed"]=true,["stageAvatarIdentityAndShapePassed"]=true,["missingPhotoInitialsPassed"]=true,["rosterTalkingAvatarPassed"]=true,["stereoVisualizerIdentityPassed"]=true,["hardwareRecordingVerified"]=false}.ToString());
        } finally { UpdateRecordProgress(null,0,0);speakerRevision++;Active=oldActive;Api.SetUser(oldUser);ShowSpeaker(oldSpeaker,oldName);RenderActive();UpdateControls(); }
    }

}
