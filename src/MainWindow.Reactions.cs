/*
 * Polls the active channel's stage reactions and the user's like events on a timer and turns them
 * into StageEffects animations. It also sends the user's own stage reactions, gates voice
 * transmission from microphone levels, and renders the multi-speaker strip and the channel policy
 * icons. The polls and sends share one scope: reactionUser, reactionSlug and reactionGeneration.
 * When the user id or the active slug changes, ResetReactions bumps the generation, so responses
 * still awaited from the old scope are dropped. CheckFeedback is a self-check that runs the
 * feedback read policy and dialogs against a stubbed FeedbackRequest.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using Cyvitec.Windows.Controls;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Newtonsoft.Json;

namespace Cyvitec.Wpf {
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Runs FeedbackReadPolicy against a fixed UTC clock, then drives the feedback dialogs with
        /// FeedbackRequest swapped for an in-memory stub, checking each step with Expect. On
        /// success it writes feedback-validation.json to the current directory, and the finally
        /// block restores the stub, the dialog and the capture directory.
        /// </summary>
        internal async Task CheckFeedback() {
            var policy=new FeedbackReadPolicy();
            var start=new DateTime(2026,10,20,0,0,0,DateTimeKind.Utc);
            // The first read is due at startup, and Complete records it as done for account "a",
            // scope "150" and version 1; the following checks are all measured against that
            // record.
            Expect(policy.Due(start,"a","150",1,true),"startup");policy.Complete(start,"a","150",1);
            Expect(!policy.Due(start.AddSeconds(1),"a","150",2,true),"burst guard");
            Expect(!policy.Due(start.AddDays(1),"a","150",1,true),"healthy stream has no periodic read");
            Expect(policy.Due(start.AddMinutes(5),"a","150",1,false),"offline fallback");
            Expect(policy.Due(start.AddSeconds(2),"a","140",1,true),"scope change");
            Expect(policy.Due(start.AddSeconds(2),"b","150",1,true),"account change");
            // Failed with true marks feedback as unsupported, so even a day later nothing is due
            // until Available turns support back on.
            policy.Failed(start,true);Expect(!policy.Due(start.AddDays(1),"a","150",2,true),"unsupported disabled");policy.Available();
            Expect(policy.Due(start.AddDays(1),"a","150",2,true),"config enables support");
            var capture=DialogWindow.CaptureDirectory;DialogWindow.CaptureDirectory=Path.Combine(Environment.CurrentDirectory,"feedback-captures");
            // Poll fixture with three options; DeepClone gives each stubbed read its own copy.
            int reads=0,answers=0;var poll=new JObject{["id"]="11111111-1111-4111-8111-111111111111",["question"]="Bagaimana Cyvitec ke depan?",["description"]="Pilih salah satu arah pengembangan.",["options"]=new JArray("Utamakan kualitas audio","Tambahkan fitur komunitas","Sederhanakan tampilan"),["slug"]=null};
            try{
                Api.SetUser(new JObject{["id"]="feedback-fixture",["roles"]=new JArray("user")});Active=new JObject{["slug"]="150"};eventSync.SetReady(true);
                // The stub counts GET-style reads and answer POSTs separately; an answer must
                // carry choice 1, the index of the second radio button checked below.
                FeedbackRequest=(path,method,body)=>{if(method=="POST"&&path.EndsWith("/answer")){answers++;Expect((int)JObject.FromObject(body)["choice"]==1,"selected choice index");return Task.FromResult(new JObject{["ok"]=true});}reads++;return Task.FromResult(new JObject{["channelReady"]=true,["suggestionsEnabled"]=true,["polls"]=new JArray(poll.DeepClone())});};
                await ReadFeedback();Expect(reads==1&&feedbackEnabled&&feedbackWindow!=null,"initial config and pending popup");await ReadFeedback();Expect(reads==1,"no duplicate feedback read");
                // Checking the second option and clicking KIRIM only moves to a confirmation step,
                // so answers stays 0; only the OK button in the last inner panel sends the vote.
                var panel=(StackPanel)((ScrollViewer)feedbackWindow.Content).Content;panel.Children.OfType<StackPanel>().First().Children.OfType<RadioButton>().ElementAt(1).IsChecked=true;panel.Children.OfType<Button>().First(b=>(string)b.Content=="KIRIM").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Expect(answers==0,"selection and KIRIM do not submit");panel.Children.OfType<StackPanel>().Last().Children.OfType<Button>().First(b=>(string)b.Content=="OK").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Expect(answers==1&&feedbackWindow==null,"only final OK submits once");OpenSuggestions();Expect(feedbackWindow!=null,"suggestion form");CloseFeedback();
                // The first read is left hanging on a TaskCompletionSource while the slug switches
                // from 150 to 140, so its late response belongs to the old scope and must be
                // dropped.
                var pending=new TaskCompletionSource<JObject>();feedbackPolicy.Reset();FeedbackRequest=(path,method,body)=>pending.Task;var reading=ReadFeedback();Active=new JObject{["slug"]="140"};await ReadFeedback();
                pending.SetResult(new JObject{["channelReady"]=true,["suggestionsEnabled"]=true,["polls"]=new JArray(poll.DeepClone())});await reading;Expect(feedbackPolls.Count==0&&feedbackWindow==null,"old scope response discarded");
                // Both of these calls open the polls explicitly from the menu. A normal user with
                // no polls still sees the POLLING empty state, and an admin gets KELOLA POLLING.
                FeedbackRequest=(path,method,body)=>Task.FromResult(new JObject{["suggestionsEnabled"]=true,["polls"]=new JArray()});await OpenFeedbackPollsCore();Expect(feedbackWindow!=null&&feedbackWindow.Title=="POLLING","explicit menu shows empty state");CloseFeedback();
                Api.SetUser(new JObject{["id"]="feedback-admin",["roles"]=new JArray("admin")});await OpenFeedbackPollsCore();Expect(feedbackWindow!=null&&feedbackWindow.Title=="KELOLA POLLING","admin POLLING opens management even without pending votes");CloseFeedback();File.WriteAllText("feedback-validation.json",new JObject{["passed"]=true,["healthyEventStreamSilent"]=true,["fallbackFiveMinutes"]=true,["confirmationBeforeSubmit"]=true,["staleScopeDiscarded"]=true,["suggestionForm"]=true}.ToString());
            } finally {CloseFeedback();FeedbackRequest=null;DialogWindow.CaptureDirectory=capture;}
        }
        private void InitializeReactions()
        {
            // StageEffects playback events start and stop the stage sound, and volume changes are
            // forwarded to effect playback.
            StageEffects.PlaybackPreparing+=StartStageSound;
            StageEffects.PlaybackStopped+=StopStageSound;
            AudioControlsChanged+=SyncEffectPlaybackVolumes;
            Closed+=(_,__)=>reactionSounds.Dispose();
            // Each tick first resets the scope if the user or slug changed, then skips polling
            // while offline, closing, logged out or minimized. The polls are not awaited; their
            // busy flags stop overlapping calls.
            reactionTimer.Tick+=(_,__)=>{if(reactionUser!=(string)Api.User?["id"] || reactionSlug!=(string)Active?["slug"])ResetReactions();if(ManualOffline || closing || Api.User==null||WindowState==WindowState.Minimized)return;PollStage();PollLikes();};
            Loaded+=(_,__)=>reactionTimer.Start();Closed+=(_,__)=>reactionTimer.Stop();
            // Minimizing clears running effects. Restoring zeroes both schedules so the polls run
            // at once instead of waiting out a 60-second delay.
            StateChanged+=(_,__)=>{if(WindowState==WindowState.Minimized){StageEffects.Reset();return;}nextStage=nextLike=DateTime.MinValue;if(!closing && !ManualOffline && Api.User!=null){PollStage();PollLikes();}};
        }
        private void ResetReactions()
        {
            // The generation bump invalidates in-flight responses. The stage cursor always resets
            // because stage actions are fetched per channel slug. The like cursor resets only on a
            // user change, since the likes URL carries no slug.
            bool userChanged=reactionUser!=(string)Api.User?["id"];reactionGeneration++;reactionUser=(string)Api.User?["id"];reactionSlug=(string)Active?["slug"];stageAfter="0";stageSince=null;if(userChanged){likeAfter="0";likeSince=null;}seenStage.Clear();pendingStage.Clear();stageFailures=likeFailures=0;stageRetry=likeRetry=nextLike=nextStage=DateTime.MinValue;StageEffects.Reset();
        }
        /// <summary>
        /// Backoff is 1 s × 2^min(failures,5), capped at 30 s: 1 failure gives 2 s, 3 gives 8 s,
        /// and 5 or more gives 32 s, capped to 30 s.
        /// </summary>
        private static DateTime ReactionRetry(int failures)=>DateTime.UtcNow.AddMilliseconds(Math.Min(30000,1000*Math.Pow(2,Math.Min(failures,5))));
        private async Task PollStage()
        {
            // Audio-record rooms get no stage polling. Epoch, slug and the event-sync version are
            // captured before the await so that changes made during the call can be detected
            // afterwards.
            if(ManualOffline)return;if(reactionUser!=(string)Api.User?["id"] || reactionSlug!=(string)Active?["slug"])ResetReactions();if(Api.User==null||stageBusy||Active==null||(string)Active["roomType"]=="audio_record"||DateTime.UtcNow<stageRetry||DateTime.UtcNow<nextStage)return;stageBusy=true;int epoch=reactionGeneration;string slug=reactionSlug;long hint=eventSync.Version("stage");
            try
            {
                var list=await Api.Call("/v1/channels/"+Uri.EscapeDataString(slug)+"/stage-actions?after="+Uri.EscapeDataString(stageAfter)+(stageSince==null?"":"&since="+Uri.EscapeDataString(stageSince)));
                // If the scope changed while awaiting, the response is dropped before any cursor
                // is touched.
                if(epoch!=reactionGeneration || slug!=(string)Active?["slug"])return;
                if(list["nextSince"]!=null)stageSince=(string)list["nextSince"];
                if(list["nextAfter"]!=null)stageAfter=(string)list["nextAfter"];
                foreach(JObject action in (JArray)list["events"]??new JArray()){
                    // When the server sends no nextAfter, the cursor steps through each event id
                    // in turn and ends on the last one.
                    if(list["nextAfter"]==null)stageAfter=(string)action["id"];int actionCode=((int?)action["action"]??0);int pendingCount;DateTime at;
                    if((string)action["senderId"]==(string)Api.User?["id"] && pendingStage.TryGetValue(actionCode,out pendingCount) && pendingCount>0)continue; // Echo from POST response
                    if(seenStage.Remove((string)action["id"]))continue; // Duplicate poll after POST response
                    // createdAt is parsed round-trip and converted to UTC; a missing or
                    // unparseable value falls back to the current time.
                    StageEffects.Push(new StageReactionEvent{Action=actionCode,Sender=(string)action["senderName"],ReceivedAt=DateTime.TryParse((string)action["createdAt"],null,DateTimeStyles.RoundtripKind,out at)?at.ToUniversalTime():DateTime.UtcNow});
                }
                // If the event-sync version is unchanged and fewer than 30 events came back, the
                // next poll waits 60 s when the event stream is ready and a since token is held,
                // and 2 s otherwise. A version change or 30 or more events sets MinValue, so the
                // next tick polls again right away.
                stageFailures=0;stageRetry=DateTime.MinValue;nextStage=hint==eventSync.Version("stage") && (((JArray)list["events"])?.Count??0)<30?DateTime.UtcNow.AddSeconds((eventSync.Ready && stageSince!=null)?60:2):DateTime.MinValue;
            }catch(ApiRateLimitException rate){stageRetry=rate.RetryAt;}catch(Exception e){stageRetry=ReactionRetry(++stageFailures);if(stageFailures==1)AudioDiagnostics.Write("visual-stage-poll-error",new JObject{["errorType"]=e.GetType().Name,["code"]=Regex.IsMatch(e.Message??"","^[a-z0-9_]{1,80}$")?e.Message:""});}finally{stageBusy=false;}
        }
        private async Task PollLikes()
        {
            // Same guards as PollStage, but likes need no active channel. The response check below
            // compares only the epoch, not the slug.
            if(ManualOffline)return;if(reactionUser!=(string)Api.User?["id"] || reactionSlug!=(string)Active?["slug"])ResetReactions();if(Api.User==null||likeBusy||DateTime.UtcNow<likeRetry||DateTime.UtcNow<nextLike)return;likeBusy=true;int epoch=reactionGeneration;long hint=eventSync.Version("likes");
            try
            {
                var list=await Api.Call("/v1/likes/events?after="+Uri.EscapeDataString(likeAfter)+(likeSince==null?"":"&since="+Uri.EscapeDataString(likeSince)));
                if(epoch!=reactionGeneration)return;
                if(list["nextSince"]!=null)likeSince=(string)list["nextSince"];
                // Each like moves the cursor to its own id, queues an incoming like effect and
                // shows the sender and running total in the status bar.
                foreach(JObject like in (JArray)list["events"]??new JArray()){likeAfter=(string)like["id"];StageEffects.Push(new StageReactionEvent{Like=true,Sender=(string)like["senderName"]});Status((string)like["senderName"]+" mengirim like · total "+(string)like["likeCount"]);}
                // Same scheduling as stage polling but with a 20-event threshold and a 5-second
                // short delay.
                likeFailures=0;likeRetry=DateTime.MinValue;nextLike=hint==eventSync.Version("likes") && (((JArray)list["events"])?.Count??0)<20?DateTime.UtcNow.AddSeconds((eventSync.Ready && likeSince!=null)?60:5):DateTime.MinValue;
            }catch(ApiRateLimitException rate){likeRetry=rate.RetryAt;}catch(Exception e){likeRetry=ReactionRetry(++likeFailures);if(likeFailures==1)AudioDiagnostics.Write("visual-like-poll-error",new JObject{["errorType"]=e.GetType().Name,["code"]=Regex.IsMatch(e.Message??"","^[a-z0-9_]{1,80}$")?e.Message:""});}finally{likeBusy=false;}
        }
        /// <summary>
        /// Only one send runs at a time; a second call returns silently, and a call outside the
        /// current channel scope throws. If a failure occurs after the effect was pushed, the catch
        /// cancels it and rethrows.
        /// </summary>
        internal async Task SendStageReaction(JObject channel,int action)
        {
            if(reactionUser!=(string)Api.User?["id"] || reactionSlug!=(string)Active?["slug"])ResetReactions();string slug=(string)channel["slug"];
            if(reactionPending)return;if(!IsCurrentReactionScope())throw new InvalidOperationException("Masuk ke channel terlebih dahulu.");
            // While a send is in flight, pendingStage counts it per action code, so polled echoes
            // from this user with that code are skipped. The finally decrements the count, floored
            // at 0, and only if the scope has not been reset.
            reactionPending=true;int epoch=reactionGeneration;StageReactionEvent pending=null;int previousPending;pendingStage[action]=pendingStage.TryGetValue(action,out previousPending)?previousPending+1:1;
            try
            {
                JObject result;
                // A not_in_channel error while still in scope triggers one Presence call and a
                // single retry. If Presence leaves the scope, the send ends quietly.
                try{result=await Api.Call("/v1/channels/"+Uri.EscapeDataString(slug)+"/stage-actions","POST",new{action});}catch(InvalidOperationException error) when(error.Message=="not_in_channel" && IsCurrentReactionScope()){await Presence();if(!IsCurrentReactionScope())return;result=await Api.Call("/v1/channels/"+Uri.EscapeDataString(slug)+"/stage-actions","POST",new{action});}
                if(epoch!=reactionGeneration || slug!=(string)Active?["slug"])return;
                // The effect is pushed only after the server accepts the reaction and the scope is
                // still current.
                pending=StageEffects.Push(new StageReactionEvent{Action=action,Sender=(string)Api.User?["displayName"]});
                // Recording the returned id lets the later poll that contains it be skipped
                // exactly once, via seenStage.Remove.
                var eventId=(string)result["event"]?["id"];if(eventId!=null)seenStage.Add(eventId);Status("Reaksi terkirim.");
            }
            catch{if(pending!=null)StageEffects.Cancel(pending);throw;}
            finally{reactionPending=false;if(epoch==reactionGeneration)pendingStage[action]=Math.Max(0,(pendingStage.TryGetValue(action,out previousPending)?previousPending:1)-1);}
        }
        /// <summary>
        /// Shows an outgoing like effect for the target locally, without any network call.
        /// </summary>
        internal void ShowSentLike(string target)=>StageEffects.Push(new StageReactionEvent{Like=true,Outgoing=true,Target=target});
        /// <summary>
        /// The voice client, the recorder and the recorder probe all feed the same level handler;
        /// probe errors are shown on the UI thread unless the window is closing.
        /// </summary>
        private void InitializeVoiceActivation(){Voice.MicrophoneLevel+=OnVoiceLevel;recorder.MicrophoneLevel+=OnVoiceLevel;recorderProbe.Level+=level=>OnVoiceLevel(level);recorderProbe.Error+=message=>Dispatcher.BeginInvoke(new Action(()=>{if(!closing)Status(message);}));}
        private void OnVoiceLevel(double level)
        {
            // Grant and channel are captured on the calling thread. The dispatched work drops the
            // level if either has changed since, or if the mode is no longer voice.
            var grant=Voice.Grant;var channel=Voice.ChannelSlug;
            Dispatcher.BeginInvoke(new Action(async()=>{if(Settings.Mode!="voice" || closing || !ReferenceEquals(grant,Voice.Grant) || channel!=Voice.ChannelSlug)return;await ApplyVoiceLevel(level,DateTime.UtcNow);}));
        }
        private async Task ApplyVoiceLevel(double level,DateTime now)
        {
            if(Settings.Mode!="voice" || closing)return;
            // When transmitting is not allowed or the recorder is playing, waiting or stopping,
            // the gate is reset and any wanted transmission is stopped.
            if(!(CanTx() && !recorder.Playing && !recorder.Waiting && !stoppingRecord))
            {
                voiceGate.Reset();
                if(desiredTx)StopTx();
                return;
            }
            // The gate applies the threshold and hold time; only changes in its result start or
            // stop transmission, so repeated levels on the same side do nothing.
            bool activate=voiceGate.Update(level,Settings.VoiceThreshold,now,Settings.VoiceHoldMs);
            if(activate && !desiredTx)await Run(StartTx);
            else if(!activate && desiredTx)StopTx();
        }
        private void ConfigureRecorderVoice()
        {
            // The probe runs only in voice mode on an idle recorder; otherwise it is disposed.
            if(closing || !IsRecorder || Settings.Mode!="voice" || recorder.Recording || recorder.Playing || recorder.Waiting || stoppingRecord){recorderProbe.Dispose();return;}
            // After a failed start, retries wait 5 seconds.
            if(DateTime.UtcNow<recorderProbeRetry)return;
            try{recorderProbe.Start(Voice.InputDevice,Voice.NoiseSuppression,Voice.AutomaticGain,Voice.OutputDevice);recorderProbeRetry=DateTime.MinValue;}catch(Exception e){recorderProbeRetry=DateTime.UtcNow.AddSeconds(5);Status("Mikrofon: " + e.Message);}
        }
        private void UpdateMultiStage()
        {
            // The strip is created once and reused.
            if(multiStageStrip==null){
                multiStageStrip=new MultiStageStrip{
                    HorizontalAlignment=HorizontalAlignment.Stretch,
                    VerticalAlignment=VerticalAlignment.Top,
                    Margin=new Thickness(60,0,60,0)
                };
                SpeakerHost.Children.Add(multiStageStrip);
            }
            string slug=(string)Active?["slug"];
            // On a channel change the strip is cleared and scrolled back so the previous channel's
            // speakers do not linger.
            if(multiStageSlug!=slug){
                multiStageStrip.Render(new JObject[0],88,Api.MediaUrl,_=>{});
                multiStageStrip.ScrollToHorizontalOffset(0);
                multiStageSlug=slug;
            }
            // A recorder shows no stage. Departed users are filtered out, and each transmitter is
            // replaced by the occupant with the same id, or by Api.User for self, or kept as
            // given.
            var stage=(IsRecorder?new JObject[0]:Voice.StageTransmitters())
                .Where(p=>!departedUsers.Contains((string)p["id"]))
                .Select(p=>((JArray)(Active?["occupants"]??new JArray())).OfType<JObject>().FirstOrDefault(u=>(string)u["id"]==(string)p["id"])??((string)p["id"]==(string)Api.User?["id"]?Api.User:p))
                .ToArray();
            // Entries for which ParticipantRules.Jingle is true take the channel logo as their avatar.
            foreach(var speaker in stage)if(ParticipantRules.Jingle(speaker))speaker["avatarUrl"]=Active?["logoUrl"]?.DeepClone();
            stageTransmitterCount=stage.Length;
            // Avatars are 64 on the landing layout and 88 otherwise; the strip height adds 60 to
            // that below.
            double avatar=StageLanding?64:88;
            bool combined=multiStageStrip.Render(
                stage,
                avatar,
                Api.MediaUrl,
                p=>features.SpeakerCard(new UserRow{Data=p})
            );
            multiStageStrip.Height=avatar+60;
            // When Render reports a combined layout, the single-speaker avatar frame and caption
            // are hidden.
            SpeakerAvatarFrame.Visibility=combined?Visibility.Hidden:Visibility.Visible;
            if(combined)SpeakerCaption.Visibility=Visibility.Hidden;
            StageVisualizer.Visibility=System.Windows.Visibility.Visible;
            StageVisualizer.Combined=combined;
        }
        private void FilterDepartures(JObject channel,bool authoritative)
        {
            // Channels without an occupants array are left untouched.
            var occupants=channel?["occupants"] as JArray;if(occupants==null)return;
            var ids=new HashSet<string>(occupants.OfType<JObject>().Select(p=>(string)p["id"]));
            // An authoritative snapshot forgets departed ids that are no longer listed.
            if(authoritative)departedUsers.RemoveWhere(id=>!ids.Contains(id));
            // While a private room is active, departed users are not removed from the occupant
            // list.
            if((bool?)channel["privateRoom"]?["active"]?? false)return;
            // ToList snapshots the matches before Remove changes the channel's JSON array in
            // place.
            foreach(var departed in occupants.OfType<JObject>().Where(p=>departedUsers.Contains((string)p["id"])).ToList())departed.Remove();
        }
        private void RenderPolicyIndicators()
        {
            string[] keys={"autoTxBlock","autoRxBlock","citizensOnly","moveTalkingFirst","noInterrupt"};
            string[] labels={"Blokir TX otomatis","Blokir RX otomatis","Khusus warga","Pembicara di atas","Dilarang menyela"};
            // The signature joins the enabled keys in order, for example
            // "autoTxBlock|noInterrupt"; if it is unchanged, the icons are not rebuilt. The labels
            // array is matched to the keys by index.
            string signature=String.Join("|",keys.Where(key=>(bool?)Active?["policy"]?[key]?? false));
            if(signature==policyIndicatorKey)return;policyIndicatorKey=signature;ChannelPolicyIndicators.Children.Clear();
            // The first icon gets no left margin and each later one gets 7.
            for(int index=0;index<keys.Length;index++)if((bool?)Active?["policy"]?[keys[index]]?? false)
                ChannelPolicyIndicators.Children.Add(new ChannelPolicyIcon(keys[index]){ToolTip=labels[index],Margin=new Thickness(ChannelPolicyIndicators.Children.Count==0?0:7,0,0,0)});
        }
    }
}
