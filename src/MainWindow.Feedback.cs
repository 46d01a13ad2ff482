/*
 * Keeps the window's feedback features in step with the signed-in account and active channel:
 * suggestions, pending polls and poll management. ApplyEventKinds turns server event kinds into
 * immediate refreshes and raises EventDataChanged. InitializeFeedback hooks that event, a timer
 * and window state changes to ReadFeedback. ReadFeedback fetches the poll list and then opens the
 * first poll not yet dismissed. feedbackWindow holds at most one feedback dialog, since
 * FeedbackDialog closes any earlier one. feedbackRevision and the session/account snapshots let
 * late responses be dropped after the user or channel changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf {
public partial class MainWindow {
 /// <summary>
 /// Setting a next* time to DateTime.MinValue makes that poll due at once. Stage and likes are
 /// fetched right away only while the window is not minimized, otherwise they wait for their own
 /// schedule.
 /// </summary>
 void ApplyEventKinds(string[]kinds){
  if(ManualOffline||closing||Api.User==null)return;
  if(kinds.Contains("presentation")||kinds.Contains("config")){presentationRevision++;globalPresentationAt=DateTime.MinValue;}
  // Five kinds can change roster content: directory, connection, config, presentation and profile.
  if(kinds.Any(k=>new[]{"directory","connection","config","presentation","profile"}.Contains(k)))RequestRosterRefresh();
  if(kinds.Contains("messages")||kinds.Contains("blocks")){nextInbox=DateTime.MinValue;PollNotifications();}
  if(kinds.Contains("stage")){nextStage=DateTime.MinValue;if(WindowState!=WindowState.Minimized)PollStage();}
  if(kinds.Contains("likes")){nextLike=DateTime.MinValue;if(WindowState!=WindowState.Minimized)PollLikes();}
  // The if guards only SyncEventProfile, which runs without being awaited. EventDataChanged is
  // raised for every call that passes the first check.
  if(kinds.Contains("profile")&&eventSync.Ready)SyncEventProfile();EventDataChanged?.Invoke(kinds);
 }
 /// <summary>
 /// eventSync.Claim must succeed before the /v1/me fetch, and eventProfileBusy stops overlapping
 /// runs. A failure is reported to eventSync only if the session version did not change meanwhile.
 /// </summary>
 async Task SyncEventProfile(){
  if(ManualOffline||eventProfileBusy||Api.User==null||!eventSync.Ready||!eventSync.Claim("profile",60000,60000,new[]{"profile"}))return;
  eventProfileBusy=true;var session=Api.SessionVersion;var id=(string)Api.User["id"];
  try{
   var r=await Api.Call("/v1/me");
   // The session and user id were captured before the await. If either changed, the result belongs
   // to another login and is discarded without completing the claim.
   if(session!=Api.SessionVersion||id!=(string)Api.User?["id"]||closing||ManualOffline)return;
   if(r["user"] is JObject u)features?.AccountChanged(u);
   eventSync.Complete("profile");
  }catch{if(session==Api.SessionVersion)eventSync.Failed("profile");}
  finally{eventProfileBusy=false;}
 }
 /// <summary>
 /// A non-null FeedbackRequest delegate replaces Api.Call for every feedback request.
 /// </summary>
 Task<JObject> FeedbackCall(string path,string method="GET",object body=null)=>FeedbackRequest==null?Api.Call(path,method,body):FeedbackRequest(path,method,body);
 void InitializeFeedback(){
  // Timer ticks, config changes and restores all start ReadFeedback. It is re-entrant only up to
  // feedbackBusy, which blocks a second fetch.
  feedbackTimer.Tick+=async(s,e2)=>await ReadFeedback();
  Loaded+=(s,e2)=>feedbackTimer.Start();
  Closed+=(s,e2)=>{feedbackTimer.Stop();CloseFeedback();};
  EventDataChanged+=kinds=>{
   if(kinds.Contains("config")){feedbackPolicy.Available();ReadFeedback();}
  };
  StateChanged+=(s,e2)=>{
   // Restoring the window forgets dismissals, so polls closed earlier are offered again.
   if(WindowState!=WindowState.Minimized){feedbackDismissed.Clear();ReadFeedback();}
  };
 }
 /// <summary>
 /// A response is current only while online, under the same session, for the same user and for the
 /// same active slug. When no channel is active the slug compares as "".
 /// </summary>
 bool FeedbackCurrent(string id,string slug){
  return !ManualOffline&&feedbackSession==Api.SessionVersion&&id==(string)Api.User?["id"]&&slug==((string)Active?["slug"]??"");
 }
 void CloseFeedback(){
  if(feedbackWindow==null)return;
  // feedbackClosing tells the dialog's Closed handler that the close was programmatic, so the poll
  // is not recorded as dismissed. The finally block clears the state even if Close throws.
  feedbackClosing=true;
  try{feedbackWindow.Close();}
  finally{
   feedbackWindow=null;
   feedbackPollId=null;
   feedbackClosing=false;
  }
 }
 async Task ReadFeedback(){
  if(ManualOffline)return;
  var id=(string)Api.User?["id"]??"";
  var slug=(string)Active?["slug"]??"";
  // A new account or session resets everything, including dismissals and the header. A slug change
  // alone resets the polls and policy but keeps dismissals.
  if(id!=feedbackAccount||feedbackSession!=Api.SessionVersion){
   feedbackSession=Api.SessionVersion;feedbackRevision++;feedbackAccount=id;feedbackScope=slug;
   feedbackEnabled=false;feedbackPolls.Clear();feedbackDismissed.Clear();CloseFeedback();
   feedbackPolicy.Reset();AdaptHeader(ActualWidth>0?ActualWidth:Width);
  }else if(slug!=feedbackScope){feedbackRevision++;feedbackScope=slug;feedbackPolls.Clear();CloseFeedback();feedbackPolicy.Reset();}
  // The resets above still run while minimized or signed out (id ""), but no request is made.
  if(closing||id==""||WindowState==WindowState.Minimized)return;
  var version=eventSync.Version("config");
  if(!feedbackBusy&&feedbackPolicy.Due(DateTime.UtcNow,id,slug,version,eventSync.Ready)){
   feedbackBusy=true;var generation=feedbackRevision;
   try{
    // The pending task is stored so OpenFeedbackPollsCore can await an in-flight read. A slug such
    // as "a b" is sent as ?slug=a%20b.
    var response=await(feedbackReadTask=FeedbackCall("/v1/feedback"+(slug!=""?"?slug="+Uri.EscapeDataString(slug):"")));
    feedbackReadError=null;
    // Any reset during the await increments feedbackRevision, which makes this response stale.
    if(generation!=feedbackRevision||!FeedbackCurrent(id,slug)||closing)return;
    var enabled=(bool?)response["suggestionsEnabled"]??false;
    feedbackPolls=((JArray)response["polls"]??new JArray()).OfType<JObject>().ToList();
    // An open poll dialog whose poll is no longer listed is closed.
    if(feedbackPollId!=null&&!feedbackPolls.Any(p=>(string)p["id"]==feedbackPollId))CloseFeedback();
    if(enabled!=feedbackEnabled){feedbackEnabled=enabled;AdaptHeader(ActualWidth>0?ActualWidth:Width);}
    // Only an explicit false channelReady counts as a failure. A missing value counts as
    // completion.
    if((bool?)response["channelReady"]==false)feedbackPolicy.Failed(DateTime.UtcNow,false);
    else feedbackPolicy.Complete(DateTime.UtcNow,id,slug,version);
   }catch(Exception e){
    if(generation==feedbackRevision){
     feedbackReadError=e.Message;
     // The second argument is true when the message contains "404" or "not found", compared
     // case-insensitively.
     feedbackPolicy.Failed(DateTime.UtcNow,e.Message.IndexOf("404",StringComparison.OrdinalIgnoreCase)>=0||e.Message.IndexOf("not found",StringComparison.OrdinalIgnoreCase)>=0);
    }
   }finally{feedbackBusy=false;feedbackReadTask=null;}
  }
  // This runs even when no fetch was due, so cached polls can still be shown.
  ShowPendingFeedback();
 }
 /// <summary>
 /// The Closed handler records a user-closed poll as dismissed. It clears the shared fields only if
 /// this is still the current window, so a newer dialog is left untouched.
 /// </summary>
 DialogWindow FeedbackDialog(string title,out StackPanel panel){
  CloseFeedback();
  var w=Dialogs.Window(this,title,540,620);panel=new StackPanel{Margin=new Thickness(18)};
  w.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  feedbackWindow=w;
  w.Closed+=(s,e2)=>{if(!feedbackClosing&&!string.IsNullOrEmpty(feedbackPollId))feedbackDismissed.Add(feedbackPollId);if(feedbackWindow==w){feedbackWindow=null;feedbackPollId=null;}};
  return w;
 }
 void FeedbackText(Panel panel,string text,int size=12)=>panel.Children.Add(new EmojiBlock{Text=text??"",FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6,8,6,8)});
 void OpenSuggestions(){
  // The account id is captured when the dialog opens, and sending under a different account is
  // refused.
  if(!feedbackEnabled||Api.User==null)return; StackPanel panel;var w=FeedbackDialog("SARAN UNTUK CYVITEC",out panel);var id=(string)Api.User["id"];
  FeedbackText(panel,"Saran Anda akan diterima oleh administrator.");var input=Dialogs.Field(panel,"Tulis saran Anda","",true);input.MaxLength=2000;input.MinHeight=140;
  // The error message "suggestions_closed" turns the menu off locally and updates the header
  // before the error is shown to the user.
  Dialogs.Action(panel,"KIRIM SARAN",async()=>{var m=input.Text.Trim();if(m.Length==0)throw new InvalidOperationException("Isi saran terlebih dahulu.");if(id!=(string)Api.User?["id"])throw new InvalidOperationException("Akun berubah.");try{await FeedbackCall("/v1/feedback/suggestions","POST",new{message=m});if(id==(string)Api.User?["id"]){w.Close();Status("Terima kasih. Saran terkirim.");}}catch(Exception e){if(e.Message=="suggestions_closed"){feedbackEnabled=false;AdaptHeader(ActualWidth);throw new InvalidOperationException("Menu SARAN sudah ditutup oleh admin.");}throw;}});
  Dialogs.Action(panel,"TUTUP",()=>{w.Close();return Task.CompletedTask;});w.Show();
 }
 async void OpenFeedbackPolls()=>await Run(OpenFeedbackPollsCore);
 async Task OpenFeedbackPollsCore(){
  // Any in-flight read is awaited, with its errors ignored, so the forced read below starts from
  // settled state.
  if(feedbackReadTask!=null)try{await feedbackReadTask;}catch{}
  // Clearing dismissals and resetting the policy makes ReadFeedback fetch now and allows every
  // poll to be shown again.
  feedbackDismissed.Clear();CloseFeedback();feedbackPolicy.Reset();await ReadFeedback();
  if(Api.User==null){Status("Silakan masuk untuk melihat polling.");return;}
  // Users with any manageable scope get the management dialog instead of voting.
  if(FeedbackScopes().Count>0){await FeedbackManagement();return;}
  // The manual call ignores other visible owned windows. If it still opens nothing, an empty-state
  // dialog follows.
  if(feedbackWindow!=null)return;ShowPendingFeedback(true);if(feedbackWindow!=null)return;
  StackPanel panel;var w=FeedbackDialog("POLLING",out panel);
  // The dialog shows the last read error when there is one, otherwise a message that no polls are
  // pending.
  FeedbackText(panel,string.IsNullOrEmpty(feedbackReadError)?"Tidak ada polling aktif yang belum Anda jawab untuk global atau CH ini.":"Polling belum dapat dimuat. "+feedbackReadError);
  Dialogs.Action(panel,"MUAT ULANG",OpenFeedbackPollsCore);Dialogs.Action(panel,"TUTUP",()=>{w.Close();return Task.CompletedTask;});w.Show();
 }
 void ShowPendingFeedback(bool manual=false){
  // Automatic display is skipped while another owned window is visible, so a poll does not pop
  // over an open dialog.
  if(ManualOffline||closing||Api.User==null||WindowState==WindowState.Minimized||feedbackWindow!=null||!manual&&OwnedWindows.OfType<Window>().Any(o=>o.IsVisible))return;
  var poll=feedbackPolls.FirstOrDefault(p=>!feedbackDismissed.Contains((string)p["id"]??""));
  if(poll==null)return;
  ShowFeedbackPoll(poll);
 }
 List<Tuple<string,string>> FeedbackScopes(){
  // The global scope ("") is offered to admins or when any channel grants poll_global. Each
  // joinable channel is offered when the user is an admin or that channel grants poll_channel.
  var admin=((JArray)Api.User?["roles"]??new JArray()).Any(x=>(string)x=="admin");
  var result=new List<Tuple<string,string>>();
  if(admin||ChannelSnapshot.Any(c=>Features.Permission(c,"poll_global")))result.Add(Tuple.Create("","GLOBAL · Semua pengguna"));
  result.AddRange(ChannelSnapshot.Where(c=>(bool?)c["canJoin"]==true&&(admin||Features.Permission(c,"poll_channel"))).Select(c=>Tuple.Create((string)c["slug"],(string)c["name"])));
  return result;
 }
 internal async void OpenChannelPolling(JObject channel)=>await Run(()=>FeedbackManagement((string)channel["slug"]));
 async void OpenFeedbackManagement()=>await Run(()=>FeedbackManagement());
 /// <summary>
 /// Every refresh rebuilds the whole dialog through FeedbackDialog. When selected is null or not
 /// found, the first scope is used.
 /// </summary>
 async Task FeedbackManagement(string selected=null){
  var scopes=FeedbackScopes();if(scopes.Count==0||Api.User==null)return;
  var scope=scopes.FirstOrDefault(s=>s.Item1==selected)??scopes[0];
  var id=(string)Api.User["id"];
  StackPanel panel;var w=FeedbackDialog("KELOLA POLLING",out panel);
  var picker=new ComboBox{ItemsSource=scopes,DisplayMemberPath="Item2",SelectedItem=scope,Margin=new Thickness(6),MinHeight=36};panel.Children.Add(picker);
  // Picking another scope reopens the dialog for it. Errors go to the current dialog.
  picker.SelectionChanged+=async(s,e2)=>{if(picker.SelectedItem is Tuple<string,string> n)try{await FeedbackManagement(n.Item1);}catch(Exception ex){w.ReportError(ex.Message);}}; 
  var t=Dialogs.Field(panel,"Judul / pertanyaan");t.MaxLength=500;
  var d=Dialogs.Field(panel,"Deskripsi","",true);d.MaxLength=3000;
  // Enumerable.Range(2,9) gives choice counts 2 through 10, with 3 selected by default.
  var count=new ComboBox{ItemsSource=Enumerable.Range(2,9).ToArray(),SelectedItem=3,Margin=new Thickness(6)};
  FeedbackText(panel,"Jumlah pilihan");panel.Children.Add(count);
  var options=new StackPanel();panel.Children.Add(options);var fields=new List<TextBox>();
  // Existing texts are kept by position. Going from 4 to 3 drops D, and going from 3 to 5 adds
  // empty D and E.
  Action rebuild=()=>{var old=fields.Select(f=>f.Text).ToArray();options.Children.Clear();fields.Clear();for(var i=0;i<(int)count.SelectedItem;i++){var f=Dialogs.Field(options,"Pilihan "+(char)('A'+i),i<old.Length?old[i]:"");f.MaxLength=200;fields.Add(f);}};
  count.SelectionChanged+=(s,e2)=>rebuild();rebuild();
  Dialogs.Action(panel,"TERBITKAN POLLING",async()=>{
   if(id!=(string)Api.User?["id"]||feedbackWindow!=w)return;
   var values=fields.Select(f=>f.Text.Trim()).ToArray();
   // Options must be non-empty and distinct after trimming, with a case-sensitive comparison.
   if(t.Text.Trim().Length==0||values.Any(string.IsNullOrEmpty)||values.Distinct().Count()!=values.Length)throw new InvalidOperationException("Isi judul dan pilihan yang berbeda.");
   // The global scope is sent with a null slug.
   await FeedbackCall("/v1/feedback/polls","POST",new{title=t.Text.Trim(),description=d.Text.Trim(),options=values,slug=scope.Item1==""?null:scope.Item1});
   if(id==(string)Api.User?["id"]&&feedbackWindow==w)await FeedbackManagement(scope.Item1);
  });
  var results=new StackPanel();panel.Children.Add(results);
  Dialogs.Action(panel,"SEGARKAN HASIL",()=>FeedbackManagement(scope.Item1));
  Dialogs.Action(panel,"TUTUP",()=>{w.Close();return Task.CompletedTask;});w.Show();
  try{
   // Results are loaded after the dialog is shown and are ignored if the dialog was replaced or
   // the account changed.
   var response=await FeedbackCall("/v1/feedback/polls/manage"+(scope.Item1!=""?"?slug="+Uri.EscapeDataString(scope.Item1):""));
   if(feedbackWindow!=w||id!=(string)Api.User?["id"])return;
   foreach(var poll in ((JArray)response["polls"]??new JArray()).OfType<JObject>()){
   var box=new StackPanel{Margin=new Thickness(0,12,0,12)};results.Children.Add(box);
   FeedbackText(box,(string)poll["question"],15);var active=(bool?)poll["active"]??false;
   FeedbackText(box,active?"AKTIF":"DITUTUP");
   var labels=((JArray)poll["options"]??new JArray()).ToArray();
   // Votes are matched to options by zero-based choice index. An option with no result row shows
   // 0.
   for(var i=0;i<labels.Length;i++){var index=i;var vote=((JArray)poll["results"]??new JArray()).OfType<JObject>().FirstOrDefault(r=>(int?)r["choice"]==index);FeedbackText(box,((char)('A'+i))+". "+(string)labels[i]+" · "+((int?)vote?["votes"]??0)+" suara");}
   // The button sends the opposite of the current active flag, then reloads the dialog if it is
   // still current.
   Dialogs.Action(box,active?"TUTUP POLLING":"AKTIFKAN",async()=>{if(id!=(string)Api.User?["id"])return;await FeedbackCall("/v1/feedback/polls/"+Uri.EscapeDataString((string)poll["id"]),"PUT",new{active=!active});if(feedbackWindow==w&&id==(string)Api.User?["id"])await FeedbackManagement(scope.Item1);});
   Dialogs.Action(box,"ARSIPKAN",async()=>{if(id!=(string)Api.User?["id"])return;await FeedbackCall("/v1/feedback/polls/"+Uri.EscapeDataString((string)poll["id"]),"PUT",new{archive=true});if(feedbackWindow==w&&id==(string)Api.User?["id"])await FeedbackManagement(scope.Item1);});
  }}catch(Exception e){if(feedbackWindow==w)w.ReportError(e.Message);}
 }
}}
