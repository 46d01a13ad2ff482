/*
 * Handles the window's move between a manual offline mode and a live connection, and keeps the
 * voice link and its roster alive once connected. DisconnectToOffline saves the account card,
 * tears down streams and timers, and leaves the channel; ConnectFromOffline reverses this, and on
 * failure it puts the same offline state back. BeginTransportRecovery and BeginVoiceRouteChange
 * each start RecoverTransport. The shared transportRecovery token makes sure only one recovery
 * loop runs at a time. SupplementRealtimeRoster merges live voice participants into the server's
 * occupant list, and an update timer drives CheckWpfUpdate, which accepts a release only after
 * IsNewWpfRelease validates it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Cyvitec.Wpf {
public partial class MainWindow : Window {
    /// <summary>
    /// Runs the radio stage check twice, once with a non-landing room and once with a landing room.
    /// Dialogs are redirected into capture records under a "stage-clicks" folder, and the finally
    /// block restores both Active and the previous capture directory even when a check throws.
    /// </summary>
    internal async Task CheckRadioLogoClick(){
        string prior=DialogWindow.CaptureDirectory;
        DialogWindow.CaptureDirectory=Path.Combine(Environment.CurrentDirectory,"stage-clicks");
        var original=Active;
        try{
            foreach(bool landing in new[]{false,true}){
                Active=new JObject{["slug"]="radio-click",["name"]="Radio click",["isLandingRoom"]=landing,["broadcastMode"]=true,["roomType"]="ptt"};
                ConfigureStageHeading();
                if(StageHeading.TextAlignment!=TextAlignment.Center)throw new Exception("Radio heading is not centered");
                DialogWindow.CaptureRecords.Clear();
                ChannelMenu_Click(StageMenuButton,new RoutedEventArgs(ButtonBase.ClickEvent));
                // The 320 ms wait gives the delayed single-click action time to fire. The check
                // relies on that delay being shorter than 320 ms.
                await Task.Delay(320);
                if(!DialogWindow.CaptureRecords.ContainsKey("AKSI PANGGUNG"))throw new Exception("Radio single click must open reactions");
                DialogWindow.CaptureRecords.Clear();
                ChannelMenu_Click(StageMenuButton,new RoutedEventArgs(ButtonBase.ClickEvent));
                // The double click follows the click at once. The capture must then hold exactly
                // one record and no reactions record, which proves the pending single-click action
                // was cancelled.
                Stage_DoubleClick(StageMenuButton,new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left){RoutedEvent=Control.MouseDoubleClickEvent});
                await Task.Delay(320);
                if(DialogWindow.CaptureRecords.ContainsKey("AKSI PANGGUNG")||DialogWindow.CaptureRecords.Count!=1)throw new Exception("Double click must cancel delayed reactions and show profile");
            }
        }finally{Active=original;DialogWindow.CaptureDirectory=prior;}
    }
    /// <summary>
    /// Builds one channel with one idle occupant and one transmitting occupant, then renders the
    /// window at 1180x760. Every 8x8 ellipse in the channel list is collected, and the check
    /// expects exactly two, each with a right margin of 8 and with the two expected fills between
    /// them. A PNG snapshot is written to the current directory.
    /// </summary>
    internal void CheckIconDirectory() {
        Settings.ExpandChannels=true;directoryPaused=false;
        Api.SetUser(new JObject{["id"]="icon-fixture",["roles"]=new JArray("admin")});
        channels=new List<ChannelRow>{new ChannelRow{Data=new JObject{["slug"]="icons",["name"]="CYVITEC MUSIK",["channelCode"]="RADIO",["channelHome"]=true,
            ["occupants"]=new JArray{ new JObject{["id"]="idle",["displayName"]="Diam",["transmitting"]=false}, new JObject{["id"]="tx",["displayName"]="Sedang TX",["transmitting"]=true} }}}};
        // Measure, Arrange and UpdateLayout must run before the tree walk, because list item
        // visuals exist only after layout.
        RenderChannels();var root=(FrameworkElement)Content;root.Measure(new Size(1180,760));root.Arrange(new Rect(0,0,1180,760));root.UpdateLayout();
        var dots=new List<System.Windows.Shapes.Ellipse>();
        // Depth-first recursion over visual children, so ellipses nested inside item templates are
        // also found.
        void Visit(DependencyObject node){if(node is System.Windows.Shapes.Ellipse e&&e.Width==8&&e.Height==8)dots.Add(e);
            for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)Visit(VisualTreeHelper.GetChild(node,i));}
        Visit(ChannelList);
        if(dots.Count!=2||dots.Any(d=>d.Margin.Right!=8)||!dots.Any(d=>d.Fill.ToString()=="#FF286693")||!dots.Any(d=>d.Fill.ToString()=="#FF55F3FF"))throw new Exception("Actual directory dot template differs from Electron");
        // At 96 DPI one pixel equals one device-independent unit, so the bitmap covers exactly the
        // arranged 1180x760 area.
        var bitmap=new RenderTargetBitmap(1180,760,96,96,PixelFormats.Pbgra32);bitmap.Render(root);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var file=File.Create("directory-icons.png"))encoder.Save(file);
    }
    /// <summary>
    /// Starts or stops automatic transmission to match the current channel and grant. The
    /// startingBroadcast flag stops overlapping starts while StartTransmit is awaited.
    /// </summary>
    private async Task SyncBroadcast(){
        if(startingBroadcast||ManualOffline||closing||!Voice.Connected||!Features.BroadcastRoom(Active))return;
        // A channel autoBroadcast value, when present, overrides the grant's. For example, channel
        // false with grant true gives false; channel missing with grant true gives true. A monitor
        // grant or a "busy" presence always blocks broadcasting.
        bool shouldBroadcast=((bool?)Voice.Grant?["monitor"])!=true&&((bool?)Active?["canJoin"])==true&&((bool?)Active?["canPublish"])==true
            &&((bool?)Voice.Grant?["permissions"]?["canPublish"])==true&&(((bool?)Active?["autoBroadcast"])??(bool?)Voice.Grant?["autoBroadcast"])==true
            &&(string)Api.User?["presenceStatus"]!="busy";
        if(!shouldBroadcast){if(Voice.Transmitting)StopTx();return;}
        // The channel revision is captured so a channel change during the await can be detected.
        if(Voice.Transmitting)return;int revision=channelRevision;startingBroadcast=true;
        // If the user went offline or the channel changed while transmission was starting, the new
        // transmission is stopped instead of being announced.
        try{await Voice.StartTransmit(true);if(ManualOffline||revision!=channelRevision){Voice.StopTransmit();return;}await Presence();UpdateControls();}
        catch(Exception e){Voice.StopTransmit();Status("Broadcaster: " + e.Message);}
        finally{startingBroadcast=false;}
    }
    internal void SetRecorderProcessing(StereoInputSettings value){recorder.InputProcessing=value;}
    /// <summary>
    /// Null settings fall back to defaults. The same normalized instance goes to both voice and the
    /// recorder so they process input identically.
    /// </summary>
    private void ApplyInputProcessing() {
        var processing=(Settings.InputProcessing??new StereoInputSettings()).Normalized();
        Voice.InputProcessing=processing;recorder.InputProcessing=processing;
    }
    /// <summary>
    /// Set by DisconnectToOffline and by a failed ConnectFromOffline, and cleared only when
    /// reconnecting. Broadcast, recovery and update paths all check it.
    /// </summary>
    internal bool ManualOffline { get; private set; }
    /// <summary>
    /// The signed-in user always counts as online. Once event sync is ready the pokeOnline set
    /// decides; before that, the channel snapshot occupants are scanned, with missing occupant
    /// lists treated as empty.
    /// </summary>
    internal bool MessageUserOnline(string id) =>
        !ManualOffline&&Api.User!=null&&(id==(string)Api.User["id"]||(EventSyncReady?pokeOnline.Contains(id):
            ChannelSnapshot.Any(c=>(((JArray)c["occupants"])??new JArray()).OfType<JObject>().Any(p=>(string)p["id"]==id))));
    private void RememberOfflineAccount(){
        if(Api.User==null)return;
        // Serialize only the account card fields.
        var account=new JObject();
        foreach(string key in new[]{"id","displayName","username","userCode","avatarUrl","roles","address",
            "location","callsign","presenceStatus","statusText","busyReason","vipActive","vipExpiresAt","vipNameColor",
            "vipNameEffect","vipCrown","vipAura","vipBadgeHidden","grade","points","likeCount","likeBalance",
            "metadataVisible"}) {
            // Absent keys are skipped. Values are deep-cloned so later edits to Api.User do not
            // change the saved card.
            if(Api.User[key]!=null)account[key]=Api.User[key].DeepClone();
        }
        // The server URL is stored with the account so the card can be matched to its server.
        Settings.OfflineAccount=account;Settings.OfflineServer=Api.BaseUrl;
    }
    private void OfflineShell(){
        StageBorder.Visibility=Visibility.Visible;StageCode.Text="CYVITEC";ChannelTitle.Text="Selamat datang";
        TopicLabel.Text="Offline · akun tersimpan. Klik Masuk untuk terhubung.";
        ConnectionLabel.Text="OFFLINE";SetAccount();
    }
    /// <summary>
    /// offlineChanging rejects reentry while a switch is in progress. ManualOffline is set before
    /// any await so background recovery, broadcast and update checks stop at once.
    /// </summary>
    internal async Task DisconnectToOffline(){
        if(offlineChanging)return;offlineChanging=true;ManualOffline=true;RememberOfflineAccount();
        try{
            notificationsGeneration++;pokeStream?.Dispose();pokeStream=null;pokeOnline.Clear();
            eventSync.Reset();
            directoryTimer.Stop();rosterHintTimer.Stop();MessageNotification.Visibility=PokeGreeting.Visibility=Visibility.Collapsed;CloseFeedback();
            // The list is copied first so closing windows does not alter the collection being
            // enumerated.
            foreach(var window in Application.Current.Windows.OfType<DialogWindow>().Where(w=>w.Owner==this).ToList()){window.Close();}
            await Leave(true);OfflineShell();Settings.Save();Status("Offline · akun tetap masuk. Klik Masuk untuk tersambung kembali.");
        }finally{offlineChanging=false;}
    }
    /// <summary>
    /// Without a stored user this only shows the login screen. Without a token it renews the
    /// session and reloads the user from /v1/me before going online.
    /// </summary>
    internal async Task ConnectFromOffline(){
        if(offlineChanging)return;
        if(Api.User==null){ShowLogin();return;}
        offlineChanging=true;
        try{
            if (string.IsNullOrEmpty(Api.Token)) {
                await Api.Renew();
                Api.SetUser((JObject)(await Api.Call("/v1/me","GET",null))["user"]);
            }
            // ManualOffline is cleared before Refresh so calls guarded by it can proceed.
            ManualOffline=false;directoryPaused=false;SetAccount();await Refresh();
            await ResumeLastChannel(true);
            ResetNotifications();directoryTimer.Start();
        }catch{
            ManualOffline=true;notificationsGeneration++;pokeStream?.Dispose();pokeStream=null;pokeOnline.Clear();
            eventSync.Reset();
            directoryTimer.Stop();await Leave(true);OfflineShell();throw;
        }finally{offlineChanging=false;}
    }
    /// <summary>
    /// Returns the reconnect delay in milliseconds, with random clamped to 0..1. For zero or fewer
    /// failures the delay is 0..1500 ms. Otherwise the table value at the failure count (capped at
    /// 5) is scaled to between 75% and 100% of it. Example: 2 failures at 0.5 gives 5000*0.875 =
    /// 4375; 9 failures gives 22500..30000.
    /// </summary>
    internal static int TransportRetryWait(int failures,double random){
        int[] waits={0,2000,5000,10000,20000,30000};double f=Math.Max(0,Math.Min(1,random));
        return(int)Math.Round(failures<=0?f*1500:waits[Math.Min(5,Math.Max(0,failures))]*(.75+.25*f));
    }
    /// <summary>
    /// The field is cleared before cancelling, so the loop's finally block sees it is no longer
    /// current and leaves any newer recovery alone.
    /// </summary>
    private void CancelTransportRecovery(){var old=transportRecovery;transportRecovery=null;old?.Cancel();}
    /// <summary>
    /// Uses the same guards as BeginTransportRecovery but skips the TransportCanReconnect check,
    /// and passes forceRoute so the first attempt rejoins even while still connected.
    /// </summary>
    private void BeginVoiceRouteChange(){
        if(sessionBlocked||ManualOffline||transportRecovery!=null||joining||restarting||closing||directoryPaused||Api.User==null||Active==null)return;
        var cancel=new CancellationTokenSource();transportRecovery=cancel;
        _=RecoverTransport((JObject)Active.DeepClone(),(string)Api.User["id"],Api.SessionVersion,((bool?)Voice.Grant?["monitor"])==true,cancel,true);
    }
    private void BeginTransportRecovery(){
        if(sessionBlocked||ManualOffline||transportRecovery!=null||joining||restarting||closing||directoryPaused||Api.User==null||Active==null||!Voice.TransportCanReconnect)return;
        var cancel=new CancellationTokenSource();transportRecovery=cancel;
        // Target, user id, session version and monitor flag are snapshotted; the recovery loop
        // stops as soon as any of them changes.
        var target=(JObject)Active.DeepClone();string user=(string)Api.User["id"];int session=Api.SessionVersion;
        bool monitor=((bool?)Voice.Grant?["monitor"])==true;
        _=RecoverTransport(target,user,session,monitor,cancel);
    }
    /// <summary>
    /// Keeps retrying with growing waits until it reconnects or is cancelled, or until the window
    /// closes or the session, user or active channel changes. Attempts skipped while another join
    /// or restart is busy still count, so the waits keep growing.
    /// </summary>
    private async Task RecoverTransport(JObject target,string user,int session,bool monitor,CancellationTokenSource cancel,bool forceRoute=false){
        try{
            for(int attempt=0;!cancel.IsCancellationRequested&&!closing&&session==Api.SessionVersion&&(string)Api.User?["id"]==user&&(string)Active?["slug"]==(string)target["slug"];attempt++){
                // Cancellation is checked again after the delay returns, before any reconnect work
                // starts.
                await Task.Delay(TransportRetryWait(attempt,transportRecoveryRandom.NextDouble()),cancel.Token);cancel.Token.ThrowIfCancellationRequested();
                if(Voice.Connected&&!forceRoute)return;
                if(joining||restarting)continue;
                if(!Voice.TransportCanReconnect&&!forceRoute)continue;
                // Forcing applies only to the first real attempt; later attempts stop as soon as
                // voice is connected.
                forceRoute=false;
                try{
                    Status("Koneksi terputus · menyambungkan kembali…");
                    await Join(target,monitor,false,true,cancel.Token);
                    if(Voice.Connected)return;
                }catch(OperationCanceledException){
                    return;
                }catch(Exception e){
                    // A displaced session or a rejected presence ends recovery for good; any other
                    // error only reports status and waits for the next attempt.
                    if(SessionDisplaced(e.Message)){await HandleSessionDisplaced();return;}
                    if(PresenceRejected(e.Message)){await Leave(true);Status(e.Message);return;}
                    Status("Belum terhubung · mencoba lagi dengan jeda.");
                }
            }
        }catch(OperationCanceledException){
            return;
        }finally{
            // Only the loop that still owns the field clears it, so a newer recovery started
            // meanwhile keeps its token.
            if(ReferenceEquals(transportRecovery,cancel))transportRecovery=null;
            cancel.Dispose();
        }
    }
    private void SupplementRealtimeRoster(JObject channel){
        // Applies only to the channel voice is currently connected to.
        if(channel==null||!Voice.Connected||(string)channel["slug"]!=Voice.ChannelSlug)return;
        RememberRosterAvatars(channel);
        channel["occupants"]=MergeRealtimeRoster(channel,Voice.Grant,Voice.RosterSnapshot(),(string)Api.User?["id"]);
        RestoreRosterAvatars((JArray)channel["occupants"]);
    }
    private void RememberRosterAvatars(JObject channel) {
        // A new session version empties the cache, so avatars never carry across sessions.
        if(rosterAvatarSession!=Api.SessionVersion){rosterAvatarCache.Clear();rosterAvatarSession=Api.SessionVersion;}
        foreach(var person in ((JArray)channel?["occupants"]??new JArray()).OfType<JObject>()) {
            string id=(string)person["id"];// Refresh only when the property exists and
            // never forget the last real-room avatar merely because a refresh omitted it.
            if(id==null||((bool?)person["realtimeFallback"])==true||person.Property("avatarUrl")==null)continue;
            string url=(string)person["avatarUrl"];if(string.IsNullOrEmpty(url)) { rosterAvatarCache.Remove(id);continue; }
            // At 256 entries, adding a new id first removes whichever key the dictionary
            // enumerates first.
            if(rosterAvatarCache.Count>=256&&!rosterAvatarCache.ContainsKey(id))rosterAvatarCache.Remove(rosterAvatarCache.Keys.First());
            rosterAvatarCache[id]=Tuple.Create(url,DateTime.UtcNow);
        }
    }
    /// <summary>
    /// Only realtime fallback entries get an avatar, and only from a cache entry recorded within
    /// the last 5 minutes.
    /// </summary>
    private void RestoreRosterAvatars(JArray people) {
        foreach(var person in people.OfType<JObject>()) {
            string id=(string)person["id"];if(((bool?)person["realtimeFallback"])==true&&id!=null&&
                rosterAvatarCache.TryGetValue(id,out var cached)&&(DateTime.UtcNow-cached.Item2).TotalMinutes<=5)
                person["avatarUrl"]=cached.Item1;
        }
    }
    /// <summary>
    /// Returns a new array. Earlier fallback entries are dropped and the remaining occupants are
    /// deep-cloned, so the channel object itself is not changed. Private rooms and broadcast rooms
    /// that hide broadcasters get only the server list.
    /// </summary>
    internal static JArray MergeRealtimeRoster(JObject channel,JObject grant,JObject[] participants,string self) {
        var people=new JArray(((JArray)channel["occupants"]??new JArray()).OfType<JObject>().Where(p=>((bool?)p["realtimeFallback"])!=true).Select(p=>p.DeepClone()));
        var privateRoom=channel["privateRoom"] as JObject;
        if((bool?)privateRoom?["active"] == true||(string)channel["roomType"]=="private"||
            (string)grant?["transportMode"]=="private_room"||(Features.BroadcastRoom(channel)&&(bool?)channel["hideBroadcasters"] == true))return people;
        foreach(var person in people.OfType<JObject>()) {
            var live=participants.FirstOrDefault(p=>(string)p["id"]==(string)person["id"]);if(live==null)continue;
            try {
                var metadata=JObject.Parse((string)live["metadata"]??"{}");
                string channelSlug=(string)channel["slug"];
                if((string)metadata["channelSlug"]!=channelSlug)continue;
                double serverOrder=UserOrder.ServerOrder(metadata,channelSlug);
                double current=UserOrder.ServerOrder(person,channelSlug);
                // The live order can only raise a stored order, never lower it. Metadata that
                // fails to parse is ignored for that person.
                if(serverOrder>current){person["rosterOrder"]=serverOrder;person["rosterOrderChannel"]=channelSlug;}
            }catch{}
        }
        var seen=new HashSet<string>(people.OfType<JObject>().Select(p=>(string)p["id"]));
        foreach(var person in participants) {
            // Jingles, empty ids, the current user and people already listed are skipped, and so
            // are monitors and participants whose metadata names another channel.
            string id=(string)person["id"];if(ParticipantRules.Jingle(person)||string.IsNullOrEmpty(id)||id==self||seen.Contains(id))continue;
            JObject metadata;try{metadata=JObject.Parse((string)person["metadata"]??"{}");}catch{continue;}
            if((bool?)metadata["monitor"] ==true||id.StartsWith("monitor:",StringComparison.Ordinal)||(string)metadata["channelSlug"]!=(string)channel["slug"])continue;
            // The display name falls back to the metadata username, then the id. The roster order
            // is copied only when the metadata order belongs to this channel; otherwise it is 0.
            seen.Add(id);people.Add(new JObject{["id"]=id,["displayName"]=(string)person["displayName"]??(string)metadata["username"]??id,["username"]=(string)metadata["username"]??"",
                ["realtimeFallback"]=true,["joinedAt"]=metadata["channelJoinedAt"]?.DeepClone()??0L,["rosterOrder"]=(string)metadata["rosterOrderChannel"]==(string)channel["slug"]?metadata["rosterOrder"]?.DeepClone()??0L:0L,
                ["rosterOrderChannel"]=(string)channel["slug"]});
        }
        return people;
    }
    private void InitializeUpdates() {
        // Each tick shows any pending update and runs a background check once nextUpdateCheck has
        // passed.
        updateTimer.Tick+=async(s,e)=>{if(closing)return;ShowPendingUpdate(false);if(DateTime.UtcNow>=nextUpdateCheck)await CheckWpfUpdate(false);};
        // The timer never starts in --self-test runs.
        Loaded+=(s,e)=>{if(!Environment.GetCommandLineArgs().Contains("--self-test"))updateTimer.Start();};
    }
    internal static bool IsNewWpfRelease(JObject release,Version installed) {
        string name=(string)release?["versionName"],url=(string)release?["downloadUrl"],sha=(string)release?["sha256"];
        if(name==null||!Regex.IsMatch(name,@"^\d+\.\d+\.\d+\.\d+$")||!Version.TryParse(name,out var server)||server<=installed)return false;
        // The download must be an absolute https URL with no user info, and the hash must be
        // exactly 64 hex digits.
        return Uri.TryCreate(url,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&string.IsNullOrEmpty(uri.UserInfo)&&Regex.IsMatch(sha??"","^[a-fA-F0-9]{64}$");
    }
    internal async Task CheckWpfUpdate(bool manual) {
        if(closing||checkingUpdate||(ManualOffline&&!manual))return;
        if(!manual&&Environment.GetCommandLineArgs().Contains("--self-test"))return;
        // The next check is scheduled 15 minutes out before the call, so a hanging or failing
        // request cannot cause rapid repeats. The server is captured so a response from a previous
        // server is discarded.
        checkingUpdate=true;nextUpdateCheck=DateTime.UtcNow.AddMinutes(15);string server=Api.BaseUrl;
        try{
            var response=await Api.Call("/v1/releases/windows-wpf/latest","GET",null);
            if(closing||server!=Api.BaseUrl||(ManualOffline&&!manual))return;
            var release=response["release"] as JObject;
            if(!IsNewWpfRelease(release,typeof(App).Assembly.GetName().Version)){
                pendingUpdate=null;if(manual)Status(release==null?"Belum ada rilis WPF yang dipublikasikan.":"Versi Windows WPF sudah terbaru.");return;
            }
            pendingUpdate=release;pendingUpdateServer=server;ShowPendingUpdate(manual);
        }catch(ApiRateLimitException e){nextUpdateCheck=e.RetryAt>DateTime.UtcNow.AddMinutes(5)?e.RetryAt:DateTime.UtcNow.AddMinutes(5);if(manual)Status("Pemeriksaan pembaruan ditunda. Coba kembali beberapa menit lagi.");}
        catch{nextUpdateCheck=DateTime.UtcNow.AddMinutes(5);if(manual)Status("Pemeriksaan pembaruan WPF gagal. Coba kembali nanti.");}
        finally{checkingUpdate=false;}
    }
}
}
