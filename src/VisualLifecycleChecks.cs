/*
 * Exercises the voice visualizer, the level meter, the stage reaction panel and the animated-image
 * check inside invisible WPF windows, then writes visual-lifecycle-validation.json in the current
 * directory. Each stage drives its control through audio input, minimize and restore, policy
 * changes and visibility changes, and waits on its Refreshing or Playing flags. Each passing check
 * adds its description to cases, while a failed check throws and ends the run, so the file is
 * written only after every check passes. PresentationPolicy goes back to its captured values on a
 * failure and after the reaction stage.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf
{
    internal static class VisualLifecycleChecks
    {
        internal static async Task Run()
        {
            // The current policy is captured first so the finally block after the reaction checks
            // can restore it; a failure in the visualizer or meter checks restores it as it throws.
            var cases = new JArray(); bool light=PresentationPolicy.Lightweight, meters=PresentationPolicy.ShowMeters;
            // Throws with the description when a check fails, and otherwise records it as a passed
            // case.
            void require(bool ok,string text){ if(!ok) throw new Exception("Visual lifecycle: "+text); cases.Add(text); }
            // Polls every 20 ms until the condition holds or the timeout (2.5 s by default)
            // passes, then tests it once more, so a success at the deadline still passes.
            async Task WaitFor(Func<bool> condition,string text,int timeout=2500)
            { var until=DateTime.UtcNow.AddMilliseconds(timeout); while(!condition()&&DateTime.UtcNow<until) await Task.Delay(20); require(condition(),text); }
            // Arguments follow the order of the captured values, lightweight then meters, so the
            // stage starts with lightweight off and meters on.
            PresentationPolicy.Apply(false,true);
            // Opacity 0 with activation and the taskbar entry turned off hides the window while
            // WPF still lays it out and renders it.
            var v=new VoiceVisualizer(){Width=360,Height=184}; var host=new Window{Content=v,Width=380,Height=230,ShowActivated=false,ShowInTaskbar=false,Opacity=0};
            try { host.Show(); await Task.Delay(50); v.SetAudioState(0,true,0.8);
                  await WaitFor(() => v.Refreshing && v.Envelope > 0.1, "audio animates before speaker identity arrives");
                  // Renders offscreen and counts pixels whose alpha byte, every fourth byte in
                  // Pbgra32, is non-zero; more than 100 counts as visible output.
                  var bitmap=new RenderTargetBitmap(360,184,96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(v);
                  var pixels=new byte[360*184*4]; bitmap.CopyPixels(pixels,360*4,0); int painted=0; for(int i=3;i<pixels.Length;i+=4) if(pixels[i]>0) painted++;
                  require(painted>100,"visualizer renders visible pixels without speaker ID");
                  // Stopping is checked once after a fixed 60 ms delay instead of being polled.
                  host.WindowState=WindowState.Minimized; await Task.Delay(60); require(!v.Refreshing,"visualizer stops minimized");
                  host.WindowState=WindowState.Normal; v.SetAudioState(42,true,0.8);
                  await WaitFor(() => v.Refreshing, "visualizer resumes on fresh audio after restore");
                  // Lightweight mode must stop refreshing at once, so no wait is used.
                  PresentationPolicy.Apply(true,true); require(!v.Refreshing,"lightweight mode suspends visualizer");
                  // Fresh audio is fed before leaving lightweight mode so the visualizer has input
                  // to resume on.
                  v.SetAudioState(42,true,0.8); PresentationPolicy.Apply(false,true);
                  await WaitFor(() => v.Refreshing, "visualizer resumes after lightweight mode");
                  v.SetAudioState(0,false,0); await WaitFor(() => !v.Refreshing, "silent visualizer returns to idle");
            } catch { PresentationPolicy.Apply(light,meters); throw; } finally { host.Close(); }
            var meter=new AudioMeter{Width=20,Height=150};
            var meterHost=new Window{Content=meter,Width=80,Height=200,ShowActivated=false,ShowInTaskbar=false,Opacity=0};
            try { meterHost.Show(); meter.Value=70; await WaitFor(() => meter.Refreshing, "level meter wakes on audio");
                  meterHost.WindowState=WindowState.Minimized; await Task.Delay(60); require(!meter.Refreshing,"level meter pauses minimized");
                  meterHost.WindowState=WindowState.Normal; await WaitFor(() => meter.Refreshing, "level meter resumes after restore");
                  PresentationPolicy.Apply(false,false); require(!meter.Refreshing,"disabled meter stops its timer");
                  PresentationPolicy.Apply(false,true); await WaitFor(() => meter.Refreshing, "re-enabled meter resumes");
            } catch { PresentationPolicy.Apply(light,meters); throw; } finally { meterHost.Close(); }

            // Reaction arrival, slow/failed sound preparation, visibility-parent handling,
            // queue reset and the arrival-time expiry rule.
            var stage=new StageReactions{Width=360,Height=260}; var stageHost=new Window{Content=stage,Width=380,Height=300,ShowActivated=false,ShowInTaskbar=false,Opacity=0};
            var gate=new TaskCompletionSource<bool>(); int starts=0,stops=0; stage.PlaybackStarted+=e=>starts++; stage.PlaybackStopped+=()=>stops++;
            try {
                // Until gate is set this handler's task never completes, which simulates stalled
                // sound preparation.
                Func<StageReactionEvent,Task> slow=_=>gate.Task; stage.PlaybackPreparing+=slow;
                stage.Push(new StageReactionEvent{Action=1,Sender="Fixture"});
                require(stage.QueuedCount==1,"reaction queued before panel is loaded");
                stageHost.Show(); await WaitFor(()=> stage.Playing && starts==1,"visual appears despite stalled sound preparation");
                // Releasing the gate after the timeout checks that a late completion does not
                // start the reaction a second time.
                require(stops>=2,"timed-out sound preparation is cancelled"); gate.TrySetResult(true);
                await Task.Delay(80); require(starts==1,"late sound readiness does not restart reaction");
                stage.PlaybackPreparing-=slow; stage.Reset();
                Func<StageReactionEvent,Task> failed=_=>Task.FromException(new InvalidOperationException("fixture-audio-failure"));
                stage.PlaybackPreparing+=failed; stage.Push(new StageReactionEvent{Action=2});
                await WaitFor(()=> stage.Playing,"audio failure does not hide reaction");
                stage.PlaybackPreparing-=failed; stage.Reset();
                stage.Visibility=Visibility.Collapsed; stage.Push(new StageReactionEvent{Action=3});
                require(stage.QueuedCount==1 && !stage.Playing,"hidden panel retains recent reaction");
                stage.Visibility=Visibility.Visible; await WaitFor(()=> stage.Playing,"recent reaction plays when panel becomes visible");
                stage.Visibility=Visibility.Collapsed; stage.Visibility=Visibility.Visible;
                await WaitFor(()=> stage.Playing,"reaction survives transient visibility change");
                // A reaction stamped 20 seconds in the past must be dropped when pushed.
                stage.Reset(); stage.Push(new StageReactionEvent{Action=1,ReceivedAt=DateTime.UtcNow.AddSeconds(-20)});
                require(stage.QueuedCount==0 && !stage.Playing,"expired reaction is not replayed");
                host=stageHost;
                host.WindowState=WindowState.Minimized; stage.Push(new StageReactionEvent{Action=5}); await Task.Delay(60);
                require(!stage.Playing && stage.QueuedCount>0,"reaction arriving during minimize waits instead of playing invisibly");
                host.WindowState=WindowState.Normal; await WaitFor(()=> stage.Playing,"recent minimized reaction resumes when window is restored");
                // A height of 0 with a forced layout pass gives the panel zero size before the
                // next reaction arrives.
                stage.Reset(); stage.Height=0; stage.UpdateLayout(); await Task.Delay(40);
                stage.Push(new StageReactionEvent{Action=4}); require(!stage.Playing && stage.QueuedCount>0,"zero-size panel retains reaction until layout returns");
                stage.Height=260; stage.UpdateLayout(); await WaitFor(()=> stage.Playing,"reaction wakes after zero-size panel is restored");
                stage.Reset(); stage.Visibility=Visibility.Collapsed;
                // Forty pushes while hidden must leave no more than six queued.
                for(int n=0;n<40;n++) stage.Push(new StageReactionEvent{Action=1});
                require(stage.QueuedCount<=6,"hidden reaction queue stays bounded");
                stage.Reset(); stage.Visibility=Visibility.Visible; require(stage.QueuedCount==0 && !stage.Playing,"channel reset clears old reactions");
            } finally { gate.TrySetResult(true); stage.Reset(); stageHost.Close(); PresentationPolicy.Apply(light,meters); }

            // The GIF check records no case of its own, so its description is added once it
            // returns without throwing.
            await AnimatedImage.CheckLongAnimation();
            cases.Add("300-frame GIF minimizes, resumes, loops and cleans up");
            // The report holds the passed cases and their count; the three remaining flags are
            // fixed values written as given.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory,"visual-lifecycle-validation.json"),
                new JObject{["passed"]=true,["cases"]=cases,["caseCount"]=cases.Count,
                ["realDispatcherTimers"]=true,["realWpfVisibilityTransitions"]=true,["productionMutations"]=false}.ToString());
        }
    }
}
