/*
 * Drives the window's audio level meters and hosts internal self-check routines that exercise real
 * window state. Audio input is funnelled through QueueAudioLevel and QueueStereoLevel, which keep
 * running peaks under audioMeterLock. FlushAudioMeters swaps those peaks out and writes them to
 * the meter controls and the stage visualizer. ApplyPresentationSettings and SyncAudioMeterTimer
 * decide whether meterTimer runs and how often. The Check and Benchmark methods swap fixtures into
 * live fields, run their scenarios, restore the fields in finally blocks, and write JSON results
 * to the current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LiveKit.Proto;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SkiaSharp;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf
{
    public partial class MainWindow : Window
    {
        void ApplyPresentationSettings(){
            // Taken before Apply is called, so it compares the policy as it stood before this call
            // with the new settings.
            bool displayChanged=PresentationPolicy.Lightweight!=Settings.LightweightMode||PresentationPolicy.ShowMeters!=Settings.ShowLevelMeter;
            PresentationPolicy.Apply(Settings.LightweightMode,Settings.ShowLevelMeter);
            // Lightweight mode ticks at 100 ms (10 per second); otherwise it ticks at 40 ms (25
            // per second).
            meterTimer.Interval=TimeSpan.FromMilliseconds(Settings.LightweightMode?100:40);
            // LevelMeter is always collapsed here, so only the two stage meters follow the
            // ShowLevelMeter setting.
            LevelMeter.Visibility=Visibility.Collapsed;StageLeft.Visibility=StageRight.Visibility=Settings.ShowLevelMeter?Visibility.Visible:Visibility.Collapsed;
            // Turning meters off also empties the queue under the lock. Otherwise a peak queued
            // before the switch would still be pending when meters come back. The visualizer is
            // told there is no audio.
            if(!Settings.ShowLevelMeter){meterTimer.Stop();lock(audioMeterLock){audioMeterPending=false;queuedLevel=queuedLeft=queuedRight=0;}LevelMeter.Value=StageLeft.Value=StageRight.Value=0;StageVisualizer.SetAudioState(0,false,0);}
            else SyncAudioMeterTimer();
            // This runs only when the lightweight or meter mode actually changed, so saving
            // unrelated settings does not restart the ticker or re-render the active channel.
            if(displayChanged){tickerKey=null;AnimateTicker();if(Settings.LightweightMode){rosterMotionRevision++;RosterDepartures.Children.Clear();}if(Active!=null)RenderActive();}
        }
        void SyncAudioMeterTimer(){
            // The timer runs only while the window is loaded, not closing, meters are enabled and
            // the window is not minimized. Any one of these failing stops it.
            if(!IsLoaded||closing||!Settings.ShowLevelMeter||WindowState==WindowState.Minimized){meterTimer.Stop();return;}
            // Queueing continues while the timer is stopped, because the Queue methods check only
            // ShowLevelMeter. Clearing the queue before each restart discards peaks gathered while
            // minimized, so the first tick does not show a stale burst.
            if(!meterTimer.IsEnabled){lock(audioMeterLock){audioMeterPending=false;queuedLevel=queuedLeft=queuedRight=0;}audioRendered=false;meterTimer.Start();}
        }
        /// <summary>
        /// Keeps the highest value seen since the last flush. Example: 30, 80 and 50 queued between
        /// ticks give 80. A short spike is not overwritten by a quieter sample that follows it.
        /// </summary>
        void QueueAudioLevel(double value){
            if(!Settings.ShowLevelMeter) return;
            lock(audioMeterLock){queuedLevel=Math.Max(queuedLevel,value);audioMeterPending=true;}
        }
        /// <summary>
        /// Left and right peaks are tracked independently, and either one marks a render as
        /// pending.
        /// </summary>
        void QueueStereoLevel(double left,double right){
            if(!Settings.ShowLevelMeter) return;
            lock(audioMeterLock){queuedLeft=Math.Max(queuedLeft,left);queuedRight=Math.Max(queuedRight,right);audioMeterPending=true;}
        }
        void FlushAudioMeters(){
            // When it returns early, queued peaks are left in place. SyncAudioMeterTimer clears
            // them when the timer restarts.
            if(closing||!Settings.ShowLevelMeter||WindowState==WindowState.Minimized)return;
            bool render;double level,left,right;
            // Values are read and reset in one locked step so a sample queued concurrently lands
            // in either this frame or the next, never lost between read and reset. UI controls are
            // touched only after the lock is released.
            lock(audioMeterLock){render=audioMeterPending;level=queuedLevel;left=queuedLeft;right=queuedRight;audioMeterPending=false;queuedLevel=queuedLeft=queuedRight=0;}
            if(render){
                lastMeterFrame=DateTime.UtcNow;audioRendered=true;
                LevelMeter.Value=level;StageLeft.Value=left;StageRight.Value=right;
                // With more than one transmitter the visualizer gets id 0; otherwise it gets the
                // hash of speakerId, or 0 when that is null. Levels above 0.1 count as active, and
                // intensity is level/100, so 50 gives 0.5.
                StageVisualizer.SetAudioState(stageTransmitterCount>1?0:speakerId?.GetHashCode()??0,level>.1,level/100);
            }else if(audioRendered&&(DateTime.UtcNow-lastMeterFrame).TotalMilliseconds>250){
                audioRendered=false;StageLeft.Value=StageRight.Value=0;LevelMeter.Value=0;
                StageVisualizer.SetAudioState(speakerId?.GetHashCode()??0,false,0);
            }
        }
        /// <summary>
        /// Enabling monitoring makes MonitoringTotalAllocatedMemorySize available. The warm-up
        /// AdaptHeader call and a ContextIdle dispatcher drain run before the baseline, and a full
        /// GC runs before allocation is sampled.
        /// </summary>
        internal void BenchmarkIdleUi(string name){
            AppDomain.MonitoringIsEnabled=true;AdaptHeader(1180);Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);
            GC.Collect();GC.WaitForPendingFinalizers();long allocation=AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize;
            var process=Process.GetCurrentProcess();var before=process.TotalProcessorTime;Stopwatch clock=Stopwatch.StartNew();
            // 300 iterations repeat an unchanged header width (1180) and a push-to-talk stop,
            // matching the scope string written below.
            for(int i=0;i<300;i++){AdaptHeader(1180);StopTx();}
            // Draining the dispatcher again counts work queued by the loop in the elapsed time.
            // Refresh updates the cached process memory figures before they are read.
            Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);clock.Stop();process.Refresh();
            JObject result=new JObject{["name"]=name,["iterations"]=300,["elapsedMilliseconds"]=clock.Elapsed.TotalMilliseconds,
                ["cpuMilliseconds"]=(process.TotalProcessorTime-before).TotalMilliseconds,
                ["allocatedBytes"]=AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize-allocation,
                ["privateBytes"]=process.PrivateMemorySize64,["workingSetBytes"]=process.WorkingSet64,
                ["productionMutations"]=false,
                ["scope"]="repeat unchanged header and idle PTT stop, with dispatcher drained"};
            // The result is written as performance-<name>.json in the working directory, with name
            // used unchanged in the file name.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory,"performance-"+name+".json"),result.ToString());
        }
        internal async Task CheckDirectorySync(){
            // Waits up to 150 × 20 ms, about 3 seconds, for an in-progress join to finish before
            // altering shared state.
            CancelTransportRecovery();
            int wait=0;
            while(joining&&wait<150){await Task.Delay(20);wait++;}
            if(joining)throw new Exception("Directory test started during unfinished join");
            // The reference file supplies expected outputs for DirectoryDelay, HintDelay and
            // AcceptUiHint. Its sourceSha256 is copied into the result.
            var source=JObject.Parse(File.ReadAllText(Path.Combine(Environment.CurrentDirectory,"directory-sync-reference.json")));
            int delays=0,hints=0;var cases=new JArray();
            // Records each workflow case and throws on the first failure, so the validation file
            // below is written only when every case passed.
            void ok(bool passed,string name){cases.Add(new JObject{["name"]=name,["passed"]=passed});if(!passed)throw new Exception("Directory sync case failed: "+name);}
            foreach(JObject item in(JArray)source["delays"]){if(DirectoryDelay((bool)item["hidden"],(int)item["failures"],false)!=(int)item["expected"])throw new Exception("Directory backoff differs from Electron.");delays++;}
            // Hint delay cases add to the same delays counter as the directory backoff cases.
            foreach(JObject item in(JArray)source["hintDelays"]){if(HintDelay((double)item["elapsed"])!=(int)item["expected"])throw new Exception("UI hint throttle differs from Electron.");delays++;}
            foreach(JObject item in(JArray)source["hints"]){if(AcceptUiHint(((JArray)item["payload"]).Select(x=>(byte)(int)x).ToArray(),(string)item["topic"],"test",(bool)item["server"],(bool)item["eligible"])!=(bool)item["expected"])throw new Exception("UI invalidation hint differs from Electron.");hints++;}
            var originalRoster=UserList.Items.OfType<UserRow>().ToList();
            var originalRosterSelection=selectedRosterUser;
            // Every field the scenarios overwrite is captured here and put back in the finally
            // block, including a copy of departedUsers.
            var originalUser=Api.User;var originalActive=Active;var originalChannels=channels;var originalFetch=DirectoryFetch;var originalPresentationAt=globalPresentationAt;var originalRevision=channelRevision;var originalClosing=closing;var originalHint=lastRosterHint;var originalDeparted=departedUsers.ToArray();var originalDirectoryEnabled=directoryTimer.IsEnabled;
            // Both timers are stopped so background refreshes cannot call the fixture
            // DirectoryFetch and throw off the call counts.
            directoryTimer.Stop();rosterHintTimer.Stop();
            try{
                Api.SetUser(new JObject{["id"]="sync-check",["roles"]=new JArray("user")});
                Active=null;
                int calls=0;globalPresentationAt=DateTime.UtcNow;
                var gate=new TaskCompletionSource<JObject>();
                // The first fetch blocks on gate, and any later fetch returns "fresh". Thirteen
                // Refresh calls are expected to produce exactly two fetches, with the second
                // snapshot applied.
                DirectoryFetch=path=>{if(Interlocked.Increment(ref calls)==1)return gate.Task;return Task.FromResult(Snapshot("fresh"));};
                var first=Refresh();var queued=Enumerable.Range(0,12).Select(_=>Refresh()).ToArray();
                gate.SetResult(Snapshot("old"));
                await first;await Task.WhenAll(queued);
                ok(calls==2&&channels.Single().Slug=="fresh","12 in-flight requests coalesce into a fresh second snapshot");
                // In each race a refresh is left pending while the account, channelRevision or
                // closing flag changes. Its late snapshot must leave channels as the same object.
                foreach(string race in new[]{"account","channel","closing"}){
                    gate=new TaskCompletionSource<JObject>();
                    DirectoryFetch=path=>gate.Task;
                    var prior=channels;var staleRefresh=Refresh();
                    if(race=="account")Api.SetUser(new JObject{["id"]="sync-other",["roles"]=new JArray("user")});
                    if(race=="channel")Interlocked.Increment(ref channelRevision);
                    if(race=="closing")closing=true;
                    gate.SetResult(Snapshot("stale"));await staleRefresh;
                    ok(ReferenceEquals(prior,channels),"stale snapshot rejected after "+race+" changes");
                    closing=false;Active=null;
                }
                // The first fetch fails through the gate while a second Refresh waits behind it.
                // The failure must reach the first caller, and the queued call must still fetch
                // and apply "recovered".
                gate=new TaskCompletionSource<JObject>();calls=0;
                DirectoryFetch=path=>{if(Interlocked.Increment(ref calls)==1)return gate.Task;return Task.FromResult(Snapshot("recovered"));};
                first=Refresh();var retry=Refresh();
                gate.SetException(new InvalidOperationException("fixture failure"));
                bool rejected=false;try{await first;}catch(InvalidOperationException){rejected=true;}
                await retry;ok(rejected&&calls==2&&channels.Single().Slug=="recovered","queued snapshot recovers after first request failure");
                calls=0;
                DirectoryFetch=path=>{Interlocked.Increment(ref calls);return Task.FromResult(Snapshot("hinted"));};
                // A hint is marked as just received, so the ten requests fall inside the throttle
                // window. After 1150 ms exactly one fetch is expected.
                lastRosterHint=DateTime.UtcNow;
                for(int i=0;i<10;i++)RequestRosterRefresh();
                await Task.Delay(1150);
                ok(calls==1&&channels.Single().Slug=="hinted","10 UI hints throttle to one actual WPF refresh (calls="+calls+", timer="+rosterHintTimer.IsEnabled+", refreshing="+refreshing+", joining="+joining+", channel="+channels.FirstOrDefault()?.Slug+")");

                gate=new TaskCompletionSource<JObject>();calls=0;
                DirectoryFetch=path=>{if(Interlocked.Increment(ref calls)==1)return gate.Task;return Task.FromResult(Snapshot("after-busy"));};
                // lastRosterHint is set to MinValue so elapsed time does not hold the hint back.
                // It is issued while the gated refresh is still busy and must produce a second
                // fetch after that refresh completes.
                first=Refresh();lastRosterHint=DateTime.MinValue;RequestRosterRefresh();
                await Task.Delay(100);gate.SetResult(Snapshot("before-busy"));await first;
                await Task.Delay(150);
                ok(calls==2&&channels.Single().Slug=="after-busy","UI hint waits for busy refresh and then fetches fresh state");

                // Snapshot(true) still lists departed-peer. Across four full refreshes the peer
                // must stay in departedUsers and out of Active's occupants. A snapshot without the
                // peer then clears the suppression, so a later listing shows them again.
                Active=(JObject)Snapshot(true)["channels"][0];departedUsers.Add("departed-peer");
                DirectoryFetch=path=>Task.FromResult(Snapshot(true));
                for(int i=0;i<4;i++){await Refresh();ok(departedUsers.Contains("departed-peer")&&!((JArray)Active["occupants"]).OfType<JObject>().Any(p=>(string)p["id"]=="departed-peer"),"departed peer stays hidden across stale full refresh "+i);}
                DirectoryFetch=path=>Task.FromResult(Snapshot(false));await Refresh();
                ok(!departedUsers.Contains("departed-peer"),"actual server absence releases departure suppression");
                DirectoryFetch=path=>Task.FromResult(Snapshot(true));await Refresh();
                ok(((JArray)Active["occupants"]).OfType<JObject>().Any(p=>(string)p["id"]=="departed-peer"),"fresh arrival visible after server absence");

                Active=null;
                // The selection is checked by Id after the rows are reversed and replaced by
                // deep-cloned objects, so no original row instance survives.
                var roster=new List<UserRow>{new UserRow{Data=new JObject{["id"]="selected-peer",["displayName"]="Peer"}},new UserRow{Data=new JObject{["id"]="another",["displayName"]="Another"}}};
                ReplaceRoster(roster);UserList.SelectedItem=roster[0];
                ReplaceRoster(roster.AsEnumerable().Reverse().Select(row=>new UserRow{Data=(JObject)row.Data.DeepClone()}).ToList());
                ok((UserList.SelectedItem as UserRow)?.Id=="selected-peer","selected user retained after roster reorder and object replacement");
            }finally{
                // departedUsers is refilled in place rather than replaced, keeping the same
                // collection object.
                departedUsers.Clear();foreach(string id in originalDeparted)departedUsers.Add(id);
                rosterHintTimer.Stop();
                DirectoryFetch=originalFetch;Api.SetUser(originalUser);Active=originalActive;channels=originalChannels;globalPresentationAt=originalPresentationAt;channelRevision=originalRevision;closing=originalClosing;lastRosterHint=originalHint;
                selectedRosterUser=originalRosterSelection;ReplaceRoster(originalRoster);RenderChannels();if(Active!=null)RenderActive();
                // The directory timer restarts only if it was running before and the window is not
                // closing.
                if(originalDirectoryEnabled&&!closing)directoryTimer.Start();
            }
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory,"directory-sync-validation.json"),new JObject{["delayCases"]=delays,["hintCases"]=hints,["workflowCases"]=cases,["sourceSha256"]=source["sourceSha256"],["actualWpfQueueAndTimerPassed"]=true,["productionMutations"]=false}.ToString());
        }
        /// <summary>
        /// ChannelBackground is moved into a small temporary window so its GIF is on screen during
        /// the check. The test server is switched to the background-gif media state. A plain
        /// Refresh must leave the cached presentation without backgroundUrl. Only the forced
        /// RefreshPresentation(true) may apply it, without changing the active channel. Animation
        /// is detected by the image Source changing to a new object. Up to 100 polls of 20 ms
        /// (about 2 seconds) are allowed for each step.
        /// </summary>
        internal async Task CheckPresentationRefresh(){
            var oldActive=Active;var oldGlobal=globalPresentation;var oldAt=globalPresentationAt;var oldFetch=DirectoryFetch;
            var parent=(Grid)ChannelBackground.Parent;int position=parent.Children.IndexOf(ChannelBackground);
            var host=new Window{Width=300,Height=220,ShowInTaskbar=false};
            try{
                Active=new JObject{["slug"]="test",["name"]="GIF test",["canJoin"]=true,
                    ["occupants"]=new JArray()};
                globalPresentation=new JObject();globalPresentationAt=DateTime.UtcNow;
                DirectoryFetch=path=>Task.FromResult(new JObject{["channels"]=new JArray(Active.DeepClone())});
                await Api.Call("/v1/test/media-state","POST",new{state="background-gif"});await Refresh();
                if(globalPresentation["backgroundUrl"]!=null)throw new Exception("Presentation cache baseline changed.");
                parent.Children.Remove(ChannelBackground);host.Content=ChannelBackground;host.Show();
                await RefreshPresentation(true);
                for(int i=0;i<100&&ChannelBackground.Source==null;i++)await Task.Delay(20);
                if((string)globalPresentation["backgroundUrl"]!="/v1/test/background.gif"||ChannelBackground.Source==null||!ChannelBackground.IsVisible||(string)Active["slug"]!="test")throw new Exception("Global GIF not applied without channel change.");
                var frame=ChannelBackground.Source;
                for(int i=0;i<100&&frame==ChannelBackground.Source;i++)await Task.Delay(20);
                if(ReferenceEquals(frame,ChannelBackground.Source))throw new Exception("Applied global background GIF does not animate: "+AnimatedImage.Describe(ChannelBackground));
                // RenderActive is called on purpose to confirm a channel re-render does not stop
                // the running GIF.
                RenderActive();frame=ChannelBackground.Source;
                for(int i=0;i<100&&frame==ChannelBackground.Source;i++)await Task.Delay(20);
                if(ReferenceEquals(frame,ChannelBackground.Source))throw new Exception("Background refresh stopped animation.");
                File.WriteAllText(Path.Combine(Environment.CurrentDirectory,"presentation-refresh-validation.json"),new JObject{
                    ["passed"]=true,["cacheBaselineReproduced"]=true,["globalSaveBypassesCache"]=true,
                    ["actualBackgroundGifAnimates"]=true,["refreshPreservesAnimation"]=true,
                    ["channelUnchanged"]=true,["productionMutations"]=false}.ToString());
            }catch(Exception e){File.WriteAllText("presentation-failure.txt",e+"\n"+AnimatedImage.Describe(ChannelBackground));throw;}
            finally{
                // The dispatcher is yielded at Loaded priority after detaching the content and
                // again after closing. Only then is the element reinserted at its original index
                // in the Grid.
                host.Content=null;await Dispatcher.Yield(DispatcherPriority.Loaded);host.Close();await Dispatcher.Yield(DispatcherPriority.Loaded);
                if(!parent.Children.Contains(ChannelBackground))parent.Children.Insert(position,ChannelBackground);
                AnimatedImage.Stop(ChannelBackground);ChannelBackground.Tag=null;
                ChannelBackground.Source=null;
                DirectoryFetch=oldFetch;Active=oldActive;globalPresentation=oldGlobal;globalPresentationAt=oldAt;
                // The test server is returned to its default media state, and the active channel
                // is redrawn from the restored fields.
                await Api.Call("/v1/test/media-state","POST",new{state="default"});RenderActive();
            }
        }
        /// <summary>
        /// VIP name effects must animate Opacity while visible, but only when client-area animation
        /// is enabled, and must stop when the window is minimized or the label hidden. The
        /// dispatcher is drained at ContextIdle after each change before checking.
        /// </summary>
        internal async Task CheckPerformancePreservation(){
            await AnimatedImage.CheckLongAnimation();
            var label=new TextBlock{Text="VIP"};var host=new Window{Content=label,Width=300,Height=200,ShowInTaskbar=false};
            try{
                VipEffects.SetNameEffect(label,1);host.Show();Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);
                if(SystemParameters.ClientAreaAnimation&&!DependencyPropertyHelper.GetValueSource(label,OpacityProperty).IsAnimated)throw new Exception("Visible VIP animation did not resume.");
                host.WindowState=WindowState.Minimized;Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);
                if(DependencyPropertyHelper.GetValueSource(label,OpacityProperty).IsAnimated)throw new Exception("Minimized VIP animation still runs.");
                host.WindowState=WindowState.Normal;Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);
                label.Visibility=Visibility.Hidden;if(DependencyPropertyHelper.GetValueSource(label,OpacityProperty).IsAnimated)throw new Exception("Hidden VIP animation still runs.");
                label.Visibility=Visibility.Visible;
            }finally{host.Close();}
            var before=await Api.Call("/v1/test/media-counts","GET",null);
            // 16 distinct avatar URLs are loaded concurrently, then again one by one. The second
            // pass must return the same frozen objects no wider than 256 pixels. The server's
            // image count must rise by exactly 16.
            var images=await Task.WhenAll(Enumerable.Range(0,16).Select(i=>Api.LoadAvatar("/v1/test/image?cache-audit="+i)));
            for(int i=0;i<16;i++){
                var repeated=await Api.LoadAvatar("/v1/test/image?cache-audit="+i);
                if(!ReferenceEquals(images[i],repeated)||!repeated.IsFrozen||repeated.PixelWidth>256)throw new Exception("Avatar cache reuse/decode changed.");
            }
            var after=await Api.Call("/v1/test/media-counts","GET",null);
            if((int)after["images"]-(int)before["images"]!=16)throw new Exception("Avatar cache redownloaded retained entries.");
            double originalLevel=LevelMeter.Value,originalLeft=StageLeft.Value,originalRight=StageRight.Value;bool oldClosing=closing;
            try{
                // closing is forced false so FlushAudioMeters does not return early.
                // ShowLevelMeter must be on and the window not minimized, or the check fails.
                closing=false;
                // The highest values of i%97, i%89 and i%83 over 10000 steps are 96, 88 and 82
                // (for example at i=96). The single flush must show those peaks.
                for(int i=0;i<10000;i++){QueueAudioLevel(i%97);QueueStereoLevel(i%89,i%83);}
                FlushAudioMeters();
                if(LevelMeter.Value!=96||StageLeft.Value!=88||StageRight.Value!=82)throw new Exception("Coalesced meter lost peak.");
            }finally{closing=oldClosing;LevelMeter.Value=originalLevel;StageLeft.Value=originalLeft;StageRight.Value=originalRight;lock(audioMeterLock){audioMeterPending=false;queuedLevel=queuedLeft=queuedRight=0;}}
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory,"performance-preservation-validation.json"),new JObject{
                ["passed"]=true,["vipAnimationsSuspendAndResume"]=true,["distinctAvatars"]=16,
                ["loadRequestsAcrossTwoPasses"]=16,["cacheObjectsReused"]=true,
                ["backgroundDecodeFrozen"]=true,["meterBurstSamples"]=10000,
                ["allPeakValuesPreserved"]=true,["productionMutations"]=false}.ToString());
        }
    }
}
